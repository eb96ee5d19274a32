using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

// One coin's network and price numbers, hashrates in the GUI's unit for the coin (GH/s PEARL, MH/s QUANTUS, kH/s MONERO).
public class EarningsData {
    public string Coin;
    public double Price, Hashrate, Reward, BlockSeconds, PoolFee;
    public double NockPrice, NockHashrate, NockReward, NockBlockSeconds;
    public DateTime Fetched;

    public static bool Finite(double v) { return !double.IsNaN(v) && !double.IsInfinity(v); }

    public static EarningsData Parse(string text, string coin) {
        Dictionary<string, object> json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
        EarningsData d = new EarningsData { Coin = coin, Fetched = DateTime.UtcNow, Price = Number(json, "price_usd"), Hashrate = Number(json, "network_hashrate"),
            Reward = Number(json, "block_reward"), BlockSeconds = Number(json, "block_seconds"), PoolFee = Number(json, "pool_fee_percent") };
        if (coin == "PEARL") {
            object nock; json.TryGetValue("nock", out nock); Dictionary<string, object> n = nock as Dictionary<string, object>;
            d.NockPrice = Number(n, "price_usd"); d.NockHashrate = Number(n, "network_hashrate"); d.NockReward = Number(n, "block_reward"); d.NockBlockSeconds = Number(n, "block_seconds");
        }
        return d;
    }

    // Every number is finite and above 0; only the pool fee may be 0.
    static double Number(Dictionary<string, object> json, string name) {
        object v; double d = double.NaN;
        if (json != null && json.TryGetValue(name, out v) && (v is int || v is long || v is decimal || v is double)) d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
        if (!Finite(d) || d < 0 || d == 0 && name != "pool_fee_percent") throw new FormatException("The earnings data has no valid " + name + ".");
        return d;
    }
}

public class EarningsResult {
    public string Coin, Details;
    public bool Available, KnownPool;
    public double Coins, Nock, Usd;
    string waiting;

    public static EarningsResult Waiting(string coin, string waiting, string details) {
        return new EarningsResult { Coin = coin, waiting = waiting, Details = details };
    }
    public string Amount() { return Available ? "$" + Usd.ToString("N2", CultureInfo.InvariantCulture) + " / day" : waiting; }
}

public class EarningsClient {
    // The pool's web service, shared with the update check; QUARENEX_API points it elsewhere.
    public static readonly string Api = (Environment.GetEnvironmentVariable("QUARENEX_API") ?? "https://poolquarenex.example/api/").TrimEnd('/') + "/";
    readonly Dictionary<string, EarningsData> held = new Dictionary<string, EarningsData>();
    readonly HashSet<string> running = new HashSet<string>();
    bool fixture;

    public static string Fetch(string coin) {
        using (WebClient web = new WebClient { Encoding = Encoding.UTF8 }) return web.DownloadString(Api + "earnings/" + coin + ".json");
    }

    // Fetches a coin's data in the background while it is missing or over 5 minutes old; the last good data is kept.
    public void Request(string coin) {
        lock (held) {
            EarningsData d;
            if (fixture || running.Contains(coin) || held.TryGetValue(coin, out d) && DateTime.UtcNow - d.Fetched < TimeSpan.FromMinutes(5)) return;
            running.Add(coin);
        }
        Task.Run(() => {
            try { EarningsData d = EarningsData.Parse(Fetch(coin), coin); lock (held) held[coin] = d; } catch { }
            finally { lock (held) running.Remove(coin); }
        });
    }

    public void SetFixture(EarningsData data) { lock (held) { fixture = true; held[data.Coin] = data; } }

    public EarningsResult Get(string coin, double peak, string pool, bool merge, DateTime now) {
        EarningsData d;
        lock (held) held.TryGetValue(coin, out d);
        return d == null ? EarningsResult.Waiting(coin, "Waiting for network data", "Network and price data for " + coin + " have not arrived yet.") : Calculate(coin, peak, pool, merge, d, now);
    }

    public static EarningsData Fixture(string coin, DateTime now) {
        EarningsData d = new EarningsData { Coin = coin, Fetched = now, PoolFee = 1, Price = 0.2, Hashrate = 2e6, Reward = 50, BlockSeconds = 60,
            NockPrice = 1.2, NockHashrate = 4e6, NockReward = 10, NockBlockSeconds = 600 };
        if (coin == "QUANTUS") { d.Price = 0.08; d.Hashrate = 5e4; d.Reward = 10; d.BlockSeconds = 12; }
        if (coin == "MONERO") { d.Price = 150; d.Hashrate = 5e6; d.Reward = 0.6; d.BlockSeconds = 120; }
        return d;
    }

