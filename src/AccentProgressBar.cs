/*
 * Draws a flat horizontal progress bar whose Value, clamped to 0–100, sets how much of the width
 * is filled with the theme accent colour over a grey track and border.
 */
using System.Drawing.Drawing2D;

namespace Undelete4Free;

public sealed class AccentProgressBar : Control
{
    private int value;
    public int Value { get => value; set { this.value = Math.Clamp(value, 0, 100); Invalidate(); } }
    public AccentProgressBar()
    { SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true); Height = 16; }
    protected override void OnResize(EventArgs e) { base.OnResize(e); Invalidate(true); Update(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Color.FromArgb(226, 226, 226));
        // Fill width scales with Value: at 37 on a 200-pixel control, 74 pixels are filled.
        int w = (int)Math.Round(ClientSize.Width * (value / 100d));
        if (w > 0) using (var b = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(b, 0, 0, w, ClientSize.Height);
        using var p = new Pen(Color.FromArgb(185, 185, 185));
        e.Graphics.DrawRectangle(p, 0, 0, Math.Max(0, ClientSize.Width - 1), Math.Max(0, ClientSize.Height - 1));
    }
}
