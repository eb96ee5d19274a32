using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

// The engine's Monero side: its configuration file and the lines of its log.
public static class Monero {
    // "speed 10s/60s/15m 3200.0 3200.0 n/a H/s" gives 3.2 (kH/s), from the first average that is known.
    public static double Rate(string line) {
        Match m = Regex.Match(line, @"speed 10s/60s/15m (?:n/a )*([0-9]+(?:\.[0-9]+)?) .*H/s");
        return m.Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) / 1000 : -1;
    }

    // "accepted (5/1)" or "rejected (5/1)" gives {5, 1}.
    public static int[] Shares(string line) {
        Match m = Regex.Match(line, @"(?:accepted|rejected) \((\d+)/(\d+)\)");
        return m.Success ? new[] { int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value) } : null;
    }

    public static void Prepare(string dir, string hostPort, string wallet, string worker, string password, int threads) {
        Dictionary<string, object> config = new Dictionary<string, object> {
            { "autosave", false }, { "print-time", 5 }, { "log-file", Path.Combine(dir, "monero.log") },
            { "cpu", new Dictionary<string, object> { { "enabled", true }, { "rx", Enumerable.Repeat(-1, threads).ToArray() } } },
            { "pools", new[] { new Dictionary<string, object> { { "url", hostPort }, { "user", wallet }, { "pass", password }, { "rig-id", worker }, { "keepalive", true } } } }
        };
        File.WriteAllText(Path.Combine(dir, "config.json"), new JavaScriptSerializer().Serialize(config));
    }

    public static void Test() {
        if (Rate("[2026-01-01 10:00:00.000]  miner    speed 10s/60s/15m 3200.0 3200.0 n/a H/s max 3300.0 H/s") != 3.2 ||
            Rate("speed 10s/60s/15m n/a 1500.0 n/a H/s") != 1.5 || Rate("net  new job from pool:3333 diff 1000") != -1)
            throw new Exception("Monero rate lines are misread.");
        int[] accepted = Shares("cpu  accepted (7/2) diff 1000 (31 ms)"), rejected = Shares("cpu  rejected (7/3) diff 1000 \"low difficulty\"");
        if (accepted == null || accepted[0] != 7 || accepted[1] != 2 || rejected == null || rejected[1] != 3 || Shares("speed 10s/60s/15m n/a n/a n/a H/s") != null)
            throw new Exception("Monero share lines are misread.");
        string dir = Path.Combine(Path.GetTempPath(), "quarenex-monero-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try {
            Prepare(dir, "pool.example:3333", "4WALLET", "rig1", "x", 3);
            Dictionary<string, object> config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "config.json")));
            Dictionary<string, object> pool = (Dictionary<string, object>)((ArrayList)config["pools"])[0];
            if ((string)config["log-file"] != Path.Combine(dir, "monero.log") || ((ArrayList)((Dictionary<string, object>)config["cpu"])["rx"]).Count != 3 ||
                (string)pool["url"] != "pool.example:3333" || (string)pool["user"] != "4WALLET" || (string)pool["rig-id"] != "rig1")
                throw new Exception("Monero configuration is wrong.");
        } finally { Directory.Delete(dir, true); }
    }
}