    // Coins a day = rate / network hashrate x reward x 86400 / seconds per block, in USD less the developer fee,
    // and on PoolQuarenex pools less its pool fee; merge mining adds the NOCK side the same way.
    public static EarningsResult Calculate(string coin, double rate, string pool, bool merge, EarningsData data, DateTime now) {
        if (!(rate > 0) || !EarningsData.Finite(rate)) return EarningsResult.Waiting(coin, "Waiting for measured peak", "Start mining: the estimate uses this session's peak hashrate.");
        int developer = MainForm.Fee(pool ?? "");
        bool known = developer == 1;
        double keep = (100 - developer) / 100.0 * (known ? (100 - data.PoolFee) / 100 : 1);
        string unit = coin == "MONERO" ? " kH/s" : coin == "PEARL" ? " GH/s" : " MH/s";
        StringBuilder b = new StringBuilder(coin + " at a session peak of " + F(rate) + unit + ", with data " + Math.Max(0, (now - data.Fetched).TotalMinutes).ToString("F0") + " min old.\r\n");
        // One chain's coins a day, with its two lines of details.
        Func<string, string, double, double, double, double, double> perDay = (network, name, hashrate, reward, seconds, price) => {
            double coins = rate / hashrate * reward * 86400 / seconds;
            b.Append(network + F(hashrate) + unit + " · reward " + F(reward) + " every " + F(seconds) + " s · $" + F(price) + "\r\n");
            b.Append(name + " a day: " + coins.ToString("N6", CultureInfo.InvariantCulture) + " = $" + F(coins * price) + "\r\n");
            return coins;
        };
        EarningsResult r = new EarningsResult { Coin = coin, Available = true, KnownPool = known, Coins = perDay("Network ", coin, data.Hashrate, data.Reward, data.BlockSeconds, data.Price) };
        r.Usd = r.Coins * data.Price * keep;
        if (merge && coin == "PEARL") {
            r.Nock = perDay("NOCK network ", "NOCK", data.NockHashrate, data.NockReward, data.NockBlockSeconds, data.NockPrice); r.Usd += r.Nock * data.NockPrice * keep;
        }
        b.Append("Developer fee " + developer + "%" + (known ? " · PoolQuarenex pool fee " + F(data.PoolFee) + "%" : " · custom pool fee not included") + "\r\n");
        r.Details = b.Append("Estimate: " + r.Amount() + ", before electricity.").ToString();
        return r;
    }
    static string F(double v) { return v.ToString(v >= 1000 ? "#,0" : "0.######", CultureInfo.InvariantCulture); }

    public static void Test() {
        DateTime now = DateTime.UtcNow;
        EarningsData p = Fixture("PEARL", now);
        EarningsResult known = Calculate("PEARL", 1000, "poolquarenex.example:3361", false, p, now), custom = Calculate("PEARL", 1000, "pool.example:3361", false, p, now);
        EarningsResult merged = Calculate("PEARL", 1000, "poolquarenex.example:3361", true, p, now);
        double pearl = 1000 / 2e6 * 50 * 86400 / 60 * 0.2, nock = 1000 / 4e6 * 10 * 86400 / 600 * 1.2;
        if (!known.Available || !known.KnownPool || custom.KnownPool || Math.Abs(known.Usd - pearl * 0.99 * 0.99) > 1e-9 || Math.Abs(custom.Usd - pearl * 0.98) > 1e-9 ||
            Math.Abs(merged.Usd - (pearl + nock) * 0.99 * 0.99) > 1e-9 || Calculate("PEARL", 0, "poolquarenex.example:3361", false, p, now).Available ||
            new EarningsClient().Get("QUANTUS", 7, "pool.example:3371", false, now).Available)
            throw new Exception("Earnings rules are broken.");
        string json = "{\"price_usd\":2,\"network_hashrate\":100,\"block_reward\":3,\"block_seconds\":60,\"pool_fee_percent\":0}";
        if (Math.Abs(Calculate("QUANTUS", 1, "pool.example:3371", false, EarningsData.Parse(json, "QUANTUS"), now).Usd - 1 / 100.0 * 3 * 86400 / 60 * 2 * 0.98) > 1e-9)
            throw new Exception("Earnings data is misread.");
        // The last one: PEARL data must carry the NOCK chain's numbers too.
        foreach (string[] bad in new[] { new[] { json.Replace("\"block_seconds\":60,", ""), "QUANTUS" }, new[] { json.Replace("100", "\"100\""), "QUANTUS" },
            new[] { json.Replace("100", "-100"), "MONERO" }, new[] { json.Replace(":2,", ":0,"), "MONERO" }, new[] { json, "PEARL" } }) {
            bool refused = false;
            try { EarningsData.Parse(bad[0], bad[1]); } catch (FormatException) { refused = true; }
            if (!refused) throw new Exception("Bad " + bad[1] + " earnings data was accepted: " + bad[0]);
        }
    }
}
