using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

 public class Profile
 {
     public string Pool; public string Wallet; public int Workers; public string Worker = "worker"; public string Password = "x"; public string Nock = "";
 }

 public class Preferences
 {
     public string Coin = "PEARL";
     public Profile Pearl = new Profile { Pool = "pool.example:3361", Wallet = "YOUR_PEARL_WALLET_ADDRESS" };
     public Profile Monero = new Profile { Pool = "xmr-eu.kryptex.network:7029", Wallet = "YOUR_MONERO_WALLET_ADDRESS" };
     public Profile Quantus = new Profile { Pool = "pool.example:3371", Wallet = "YOUR_QUANTUS_WALLET_ADDRESS" };
 }

 internal static class NativeJob
 {
    [StructLayout(LayoutKind.Sequential)] struct Basic { public long PerProcess; public long PerJob; public uint Flags; public UIntPtr Min; public UIntPtr Max; public uint Active; public UIntPtr Affinity; public uint Priority; public uint Scheduling; }
    [StructLayout(LayoutKind.Sequential)] struct IO { public ulong A,B,C,D,E,F; }
    [StructLayout(LayoutKind.Sequential)] struct Extended { public Basic Basic; public IO IO; public UIntPtr ProcessMem, JobMem, PeakProcess, PeakJob; }
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern IntPtr CreateJobObject(IntPtr a, string n);
    [DllImport("kernel32.dll")] static extern bool SetInformationJobObject(IntPtr j, int c, ref Extended e, uint s);
    [DllImport("kernel32.dll")] public static extern bool AssignProcessToJobObject(IntPtr j, IntPtr p);
    [DllImport("kernel32.dll")] public static extern bool CloseHandle(IntPtr h);
    public static IntPtr Create()
    {
        IntPtr j = CreateJobObject(IntPtr.Zero,null);
        // 0x2000 is the kill-on-job-close limit, so every process assigned to the job is ended
        // once the last job handle closes, including when this app exits.
        Extended e = new Extended(); e.Basic.Flags = 0x2000;
        // Class 9 is the extended limit information, and the size passed must match the native
        // struct, so Extended and its nested fields must keep this exact layout.
        if (j == IntPtr.Zero || !SetInformationJobObject(j,9,ref e,(uint)Marshal.SizeOf(e)))
        {
            // Close the handle here when only the limit call failed, or it would leak.
            if (j != IntPtr.Zero) CloseHandle(j);
            throw new Exception("Cannot create a safe miner process group.");
        }
        return j;
    }
 }

 internal class Spark : Control
 {
    public List<float> Values = new List<float>();
    public Color Accent = Color.Turquoise;
    public Spark() { DoubleBuffered = true; }
    public void Add(double v)
    {
        Values.Add((float)v);
        // Only the latest 90 samples are kept.
        if (Values.Count > 90) Values.RemoveAt(0);
        Invalidate();
    }
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen grid = new Pen(Color.FromArgb(37,53,68)))
            for (int i = 1; i < 4; i++) e.Graphics.DrawLine(grid, 0, i * Height / 4, Width, i * Height / 4);
        // DrawLines needs at least two points.
        if (Values.Count < 2) return;
        // The floor of 1 avoids dividing by zero when every sample is 0, and 1.15 leaves headroom
        // above the peak.
        float max = Math.Max(1, Values.Max() * 1.15f);
        // This keeps a 5-pixel margin, so with Height 100 a value equal to max lands at y 5 and
        // zero lands at y 95.
        PointF[] points = Values.Select((v,i) => new PointF(i * (Width - 4f) / (Values.Count - 1), Height - 5 - v / max * (Height - 10))).ToArray();
        using (Pen p = new Pen(Accent, 2f))
            e.Graphics.DrawLines(p, points);
    }
 }
