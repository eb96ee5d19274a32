// Stand-in for QuarenexCPUMiner.exe, the native CPU engine, which can't be had here. It takes the arguments the
// GUI's StartMining passes, hashes SHA-256 on its threads and reports the rate it measured in the line forms the
// GUI reads for each coin: every 2 seconds, for MONERO every print-time seconds of its configuration. A hash
// under a fixed target counts as an accepted share: no pool is contacted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Engine {
    static long hashes, shares;

    static int Main(string[] args) {
        Dictionary<string, string> a = new Dictionary<string, string>();
        for (int i = 0; i + 1 < args.Length; i += 2) a[args[i]] = args[i + 1];
        string coin, pool, log; int threads, interval = 2; double seconds = 0;
        if (a.ContainsKey("--monero-config")) {
            Dictionary<string, object> config = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(a["--monero-config"]));
            coin = "MONERO"; log = (string)config["log-file"]; interval = (int)config["print-time"];
            threads = ((ArrayList)((Dictionary<string, object>)config["cpu"])["rx"]).Count;
            pool = (string)((Dictionary<string, object>)((ArrayList)config["pools"])[0])["url"];
        } else {
            coin = a["--coin"]; pool = a["--pool"]; threads = int.Parse(a["--threads"]);
            seconds = double.Parse(a["--seconds"], CultureInfo.InvariantCulture); log = Path.Combine(a["--session-dir"], "engine.log");
        }
        using (StreamWriter diagnostic = new StreamWriter(new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true }) {
            TextWriter sharesOut = coin == "MONERO" ? diagnostic : Console.Out;
            if (coin == "MONERO") {
                diagnostic.WriteLine(" * ABOUT        stand-in engine for an XMRig configuration, SHA-256 on " + threads + " threads");
                diagnostic.WriteLine("net      new job from " + pool + " diff 1048576 (stand-in: no pool is contacted)");
            } else {
                Console.WriteLine("CPU engine: SHA-256 stand-in, " + threads + " threads, " + pool + " is not contacted");
                Console.WriteLine("Full diagnostic log: " + log);
            }
            byte[] job = Encoding.UTF8.GetBytes(coin + "/" + pool + "/" + string.Join(" ", args));
            for (int t = 0; t < threads; t++) { int thread = t; new Thread(() => Work(job, thread)) { IsBackground = true }.Start(); }
            List<double> times = new List<double> { 0 }; List<long> counts = new List<long> { 0 };
            Func<int, double> average = window => {
                int last = times.Count - 1, first = Math.Max(0, last - window);
                return (counts[last] - counts[first]) / (times[last] - times[first]);
            };
            Stopwatch clock = Stopwatch.StartNew(); long reported = 0;
            for (int n = 1; seconds <= 0 || clock.Elapsed.TotalSeconds < seconds; n++) {
                Thread.Sleep(1000);
                times.Add(clock.Elapsed.TotalSeconds); counts.Add(Interlocked.Read(ref hashes));
                if (n % interval != 0) continue;
                string rate = coin == "PEARL" ? "[" + n + "] " + (average(interval) / 1e9).ToString("F6", CultureInfo.InvariantCulture) + " GH/s MAC equivalent"
                    : coin == "QUANTUS" ? (average(interval) / 1e6).ToString("F2", CultureInfo.InvariantCulture) + " MH/s total local"
                    : "miner    speed 10s/60s/15m " + average(10).ToString("F1", CultureInfo.InvariantCulture) + " " + (n < 60 ? "n/a" : average(60).ToString("F1", CultureInfo.InvariantCulture)) + " n/a H/s";
                diagnostic.WriteLine(rate);
                long found = Interlocked.Read(ref shares);
                if (found == reported) continue;
                reported = found;
                sharesOut.WriteLine(coin == "PEARL" ? "Your shares: " + found + " accepted / 0 rejected"
                    : coin == "QUANTUS" ? "user submitted " + found + " | accepted " + found + " | rejected 0" : "cpu      accepted (" + found + "/0) diff 1048576");
            }
        }
        return 0;
    }

    // Hashes the job with a running nonce; a hash whose first 20 bits are 0 is a share.
    static void Work(byte[] job, int thread) {
        byte[] block = new byte[job.Length + 12];
        job.CopyTo(block, 0); BitConverter.GetBytes(thread).CopyTo(block, job.Length);
        using (SHA256 sha = SHA256.Create())
            for (long nonce = 0; ; nonce++) {
                for (int i = 0; i < 8; i++) block[job.Length + 4 + i] = (byte)(nonce >> (8 * i));
                byte[] h = sha.ComputeHash(block);
                if (h[0] == 0 && h[1] == 0 && h[2] < 16) Interlocked.Increment(ref shares);
                if ((nonce & 1023) == 1023) Interlocked.Add(ref hashes, 1024);
            }
    }
}
