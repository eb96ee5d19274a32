/*
 * Builds the miner's single window, keeps per-coin settings, and supervises an external engine
 * through a relay process. Starting mining validates the form and saves the profile. It then
 * launches this same executable with --bridge, which waits for a RUN line on standard input before
 * starting the engine, so the parent can first put the relay in a job object. Reader threads queue
 * the relay's output lines, and a 500 ms UI timer drains them, parsing hashrate, shares,
 * developer-fee rounds and engine details; for Monero it also tails a log file. Main also hosts
 * command-line test, preview and verification modes that drive the same form.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.Serialization;
using Timer = System.Windows.Forms.Timer;

public class MainForm : Form {
    /// <summary>
    /// Wraps a string in double quotes for a Windows command line so the receiving parser gets the
    /// text back exactly. Backslashes are counted and doubled only when a quote or the closing
    /// quote follows them. In a\"b the one backslash before the quote becomes three, and a\ comes
    /// out as "a\\".
    /// </summary>
    public static string Quote(string s) {
        StringBuilder b = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char c in s) {
            // Backslashes are held back until the next character shows whether they need doubling.
            if (c == '\\') { backslashes++; continue; }
            // Before a quote, n backslashes become 2n+1 so the quote itself is escaped; before any
            // other character they pass through unchanged.
            b.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            b.Append(c);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so the last one can't escape the closing quote.
        b.Append('\\', backslashes * 2);
        return b.Append('"').ToString();
    }

    /// <summary>
    /// Trims a setting and treats null as empty. Values over 300 characters, or with quotes or
    /// control characters, throw, because these values are later placed inside quoted engine
    /// arguments.
    /// </summary>
    static string Clean(string s) {
        s = (s ?? "").Trim();
        if (s.Length > 300 || s.Any(c => char.IsControl(c) || c == '"'))
            throw new Exception("Settings cannot contain quotes, control characters or more than 300 characters.");
        return s;
    }

    public static int Fee(string s) {
        Uri uri;
        if (!Uri.TryCreate(s.Contains("://") ? s : "stratum+tcp://" + s, UriKind.Absolute, out uri) ||
            !uri.Host.TrimEnd('.').Equals("poolquarenex.example", StringComparison.OrdinalIgnoreCase)) return 2;
        return 1;
    }

    /// <summary>
    /// Extracts a hashrate from one engine line, or returns -1 when the line has none; Monero lines
    /// are handed to Monero.Rate. For PEARL the number before GH/s MAC equivalent is read; for
    /// other coins, the number and unit before total local.
    /// </summary>
    public static double ParseRate(string line, string coin) {
        if (coin == "MONERO") return Monero.Rate(line);
        Match m = Regex.Match(line, coin == "PEARL" ? @"([0-9]+(?:\.[0-9]+)?) GH/s MAC equivalent" : @"([0-9]+(?:\.[0-9]+)?) ([KMG]?H/s) total local");
        if (!m.Success) return -1;
        double value = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // Quantus rates are converted to MH/s, the unit Unit() shows: 500.00 KH/s becomes 0.5, 2
        // GH/s becomes 2000, and a MH/s value is kept as is.
        if (coin == "QUANTUS") {
            string unit = m.Groups[2].Value;
            value *= unit == "GH/s" ? 1000 : unit == "KH/s" ? 0.001 : unit == "H/s" ? 0.000001 : 1;
        }
        return value;
    }

    static readonly Color Bg = Color.FromArgb(9, 17, 27), Card = Color.FromArgb(17, 29, 42), Muted = Color.FromArgb(146, 166, 183);
    /// <summary>
    /// Per-user folder holding settings.xml; the constructor creates it before reading settings.
    /// </summary>
    readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quarenex", "CPU-GUI");
    Preferences prefs;
    /// <summary>
    /// current names the selected coin and selects the profile, theme and units; runDir is the
    /// active session folder and is null while idle.
    /// </summary>
    string current = "PEARL", runDir, logPath;
    /// <summary>
    /// Bytes of logPath already consumed by Tick, so each tick reads only new complete lines.
    /// </summary>
    long logOffset;
    /// <summary>
    /// The relay process, set while a session runs; while it is non-null, coin switching is refused
    /// and Tick does its full work.
    /// </summary>
    Process bridge;
    /// <summary>
    /// Job object handle from NativeJob.Create; IntPtr.Zero when none is held.
    /// </summary>
    IntPtr job = IntPtr.Zero;
    /// <summary>
    /// lastRate is when a hashrate line last arrived; Tick switches to a waiting status after 10
    /// seconds without one.
    /// </summary>
    DateTime started, lastRate;
    /// <summary>
    /// stopping stops StopMining from re-entering itself; developer is true while output reports a
    /// developer-fee interval.
    /// </summary>
    bool stopping, developer;
    /// <summary>
    /// personalPeak is the highest rate seen outside developer rounds and feeds the earnings
    /// estimate.
    /// </summary>
    double rate, personalPeak;
    /// <summary>
    /// In test mode, settings are not saved, no earnings requests are sent, start errors are
    /// rethrown instead of shown, and engine lines are echoed to the event list.
    /// </summary>
    readonly bool testing;
    readonly EarningsClient earningsClient = new EarningsClient();
    EarningsResult earningsResult;
    Label earningsTitle, earningsValue, earningsHint;
    LinkLabel earningsDetails;
    /// <summary>
    /// Filled by the relay's output threads and drained on the UI thread by Tick, so line parsing
    /// and control updates stay on the UI thread.
    /// </summary>
    readonly ConcurrentQueue<string> queue = new ConcurrentQueue<string>();
    SoftButton pearlTab, quantusTab, moneroTab;
    TextBox pool, wallet, worker, password, nock;
    TrackBar workers;
    Label workerCount;
    int logicalCount;
    SoftButton start, stop;
    Label status, speed, shares, fee, elapsed, engine;
    ListBox events;
    Spark chart;
    Panel config, right, coinSwitch;
    Timer timer;
    Timer updateTimer;
    LinkLabel updateLink;
    bool checkingUpdate;
    GuiRelease availableUpdate;
    Color gradientTop = Bg;
    /// <summary>
    /// Input background panels created by InputBox, recoloured together by ApplyTheme.
    /// </summary>
    readonly List<Panel> fields = new List<Panel>();

    public MainForm(bool testMode = false) {
        testing = testMode;
        Text = "Quarenex CPU Miner " + Updates.Current;
        // Setting the minimum and maximum to the current size fixes the window size.
        ClientSize = new Size(980, 765); MinimumSize = MaximumSize = Size; MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; BackColor = Bg; ForeColor = Color.White;
        Font = new Font("Segoe UI", 10f); AutoScaleMode = AutoScaleMode.Dpi; DoubleBuffered = true;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AppIcon")) Icon = new Icon(s);
        // The worker slider runs from 1 to the logical processor count, and this count is never
        // below 1.
        logicalCount = Math.Max(1, Environment.ProcessorCount);
        Directory.CreateDirectory(data); prefs = new Preferences();
        // A missing or unreadable settings file leaves the default Preferences in place.
        try { using (FileStream f = File.OpenRead(Path.Combine(data, "settings.xml"))) prefs = (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(f); } catch { }
        // The logo is added only when the resource is present.
        using (Stream image = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rooster"))
            if (image != null) {
                PictureBox logo = new PictureBox { Left = 30, Top = 21, Width = 48, Height = 48, SizeMode = PictureBoxSizeMode.Zoom, Image = new Bitmap(image), BackColor = Color.Transparent, Cursor = Cursors.Hand, AccessibleName = "Open PoolQuarenex website" };
                logo.Click += (s, e) => OpenLink("https://poolquarenex.example/");
                Controls.Add(logo);
            }
        Label title = LabelAt(this, "M O U I L L A Y", 94, 22, 270, 30, 18, Color.White, true); title.Cursor = Cursors.Hand;
        title.Click += (s, e) => OpenLink("https://poolquarenex.example/");
        Label version = LabelAt(this, "CPU MINER   /   VERSION " + Updates.Current, 96, 58, 280, 25, 9, Muted, false); version.Cursor = Cursors.Hand;
        version.Click += (s, e) => OpenLink("https://poolquarenex.example/");
        coinSwitch = new SoftPanel { Left = 367, Top = 27, Width = 375, Height = 46, BackColor = Card, Radius = 23 };
        Controls.Add(coinSwitch);
        pearlTab = new SoftButton { Text = "PEARL", Left = 5, Top = 5, Width = 115, Height = 36, Radius = 18, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        quantusTab = new SoftButton { Text = "QUANTUS", Left = 125, Top = 5, Width = 120, Height = 36, Radius = 18, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        coinSwitch.Controls.Add(pearlTab); coinSwitch.Controls.Add(quantusTab);
        moneroTab = new SoftButton { Text = "MONERO", Left = 250, Top = 5, Width = 120, Height = 36, Radius = 18, Font = new Font("Segoe UI", 9, FontStyle.Bold) };
        coinSwitch.Controls.Add(moneroTab);
        moneroTab.Click += (s, e) => ChangeCoin("MONERO");
        pearlTab.Click += (s, e) => ChangeCoin("PEARL"); quantusTab.Click += (s, e) => ChangeCoin("QUANTUS");
        SoftButton discord = new SoftButton{Text="Discord  ↗",Left=823,Top=29,Width=127,Height=42,Fill=Color.FromArgb(42,43,75),Line=Color.FromArgb(88,92,148),TextColor=Color.FromArgb(202,206,255)};
        Controls.Add(discord); discord.Click += (s,e)=>OpenLink("https://discord.gg/EXAMPLE");
        LinkLabel about=new LinkLabel{Text="About && licenses",Left=32,Top=732,Width=160,LinkColor=Muted,BackColor=Color.Transparent};Controls.Add(about);
        about.LinkClicked+=(s,e)=>{
            using(Form f=new Form{Text="About Quarenex CPU Miner",Width=760,Height=600,StartPosition=FormStartPosition.CenterParent,Icon=Icon})
            using(Stream n=Assembly.GetExecutingAssembly().GetManifestResourceStream("Notices")){
                using(StreamReader r=new StreamReader(n)){
                f.Controls.Add(new TextBox{Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,Text="Quarenex CPU Miner GUI "+Updates.Current+".0\r\nNative engines 1.0.3.\r\n\r\n"+r.ReadToEnd(),Font=new Font("Segoe UI",10)});
                f.ShowDialog(this);
                }
            }
        };
        LinkLabel logs=new LinkLabel{Text="Open logs ↗",Left=210,Top=732,Width=130,Height=24,LinkColor=Muted,BackColor=Color.Transparent};Controls.Add(logs);
        // Opens the current session folder, or the logs root when no session is running.
        logs.LinkClicked+=(s,e)=>{try{Directory.CreateDirectory(SessionLogs.Root);OpenLink(runDir ?? SessionLogs.Root);}catch(Exception ex){Event("Cannot open logs: "+ex.Message);}};
        updateLink=new LinkLabel{Text="Checking for updates…",Left=475,Top=732,Width=475,Height=24,LinkColor=Muted,BackColor=Color.Transparent};Controls.Add(updateLink);
        // Once an update has been found, the link opens the update dialog; otherwise it runs
        // another check.
        updateLink.LinkClicked+=async(s,e)=>{
            if(availableUpdate!=null){using(UpdateDialog d=new UpdateDialog(availableUpdate,null))d.ShowDialog(this);return;}
            await CheckUpdates();
        };
        config = new SoftPanel { Left = 30, Top = 105, Width = 435, Height = 486, BackColor = Card }; Controls.Add(config);
        LabelAt(config, "Mining setup", 20, 16, 390, 30, 15, Color.White, true);
        pool = Field("Pool", 54); wallet = Field("Payout address", 117); worker = Field("Worker name", 180);
        LabelAt(config, "CPU workers", 20, 247, 185, 22, 10, Muted, false); Panel workerBox = InputBox(config, 20, 272, 180);
        workers = new TrackBar { Left = 2, Top = 0, Width = 101, Height = 32, Minimum = 1, Maximum = logicalCount, TickStyle = TickStyle.None, SmallChange = 1, LargeChange = 1, AutoSize = false, BackColor = Bg };
        workerCount = LabelAt(workerBox, "", 105, 7, 73, 22, 10, Color.White, true); workerBox.Controls.Add(workers);
        // Shows the chosen count against the logical total, for example 4/8.
        workers.ValueChanged += (s, e) => workerCount.Text = workers.Value + "/" + logicalCount;
        LabelAt(config, "Pool password / difficulty", 220, 247, 205, 22, 10, Muted, false); Panel passwordBox = InputBox(config, 220, 272, 195);
        password = new TextBox { Left = 10, Top = 7, Width = 175, BackColor = Bg, ForeColor = Color.White, BorderStyle = BorderStyle.None }; passwordBox.Controls.Add(password);
        nock = Field("NOCK address (optional · PEARL merge mining)", 315);
        LabelAt(config, "Settings are saved on this computer.\nReplace the example payout address with your own.", 20, 390, 395, 52, 9, Muted, false);
        right = new SoftPanel { Left = 485, Top = 105, Width = 465, Height = 486, BackColor = Card }; Controls.Add(right);
        status = LabelAt(right, "Ready to start", 22, 18, 420, 28, 12, Muted, false);
        speed = LabelAt(right, "0.00 GH/s", 18, 60, 435, 64, 34, Color.Turquoise, true);
        LabelAt(right, "LOCAL HASHRATE", 23, 129, 400, 22, 9, Muted, false);
        chart = new Spark { Left = 23, Top = 159, Width = 419, Height = 83, BackColor = Card }; right.Controls.Add(chart);
        shares = LabelAt(right, "0 accepted   /   0 rejected", 23, 253, 419, 30, 15, Color.White, true);
        LabelAt(right, "YOUR POOL SHARES", 23, 284, 419, 20, 9, Muted, false);
        elapsed = LabelAt(right, "Session  00:00:00", 23, 431, 419, 22, 11, Muted, false);
        engine = LabelAt(right, "Engine  —", 23, 454, 419, 24, 9, Muted, false);
        earningsTitle = LabelAt(right, "DAILY ESTIMATE · SESSION PEAK", 23, 322, 419, 20, 9, Muted, false);
        earningsValue = LabelAt(right, "Waiting for measured peak", 23, 345, 419, 27, 13, Color.White, true);
        earningsHint = LabelAt(right, "Before electricity", 23, 378, 310, 31, 8, Muted, false);
        earningsDetails = new LinkLabel { Text = "Details ↗", Left = 346, Top = 381, Width = 73, Height = 23, LinkColor = Muted, BackColor = Color.Transparent };
        right.Controls.Add(earningsDetails);
        earningsDetails.LinkClicked += (s, e) => MessageBox.Show(this, earningsResult == null ? "Waiting for earnings data." : earningsResult.Details, "Estimated mining revenue", MessageBoxButtons.OK, MessageBoxIcon.Information);
        fee = LabelAt(this, "", 32, 604, 660, 42, 10, Muted, false);
        start = ButtonAt("Start mining", 700, 611, 150, 44); stop = ButtonAt("Stop", 861, 611, 89, 44); stop.Enabled = false;
        events = new ListBox { Left = 30, Top = 662, Width = 920, Height = 38, BackColor = Bg, ForeColor = Muted, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9) }; Controls.Add(events);
        // The pool text affects both the fee and the earnings estimate, so both refresh on every
        // edit.
        pool.TextChanged += (s, e) => {UpdateFee(); RefreshEarnings();};
        start.Click += (s, e) => StartMining(); stop.Click += (s, e) => StopMining();
        // Closing stops any session, copies the form into the profile, then writes settings, in
        // that order so the saved file holds the last edits.
        FormClosing += (s, e) => { StopMining(); SaveProfile(); Save(); };
        // Any stored coin other than MONERO or QUANTUS becomes PEARL before the first profile
        // load.
        current = prefs.Coin == "MONERO" ? "MONERO" : prefs.Coin == "QUANTUS" ? "QUANTUS" : "PEARL"; LoadProfile();
        // The 500 ms timer drives Tick, which drains engine output and refreshes the display.
        timer = new Timer { Interval = 500 }; timer.Tick += (s, e) => Tick(); timer.Start();
        Shown += async(s,e)=>await CheckUpdates();
        // Updates are checked when the window first appears and again every 21,600,000 ms, which
        // is six hours.
        updateTimer=new Timer{Interval=21600000};updateTimer.Tick+=async(s,e)=>await CheckUpdates();updateTimer.Start();
    }

    Label LabelAt(Control parent, string text, int x, int y, int w, int h, float sz, Color color, bool bold) {
        Label l = new Label { Text = text, Left = x, Top = y, Width = w, Height = h, ForeColor = color, BackColor = Color.Transparent, Font = new Font("Segoe UI", sz, bold ? FontStyle.Bold : FontStyle.Regular) };
        parent.Controls.Add(l); return l;
    }
    /// <summary>
    /// Creates a rounded input background and registers it in fields so ApplyTheme can recolour it.
    /// </summary>
    Panel InputBox(Control parent, int x, int y, int width) {
        SoftPanel p = new SoftPanel { Left = x, Top = y, Width = width, Height = 34, Radius = 8, BackColor = Bg }; parent.Controls.Add(p); fields.Add(p);
        return p;
    }
    /// <summary>
    /// Adds a caption at y and a 395-pixel input box 24 pixels below it, and returns the borderless
    /// text box inside the box.
    /// </summary>
    TextBox Field(string name, int y) {
        LabelAt(config, name, 20, y, 395, 23, 10, Muted, false); Panel box = InputBox(config, 20, y + 24, 395);
        TextBox tb=new TextBox{Left=10,Top=7,Width=375,BackColor=Bg,ForeColor=Color.White,BorderStyle=BorderStyle.None,AccessibleName=name};box.Controls.Add(tb);return tb;
    }
    SoftButton ButtonAt(string text,int x,int y,int w,int h){SoftButton b=new SoftButton{Text=text,Left=x,Top=y,Width=w,Height=h,Font=new Font("Segoe UI",10,FontStyle.Bold)};Controls.Add(b);return b;}
    /// <summary>
    /// Opens a URL or folder through the shell; failures are logged as events instead of thrown.
    /// </summary>
    void OpenLink(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception e){Event("Could not open browser: "+e.Message);}}
    /// <summary>
    /// Switching is ignored during a session or when the coin is already selected. The outgoing
    /// coin's fields are saved into its profile before the new profile loads, and then settings are
    /// written.
    /// </summary>
    void ChangeCoin(string next){if(bridge!=null||next==current)return;SaveProfile();current=next;LoadProfile();Save();}
    /// <summary>
    /// Paints a gradient from gradientTop to BackColor at 55 degrees, so theme changes show once
    /// the form is invalidated.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) {
        using (LinearGradientBrush b = new LinearGradientBrush(ClientRectangle, gradientTop, BackColor, 55))
            e.Graphics.FillRectangle(b, ClientRectangle);
    }

    /// <summary>
    /// Colours the window for the current coin: PEARL gets a cool palette, QUANTUS and MONERO a
    /// warm one, and MONERO then swaps in its own orange accent and gradient top.
    /// </summary>
    void ApplyTheme() {
        bool warm=current!="PEARL";
        Color accent=warm?Color.FromArgb(255,128,78):Color.FromArgb(99,230,226);
        Color tabDark=warm?Color.FromArgb(35,29,27):Color.FromArgb(19,36,48);
        Color fieldDark=warm?Color.FromArgb(25,22,22):Color.FromArgb(12,26,37);
        BackColor=warm?Color.FromArgb(22,18,18):Color.FromArgb(8,19,29);
        gradientTop=warm?Color.FromArgb(66,39,30):Color.FromArgb(20,57,72);
        config.BackColor=right.BackColor=coinSwitch.BackColor=tabDark;chart.BackColor=tabDark;
        if(current=="MONERO"){accent=Color.FromArgb(255,153,51);gradientTop=Color.FromArgb(58,43,31);}
        speed.ForeColor=chart.Accent=accent;events.BackColor=BackColor;
        foreach(Panel p in fields){p.BackColor=fieldDark;foreach(Control c in p.Controls)c.BackColor=fieldDark;}
        // A tab counts as selected when its text equals current, so tab captions must match the
        // coin names exactly.
        foreach(SoftButton b in new[]{pearlTab,quantusTab,moneroTab}){bool selected=b.Text==current;b.Fill=selected?accent:tabDark;b.TextColor=selected?Color.FromArgb(20,23,25):Muted;b.Line=selected?accent:tabDark;b.AccessibleDescription=selected?"Selected mining network":"Switch mining network";b.Invalidate();}
        start.Fill=accent;start.TextColor=Color.FromArgb(20,23,25);start.Line=accent;
        stop.Fill=tabDark;stop.Line=warm?Color.FromArgb(86,61,51):Color.FromArgb(48,79,93);
        Invalidate(true);
    }

    /// <summary>
    /// Runs one update check at a time. The fetch runs on the thread pool, and the form may have
    /// closed by the time it returns, so IsDisposed is checked before controls are touched. Any
    /// failure clears the pending update and offers a retry.
    /// </summary>
    async Task CheckUpdates(){if(checkingUpdate)return;checkingUpdate=true;updateLink.Text="Checking for updates…";try{GuiRelease release=await Task.Run(()=>Updates.Fetch());if(IsDisposed)return;availableUpdate=Updates.IsNewer(release)?release:null;updateLink.Text=availableUpdate==null?"GUI "+Updates.Current+".0 · Up to date ↻":"GUI "+release.version+" available · Download ↗";}catch{if(!IsDisposed){availableUpdate=null;updateLink.Text="Update check unavailable · Retry ↻";}}finally{checkingUpdate=false;}}

    /// <summary>
    /// Maps current to its stored profile; anything other than MONERO or PEARL reads the Quantus
    /// profile.
    /// </summary>
    Profile Profile() {
        if (current == "MONERO") return prefs.Monero;
        return current == "PEARL" ? prefs.Pearl : prefs.Quantus;
    }

    int Physical() {
        try {
            int cores = 0;
            using (ManagementObjectSearcher cpu = new ManagementObjectSearcher("SELECT NumberOfCores FROM Win32_Processor"))
                foreach (ManagementObject row in cpu.Get()) cores += Convert.ToInt32(row["NumberOfCores"]);
            return Math.Max(1, cores);
        } catch { return Math.Max(1, Environment.ProcessorCount / 2); }
    }

    /// <summary>
    /// Fills the form from the selected coin's profile and resets the session display, peak and
    /// developer flag, so no values carry over between coins.
    /// </summary>
    void LoadProfile() {
        personalPeak = 0;developer=false;
        Profile p = Profile();
        pool.Text = p.Pool; wallet.Text = p.Wallet; worker.Text = p.Worker; password.Text = p.Password; nock.Text = p.Nock;
        // The NOCK box and its caption are shown only for PEARL, the coin that merge-mines.
        nock.Parent.Visible = current == "PEARL";
        foreach (Label l in config.Controls.OfType<Label>().Where(l => l.Text.StartsWith("NOCK address"))) l.Visible = current == "PEARL";
        // A stored worker count of 0 means unset and becomes half the logical count; the result is
        // then clamped to the slider range. With 8 logical processors, 0 gives 4 and 12 gives 8.
        LockSettings(false); workers.Value = Math.Max(1, Math.Min(logicalCount, p.Workers == 0 ? Math.Max(1, logicalCount / 2) : p.Workers));
        speed.Text = "0.00" + Unit(); workerCount.Text = workers.Value + "/" + logicalCount; chart.Values.Clear(); chart.Invalidate();
        status.Text = "Ready to start"; engine.Text = "Engine  —"; shares.Text = "0 accepted   /   0 rejected"; elapsed.Text = "Session  00:00:00";
        UpdateFee(); ApplyTheme();RefreshEarnings();
    }

    /// <summary>
    /// Locks or unlocks every input and the coin tabs; the NOCK box also stays read-only whenever
    /// the coin is not PEARL.
    /// </summary>
    void LockSettings(bool locked) {
        foreach (TextBox tb in new[] { pool, wallet, worker, password, nock }) { tb.ReadOnly = locked || tb == nock && current != "PEARL"; tb.ForeColor = Color.White; }
        workers.Enabled = !locked;
        pearlTab.Enabled = quantusTab.Enabled = moneroTab.Enabled = !locked;
    }

    /// <summary>
    /// Copies the form back into the current coin's profile in memory only; Save writes it to disk.
    /// </summary>
    void SaveProfile() {
        Profile p = Profile();
        p.Pool = pool.Text; p.Wallet = wallet.Text; p.Worker = worker.Text; p.Password = password.Text; p.Nock = nock.Text; p.Workers = workers.Value;
        prefs.Coin = current;
    }

    /// <summary>
    /// Writes settings to a temporary file first, then replaces or moves it into place, so a failed
    /// write leaves the previous settings.xml as it was. Does nothing in test mode and reports
    /// errors as an event.
    /// </summary>
    void Save() {
        if (testing) return;
        try {
            string xml = Path.Combine(data, "settings.xml");
            using (FileStream f = File.Create(xml + ".tmp")) new XmlSerializer(typeof(Preferences)).Serialize(f, prefs);
            if (File.Exists(xml)) File.Replace(xml + ".tmp", xml, null); else File.Move(xml + ".tmp", xml);
        } catch (Exception e) {
            Event("Settings could not be saved: " + e.Message);
        }
    }

    /// <summary>
    /// Display unit per coin, matching the values ParseRate returns: kH/s for MONERO, GH/s for
    /// PEARL, MH/s for QUANTUS.
    /// </summary>
    string Unit() { return current == "MONERO" ? " kH/s" : current == "PEARL" ? " GH/s" : " MH/s"; }
    /// <summary>
    /// Returns early when the fee label hasn't been built yet.
    /// </summary>
    void UpdateFee() { if (fee!=null)fee.Text = "Developer fee: " + Fee(pool.Text) + "% of active mining time.\nMining uses your CPU and electricity; starts only when you click Start."; }
    /// <summary>
    /// Recomputes the estimate from the client's cached data, the session peak, the pool text and,
    /// for PEARL, whether a NOCK address is set. Tick calls it twice a second; outside test mode,
    /// each call also asks the client for fresh data.
    /// </summary>
    void RefreshEarnings() {
        if(earningsValue==null)return;
        if(!testing)earningsClient.Request(current);
        earningsResult=earningsClient.Get(current,personalPeak,pool.Text,current=="PEARL"&&!string.IsNullOrWhiteSpace(nock.Text),DateTime.UtcNow);
        // The title shows the peak once one has been measured, for example PEAK 7.66 MH/s.
        earningsTitle.Text="DAILY ESTIMATE · "+(personalPeak>0?("PEAK "+personalPeak.ToString("F2",CultureInfo.InvariantCulture)+Unit()):"SESSION PEAK");
        earningsValue.Text=earningsResult.Amount();
        earningsHint.Text=earningsResult.Available?(earningsResult.KnownPool?"After developer + pool fees · Before electricity":"Custom pool fee excluded · Before electricity"):"Network and price data update every 5 min";
    }
    /// <summary>
    /// Writes a line to the session log and to the on-screen list. The list keeps the newest 30
    /// entries and scrolls so the last two are visible.
    /// </summary>
    void Event(string text) {
        SessionLogs.Append(runDir, text);
        events.Items.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + text);
        while (events.Items.Count > 30) events.Items.RemoveAt(0); events.TopIndex = Math.Max(0, events.Items.Count - 2);
    }
    /// <summary>
    /// Called from reader threads. A null line marks end of stream and is dropped, and the queue is
    /// trimmed to the newest 500 lines so a stalled UI can't make it grow without limit.
    /// </summary>
    void Enqueue(string line) { if (line == null) return; queue.Enqueue(line); while (queue.Count > 500) queue.TryDequeue(out line); }

    /// <summary>
    /// Validates the form, creates a session folder and launches the engine through the relay. Any
    /// exception is rolled back through StopMining, then shown in a dialog, or rethrown in test
    /// mode.
    /// </summary>
    void StartMining() {
        if (bridge != null) return;
        try {
            // Every text setting goes through Clean first, so the checks below and the argument
            // building see trimmed values.
            Profile input = new Profile{Pool=Clean(pool.Text),Wallet=Clean(this.wallet.Text),Worker=Clean(worker.Text),
                Password=Clean(password.Text),Nock=Clean(nock.Text),Workers=workers.Value};
            Uri target;
            // The pool must parse as a URI with a port in range, no path, credentials, query or
            // fragment, and a stratum+tcp or tcp scheme. A bare host:port gets the stratum+tcp
            // prefix. A host with no port fails, since Uri reports port -1 for these unregistered
            // schemes.
            if (!Uri.TryCreate(input.Pool.Contains("://") ? input.Pool : "stratum+tcp://" + input.Pool, UriKind.Absolute, out target) ||
                target.Port < 1 || target.Port > 65535 || target.AbsolutePath != "/" || target.UserInfo != "" ||
                target.Query != "" || target.Fragment != "" || (target.Scheme != "stratum+tcp" && target.Scheme != "tcp"))
                throw new Exception("Enter a TCP pool as hostname:port or stratum+tcp://hostname:port.");
            // The payout address needs at least 10 characters; worker names are 1 to 64 letters,
            // digits, underscores or hyphens.
            if (input.Wallet.Length < 10 || !Regex.IsMatch(input.Worker, "^[a-zA-Z0-9_-]{1,64}$"))
                throw new Exception("Enter a payout address and a worker name (letters, numbers, _ or -).");
            if (input.Wallet.Any(char.IsWhiteSpace) || input.Nock.Any(char.IsWhiteSpace))
                throw new Exception("Payout addresses cannot contain spaces.");
            string miner = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuarenexCPUMiner.exe");
            if (!File.Exists(miner)) throw new Exception("Keep QuarenexCPUMiner.exe beside the GUI. Extract all files from the ZIP.");
            // Settings are saved before launch, so a valid configuration is kept even if a later
            // startup step fails.
            SaveProfile(); Save();
            runDir = SessionLogs.Create(current);
            SessionLogs.Append(runDir, "Starting " + current + " with " + input.Workers + " workers on " + target.Host + ":" + target.Port);
            // The engine login is wallet.worker, with the NOCK address joined by + for PEARL, so
            // W, N and rig1 give W+N.rig1.
            string wallet = input.Wallet + (current == "PEARL" && input.Nock != "" ? "+" + input.Nock : "") + "." + input.Worker;
            // Each value is quoted for the command line, and an empty password is sent as x.
            string args = "--coin " + current + " --pool " + Quote(target.Host + ":" + target.Port) + " --wallet-worker " + Quote(wallet) + " --threads " + input.Workers + " --password " + Quote(input.Password == "" ? "x" : input.Password) + " --seconds 0";
            // Monero reads its settings from config.json in the session folder, so its engine
            // arguments become just that path; other coins are given the session folder as an
            // argument instead.
            if (current == "MONERO") {
                Monero.Prepare(runDir, target.Host + ":" + target.Port, input.Wallet, input.Worker,
                    input.Password == "" ? "x" : input.Password, input.Workers);
                args = "--monero-config " + Quote(Path.Combine(runDir, "config.json"));
            } else args += " --session-dir " + Quote(runDir);
            job = NativeJob.Create();
            // The relay is this executable in --bridge mode. The engine arguments travel as Base64
            // of their UTF-8 bytes, so spaces and quotes reach the relay as one argument and are
            // decoded there.
            bridge = new Process { StartInfo = new ProcessStartInfo(Application.ExecutablePath,
                "--bridge " + Quote(miner) + " --encoded " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args))) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = runDir } };
            // Both streams feed the same queue, and the handlers run on background threads.
            bridge.OutputDataReceived += (s, e) => Enqueue(e.Data); bridge.ErrorDataReceived += (s, e) => Enqueue(e.Data);
            bridge.Start();
            // The relay joins the job before it is told to run; if that fails, the relay is killed
            // while still waiting, so no engine starts.
            if (!NativeJob.AssignProcessToJobObject(job, bridge.Handle)) {
                bridge.Kill(); throw new Exception("Cannot attach the miner to its process group; mining was not started.");
            }
            bridge.BeginOutputReadLine(); bridge.BeginErrorReadLine();
            // RUN releases the relay, which only then launches the engine, after the job
            // assignment has succeeded.
            bridge.StandardInput.WriteLine("RUN"); bridge.StandardInput.Flush();
            // Resets the session counters; for Monero, Tick also reads monero.log in the session
            // folder.
            started = lastRate = DateTime.UtcNow; rate = personalPeak = 0;developer=false;RefreshEarnings(); logPath = current == "MONERO" ? Path.Combine(runDir, "monero.log") : null; logOffset = 0;
            shares.Text = "0 accepted   /   0 rejected"; chart.Values.Clear(); status.Text = "Connecting to pool…"; engine.Text = "Engine  —";
            LockSettings(true); start.Enabled = false; stop.Enabled = true; Event("Mining started · " + current + " · " + input.Workers + " workers.");
        } catch (Exception e) { StopMining(); if (testing) throw; MessageBox.Show(this, e.Message, "Cannot start mining", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }
    /// <summary>
    /// Ends a session and restores the idle display; calls with no session only reset the display.
    /// The stopping flag makes nested calls, such as the one in StartMining's failure path, return
    /// at once, and the stop event is logged only if a relay existed.
    /// </summary>
    void StopMining() {
        if (stopping) return; stopping = true;
        bool hadBridge = bridge != null;
        SessionLogs.Append(runDir, "Stopping owned miner process group.");
        // The job handle is closed first; the relay then gets up to 3 seconds to exit before it is
        // disposed.
        if (job != IntPtr.Zero) { NativeJob.CloseHandle(job); job = IntPtr.Zero; }
        if (bridge != null) { try {bridge.WaitForExit(3000);} catch {}; bridge.Dispose(); bridge = null; }
        // Executable files left in the session folder are deleted, and any error there is ignored.
        if (runDir != null) { try { foreach (string executable in Directory.GetFiles(runDir, "*.exe")) File.Delete(executable); } catch {} }
        // Queued lines still pending are thrown away so they can't be parsed into the next
        // session.
        runDir = null; logPath = null; logOffset = 0; string line; while (queue.TryDequeue(out line)) { }
        rate = 0; LockSettings(false); start.Enabled = true; stop.Enabled = false; status.Text = "Stopped"; speed.Text = "0.00" + Unit(); workerCount.Text = workers.Value + "/" + logicalCount; if (hadBridge) Event("Mining stopped. No background mining remains."); stopping = false;
    }

    /// <summary>
    /// Parses one engine line on the UI thread. It updates shares, status, the engine label,
    /// developer state, the current rate and the peak, and logs notable lines as events.
    /// </summary>
    void Line(string line) {
        SessionLogs.Append(runDir, line);
        if (testing) Event(line.Length > 200 ? line.Substring(0,200) : line);
        if (current == "MONERO") { int[] shareCounts=Monero.Shares(line); if(shareCounts!=null)shares.Text=shareCounts[0]+" accepted   /   "+shareCounts[1]+" rejected";if(line.Contains("new job"))status.Text="Mining";if(line.Contains("ABOUT")&&line.Contains("XMRig"))engine.Text="Engine  RandomX CPU"; }
        if (line.StartsWith("Full diagnostic log: ")) {
            // Takes the announced diagnostic log path only if its full path lies inside the
            // session folder; 21 is the length of the prefix being stripped.
            string path=line.Substring(21).Trim();if(runDir!=null&&Path.GetFullPath(path).StartsWith(runDir+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))logPath=path;}
        // developer is switched on and off by two kinds of markers: start and finish lines, and
        // account or interval lines.
        if(line.Contains("dev donate started"))developer=true;
        if(line.Contains("dev donate finished"))developer=false;
        if(line.Contains("Account: Developer fee")||line.Contains("| developer interval"))developer=true;
        if(line.Contains("Account: Your wallet")||line.Contains("| user wallet"))developer=false;
        double v = ParseRate(line, current);
        // Rate samples taken during developer rounds, and non-finite ones, update the display but
        // not personalPeak, so the estimate reflects only the user's own mining.
        if (v >= 0) {rate = v;if(!developer&&EarningsData.Finite(v))personalPeak=Math.Max(personalPeak,v);lastRate = DateTime.UtcNow; status.Text=developer?"Developer fee round":"Mining"; }
        // Matches two share formats: groups 1 and 2 hold the first form's counts, 3 and 4 the
        // second's. The line user submitted 2 | accepted 2 | rejected 0 gives 2 and 0.
        Match a = Regex.Match(line, @"Your shares: (\d+) accepted / (\d+) rejected|user submitted \d+ \| accepted (\d+) \| rejected (\d+)");
        if (a.Success) shares.Text = (a.Groups[1].Success?a.Groups[1].Value:a.Groups[3].Value) + " accepted   /   " + (a.Groups[2].Success?a.Groups[2].Value:a.Groups[4].Value) + " rejected";
        if (line.StartsWith("CPU engine:") || line.StartsWith("CPU kernel:")) engine.Text = line;
        if(developer)status.Text="Developer fee round";
        // Errors, rejections, reconnects and accepted shares go to the event list, cut to 180
        // characters.
        if (line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 || line.Contains("rejected (") || line.Contains("reconnect") || line.Contains("Share ACCEPTED")) Event(line.Length > 180 ? line.Substring(0,180) : line);
    }
    /// <summary>
    /// Runs every 500 ms and refreshes earnings even when idle. During a session it drains up to
    /// 500 queued lines, tails the log file, updates rate, chart and elapsed time, and detects when
    /// the engine exits.
    /// </summary>
    void Tick() {
        RefreshEarnings();
        if (bridge == null) return;
        string s; int n = 0; while (n++ < 500 && queue.TryDequeue(out s)) Line(s);
        if (logPath != null) {
            try {
                using (FileStream file = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    // A file shorter than the saved offset has been replaced or truncated, so
                    // reading starts again at 0.
                    if (file.Length < logOffset) logOffset = 0; file.Position = logOffset;
                    using (StreamReader reader = new StreamReader(file)) {
                        // Only text up to the last newline is consumed; a partial line stays
                        // unread until a later tick sees its end.
                        string chunk = reader.ReadToEnd(); int last = chunk.LastIndexOf('\n');
                        // The offset advances by the UTF-8 byte count of the consumed text,
                        // because the file position is in bytes. Reading ab, a newline, then c
                        // consumes 3 bytes and leaves c for later.
                        if (last >= 0) { string full = chunk.Substring(0, last + 1); logOffset += Encoding.UTF8.GetByteCount(full);
                            // Every line is parsed for Monero; for other coins, only lines that
                            // carry a rate.
                            foreach (string line in full.Split('\n')) if (ParseRate(line, current) >= 0 || current == "MONERO") Line(line);
                        }
                    }
                }
            } catch (IOException) { }
        }
        // With no rate line for more than 10 seconds, the displayed rate drops to 0.
        TimeSpan idle = DateTime.UtcNow - lastRate; if (idle.TotalSeconds > 10) { rate = 0; status.Text = "Waiting for work / preparing"; }
        speed.Text = rate.ToString("N2", CultureInfo.InvariantCulture) + Unit(); chart.Add(rate);
        elapsed.Text = "Session  " + (DateTime.UtcNow - started).ToString(@"hh\:mm\:ss");
        // The exit code is read before StopMining disposes the process.
        if (bridge.HasExited) { int code = bridge.ExitCode; StopMining(); Event("Engine exited with code " + code + "."); }
    }

    [STAThread]
    public static int Main(string[] args) {
        // Relay mode reads one UTF-8 line from standard input and starts nothing unless that line
        // is RUN, which gives the parent time to place this process in its job.
        if (args.Length > 1 && args[0] == "--bridge") {
            string signal=new StreamReader(Console.OpenStandardInput(),Encoding.UTF8,true).ReadLine();
            if(signal!="RUN"){Console.Error.WriteLine("Engine error: startup signal unavailable.");return 2;}
            try {
                // With --encoded, the engine arguments are decoded from Base64 UTF-8; otherwise
                // the remaining arguments are re-quoted and joined with spaces.
                Process p = new Process { StartInfo = new ProcessStartInfo(args[1],
                        args.Length==4 && args[2]=="--encoded" ? Encoding.UTF8.GetString(Convert.FromBase64String(args[3])) : string.Join(" ", args.Skip(2).Select(Quote).ToArray()))
                    { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true } };
                // Each engine line is written and flushed at once, so the parent receives it
                // without buffering delay.
                p.OutputDataReceived += (s,e)=>{if(e.Data!=null){Console.Out.WriteLine(e.Data);Console.Out.Flush();}};
                p.ErrorDataReceived += (s,e)=>{if(e.Data!=null){Console.Error.WriteLine(e.Data);Console.Error.Flush();}};
                // The engine's exit code becomes the relay's, which Tick then reports.
                p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine(); p.WaitForExit(); return p.ExitCode;
            } catch (Exception e) { Console.Error.WriteLine("Engine error: "+e.Message); return 1; }
        }
        // Runs the component self-tests and spot-checks fee, rate parsing and quoting, returning 1
        // on any mismatch.
        if (args.Length == 1 && args[0] == "--self-test") {
            Updates.Test(); UpdateTests.Run(); Monero.Test();
            EarningsClient.Test();
            if (Fee("stratum+tcp://POOLQUARENEX.example:3361")!=1||Fee("poolquarenex.example.evil:3361")!=2||ParseRate("[123] 987.123 GH/s MAC equivalent | accepted=2","PEARL")!=987.123||ParseRate("7.66 MH/s total local | user submitted 2 | accepted 2 | rejected 0","QUANTUS")!=7.66||ParseRate("500.00 KH/s total local","QUANTUS")!=0.5||Quote("a\\")!="\"a\\\\\"") return 1;
            return 0;
        }
        // Fetches live data for each coin and computes a sample estimate at fixed rates; a failure
        // becomes an Unavailable row rather than stopping the run.
        if(args.Length==2&&args[0]=="--check-earnings"){
            List<object> rows=new List<object>();
            foreach(string c in new[]{"PEARL","QUANTUS","MONERO"})try{EarningsData d=EarningsData.Parse(EarningsClient.Fetch(c),c);rows.Add(EarningsClient.Calculate(c,c=="PEARL"?1000.0:c=="QUANTUS"?7.0:3.2,"poolquarenex.example:3361",false,d,DateTime.UtcNow));}catch(Exception e){rows.Add(new{Coin=c,Unavailable=e.Message});}
            File.WriteAllText(args[1],new JavaScriptSerializer().Serialize(rows));return 0;
        }
        // For each coin, checks that loading a profile resets the peak and that a rate sent during
        // a developer-fee round leaves the peak unchanged.
        if(args.Length==2&&args[0]=="--earnings-ui-test"){
            using(MainForm form=new MainForm(true)){
                foreach(string c in new[]{"PEARL","QUANTUS","MONERO"}){
                    form.current=c;form.LoadProfile();form.earningsClient.SetFixture(EarningsClient.Fixture(c,DateTime.UtcNow));if(form.personalPeak!=0)throw new Exception("Peak reset");
                    form.Line(c=="PEARL"?"1000.00 GH/s MAC equivalent":c=="QUANTUS"?"7.00 MH/s total local":"speed 10s/60s/15m 3200.0 3200.0 n/a H/s");
                    double peak=form.personalPeak;form.Line("Account: Developer fee");form.Line(c=="PEARL"?"9999.00 GH/s MAC equivalent":c=="QUANTUS"?"99.00 MH/s total local":"speed 10s/60s/15m 99999.0 99999.0 n/a H/s");
                    if(form.personalPeak!=peak)throw new Exception("Fee inflated peak");form.RefreshEarnings();
                    if(!form.earningsResult.Available)throw new Exception("Missing per-coin estimate");
                }
                File.WriteAllText(args[1],"PASS: three coins, CPU units, peak reset, developer samples excluded");
            }return 0;
        }
        // Renders the form for the coin in args[2] with a fixed peak and fixture data, and saves
        // the image to args[1].
        if(args.Length==3&&args[0]=="--layout-preview"){
            using(MainForm form=new MainForm(true)){form.current=args[2];form.LoadProfile();form.personalPeak=form.current=="PEARL"?1100:form.current=="QUANTUS"?7.66:6.8;form.earningsClient.SetFixture(EarningsClient.Fixture(form.current,DateTime.UtcNow));form.RefreshEarnings();form.Show();Application.DoEvents();using(Bitmap bitmap=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bitmap,new Rectangle(0,0,bitmap.Width,bitmap.Height));bitmap.Save(args[1]);}form.Close();}return 0;
        }
        if (args.Length == 2 && args[0] == "--update-ui-test") {
            try { Application.EnableVisualStyles();UpdateUITests.Run(args[1]);return 0; }
            catch (Exception ex) { File.WriteAllText(args[1],ex.ToString());return 1; }
        }
        // Parses a release description, checks a package against it, and writes PASS or the error
        // message to args[3].
        if (args.Length == 4 && args[0] == "--verify-update") {
            try {
                GuiRelease release=Updates.Parse(File.ReadAllText(args[1]));
                Updates.VerifyPackage(release,args[2]);File.WriteAllText(args[3],"PASS: read-only SHA-256 and package verification");return 0;
            } catch (Exception ex) { File.WriteAllText(args[3],ex.Message);return 1; }
        }
        // Mines for real with the coin in args[1] and up to 6 workers, pumping messages and
        // ticking for 25 seconds or until the engine stops. It then writes a JSON summary to
        // args[2] and stops mining in every case.
        if (args.Length == 3 && args[0] == "--smoke") {
            Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
            using (MainForm form = new MainForm(true)) {
                form.current = args[1]; form.LoadProfile(); int original = form.workers.Value, max = form.workers.Maximum;
                form.workers.Value = Math.Min(6, max); form.StartMining();
                try {
                    DateTime until = DateTime.UtcNow.AddSeconds(25);
                    while (DateTime.UtcNow < until && form.bridge != null) { Application.DoEvents(); form.Tick(); Thread.Sleep(200); }
                    File.WriteAllText(args[2], new JavaScriptSerializer().Serialize(new {
                        coin = form.current, hashrate = form.rate,
                        shares = form.shares.Text, status = form.status.Text, slider_max = max,
                        profile_initial_value = original, workers = 6, engine_running = form.bridge != null,
                        events = form.events.Items.Cast<string>().ToArray() }));
                } finally { form.StopMining(); }
            }
            return 0;
        }
        // With no recognised arguments, the normal window runs.
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new MainForm());
        return 0;
    }
}
