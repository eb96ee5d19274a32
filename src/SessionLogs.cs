using System;
using System.IO;

// One folder a mining session, under LocalApplicationData/Quarenex/CPU-GUI/logs, holding its session.log.
public static class SessionLogs {
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarenex", "CPU-GUI", "logs");

    public static string Create(string coin) {
        string dir = Path.GetFullPath(Path.Combine(Root, coin + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff")));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static void Append(string dir, string text) {
        if (dir == null) return;
        File.AppendAllText(Path.Combine(dir, "session.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
    }
}
