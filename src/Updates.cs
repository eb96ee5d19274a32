using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// The service's release manifest, gui/latest.json.
public class GuiRelease {
    public string version, url, sha256;
}

public static class Updates {
    public const string Current = "1.0.10";

    public static GuiRelease Fetch() {
        using (WebClient web = new WebClient { Encoding = Encoding.UTF8 }) return Parse(web.DownloadString(EarningsClient.Api + "gui/latest.json"));
    }

    public static GuiRelease Parse(string json) {
        GuiRelease r = new JavaScriptSerializer().Deserialize<GuiRelease>(json);
        Uri uri;
        if (r == null || r.version == null || !Regex.IsMatch(r.version, @"^[0-9]+(\.[0-9]+)*$")) throw new FormatException("The release version is not dotted numbers.");
        if (r.url == null || !Uri.TryCreate(r.url, UriKind.Absolute, out uri) || uri.Scheme != "http" && uri.Scheme != "https") throw new FormatException("The release url is not an http or https address.");
        if (r.sha256 == null || !Regex.IsMatch(r.sha256, "^[0-9a-fA-F]{64}$")) throw new FormatException("The release sha256 is not 64 hex digits.");
        return r;
    }

    public static bool IsNewer(GuiRelease release) {
        long[] next = release.version.Split('.').Select(long.Parse).ToArray(), now = Current.Split('.').Select(long.Parse).ToArray();
        for (int i = 0; i < Math.Max(next.Length, now.Length); i++) {
            long a = i < next.Length ? next[i] : 0, b = i < now.Length ? now[i] : 0;
            if (a != b) return a > b;
        }
        return false;
    }

    // Read-only: the file must have the release's SHA-256 and be a ZIP holding the GUI and the engine.
    public static void VerifyPackage(GuiRelease release, string path) {
        if (!Sha256(path).Equals(release.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The package's SHA-256 does not match the release.");
        ZipArchive zip;
        try { zip = ZipFile.OpenRead(path); } catch (InvalidDataException) { throw new InvalidDataException("The package is not a ZIP file."); }
        using (zip)
            if (!new[] { "QuarenexCPUMinerGUI.exe", "QuarenexCPUMiner.exe" }.All(n => zip.Entries.Any(e => e.Name == n)))
                throw new InvalidDataException("The package does not hold QuarenexCPUMinerGUI.exe and QuarenexCPUMiner.exe.");
    }

    public static void Test() {
        const string hash = "0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789abcdef";
        GuiRelease r = Parse("{\"version\":\"1.0.11\",\"url\":\"https://poolquarenex.example/gui.zip\",\"sha256\":\"" + hash + "\"}");
        if (!IsNewer(r) || IsNewer(new GuiRelease { version = "1.0.9" }) || IsNewer(new GuiRelease { version = "1.0.10.0" }) || !IsNewer(new GuiRelease { version = "2" }))
            throw new Exception("Update versions are compared wrongly.");
        foreach (string bad in new[] { "{\"version\":\"1.0.x\",\"url\":\"https://a.example/g.zip\",\"sha256\":\"" + hash + "\"}",
                                       "{\"version\":\"1.1\",\"url\":\"file:///tmp/g.zip\",\"sha256\":\"" + hash + "\"}",
                                       "{\"version\":\"1.1\",\"url\":\"https://a.example/g.zip\",\"sha256\":\"" + hash.Substring(1) + "\"}" }) {
            bool refused = false;
            try { Parse(bad); } catch (FormatException) { refused = true; }
            if (!refused) throw new Exception("A bad release was accepted: " + bad);
        }
    }

    // Makes a ZIP package at path holding the given names, and the release that names it with its real SHA-256.
    public static GuiRelease Package(string path, params string[] names) {
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (string n in names) using (StreamWriter w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write(n);
        return new GuiRelease { version = "1.0.11", url = "http://127.0.0.1/" + Path.GetFileName(path), sha256 = Sha256(path) };
    }

    static string Sha256(string path) {
        using (FileStream f = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "");
    }
}

public static class UpdateTests {
    public static void Run() {
        string dir = Path.Combine(Path.GetTempPath(), "quarenex-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try {
            GuiRelease good = Updates.Package(Path.Combine(dir, "good.zip"), "QuarenexCPUMinerGUI.exe", "QuarenexCPUMiner.exe");
            GuiRelease noEngine = Updates.Package(Path.Combine(dir, "gui-only.zip"), "QuarenexCPUMinerGUI.exe");
            Updates.VerifyPackage(good, Path.Combine(dir, "good.zip"));
            Action<GuiRelease, string, string> refused = (release, file, why) => {
                string message = null;
                try { Updates.VerifyPackage(release, Path.Combine(dir, file)); } catch (InvalidDataException e) { message = e.Message; }
                if (message == null || !message.Contains(why)) throw new Exception("A bad package passed: " + file + " (" + message + ")");
            };
            refused(noEngine, "gui-only.zip", "does not hold"); refused(good, "gui-only.zip", "SHA-256");
        } finally { Directory.Delete(dir, true); }
    }
}

public class UpdateDialog : Form {
    internal readonly Button download;
    internal readonly Label state;

    // package: a file already on disk to verify; null downloads release.url into the user's Downloads folder.
    public UpdateDialog(GuiRelease release, string package) {
        Text = "Quarenex CPU Miner update"; ClientSize = new Size(520, 190); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10f);
        Controls.Add(new Label { Text = "GUI " + release.version + " is available. You have " + Updates.Current + ".", Left = 20, Top = 20, Width = 480, Height = 24 });
        state = new Label { Text = "The package is checked against its SHA-256 before you use it.", Left = 20, Top = 54, Width = 480, Height = 66 };
        download = new Button { Text = "Download", Left = 390, Top = 135, Width = 110, Height = 34 };
        Controls.Add(state); Controls.Add(download);
        download.Click += async (s, e) => {
            download.Enabled = false;
            string path = package ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", Path.GetFileName(new Uri(release.url).LocalPath));
            try {
                if (package == null) {
                    state.Text = "Downloading " + release.url + " …";
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (WebClient web = new WebClient()) await web.DownloadFileTaskAsync(release.url, path);
                }
                await Task.Run(() => Updates.VerifyPackage(release, path));
                state.Text = "Verified package: " + path;
            } catch (Exception ex) {
                if (package == null) try { File.Delete(path); } catch { }
                state.Text = "Update failed: " + ex.Message; download.Enabled = true;
            }
        };
    }
}

public static class UpdateUITests {
    public static void Run(string path) {
        string dir = Path.Combine(Path.GetTempPath(), "quarenex-update-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try {
            string package = Path.Combine(dir, "update.zip");
            using (UpdateDialog d = new UpdateDialog(Updates.Package(package, "QuarenexCPUMinerGUI.exe", "QuarenexCPUMiner.exe"), package)) {
                d.Show(); d.download.PerformClick();
                DateTime until = DateTime.UtcNow.AddSeconds(20);
                while (DateTime.UtcNow < until && !d.state.Text.StartsWith("Verified")) { Application.DoEvents(); Thread.Sleep(50); }
                if (d.state.Text != "Verified package: " + package) throw new Exception("The update dialog shows: " + d.state.Text);
            }
            File.WriteAllText(path, "PASS: update dialog verified the downloaded package");
        } finally { Directory.Delete(dir, true); }
    }
}
