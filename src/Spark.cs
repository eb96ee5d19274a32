using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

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
