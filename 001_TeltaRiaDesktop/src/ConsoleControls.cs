using System.Drawing.Drawing2D;

namespace TeltaRia.Desktop;

/// <summary>
/// The main window's rounded push button, painted in its own BackColor and ForeColor. A
/// preview-style button sits on the dark preview bar with rounder corners and a fainter outline.
/// </summary>
internal sealed class ConsoleButton : Button
{
    private bool previewStyle, hovered, pressed;

    internal bool Quiet { get; set; }
    internal bool PreviewStyle { get => previewStyle; set { previewStyle = value; Invalidate(); } }

    internal ConsoleButton()
    {
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hovered = pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        if (bounds.Width < 4 || bounds.Height < 4) return;
        var radius = (int)((previewStyle ? 9 : 6) * this.Dpi / 96F);
        // Hover and press tint the fill towards the text colour: 8% and 16%.
        var fill = Tint.Blend(BackColor, ForeColor, !Enabled ? 0 : pressed ? 0.16 : hovered ? 0.08 : 0);
        using (var brush = new SolidBrush(fill)) GraphicsExtensions.FillRoundedRectangle(e.Graphics, brush, bounds, radius);
        using (var pen = new Pen(Tint.Blend(BackColor, ForeColor, previewStyle ? 0.16 : 0.24))) GraphicsExtensions.DrawRoundedRectangle(e.Graphics, pen, bounds, radius);
        var text = Enabled ? ForeColor : Tint.Blend(fill, ForeColor, 0.45);
        TextRenderer.DrawText(e.Graphics, Text, Font, bounds, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues)
        {
            bounds.Inflate(-4, -4);
            ControlPaint.DrawFocusRectangle(e.Graphics, bounds, text, fill);
        }
    }
}

/// <summary>
/// One segment of a segmented choice (capture mode, lens, zoom mode): a radio button drawn as a
/// rounded tab in the ambient colours, the checked one tinted and outlined in the text colour.
/// </summary>
internal sealed class SegmentButton : RadioButton
{
    private bool hovered;

    public SegmentButton()
    {
        Appearance = Appearance.Button;
        FlatStyle = FlatStyle.Flat;
        TextAlign = ContentAlignment.MiddleCenter;
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
    }

    protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var outside = Parent?.BackColor ?? BackColor;
        e.Graphics.Clear(outside);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        if (bounds.Width < 4 || bounds.Height < 4) return;
        var radius = (int)(6 * this.Dpi / 96F);
        var fill = Tint.Blend(outside, ForeColor, Checked ? 0.14 : hovered && Enabled ? 0.06 : 0);
        using (var brush = new SolidBrush(fill)) GraphicsExtensions.FillRoundedRectangle(e.Graphics, brush, bounds, radius);
        using (var pen = new Pen(Tint.Blend(outside, ForeColor, Checked ? 0.55 : 0.2))) GraphicsExtensions.DrawRoundedRectangle(e.Graphics, pen, bounds, radius);
        var text = Enabled ? ForeColor : Tint.Blend(fill, ForeColor, 0.45);
        using var font = new Font(Font, Checked ? FontStyle.Bold : FontStyle.Regular);
        TextRenderer.DrawText(e.Graphics, Text, font, bounds, text,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        if (Focused && ShowFocusCues)
        {
            bounds.Inflate(-4, -4);
            ControlPaint.DrawFocusRectangle(e.Graphics, bounds, text, fill);
        }
    }
}

/// <summary>
/// A rounded well: the inside is Fill, which is also the BackColor its children inherit, so a
/// caller may still grey it through BackColor; the corners take the parent's colour.
/// </summary>
internal sealed class SurfacePanel : Panel
{
    private int radius;
    private Color border;

    internal int Radius { get => radius; set { radius = value; Invalidate(); } }
    internal Color Fill { get => BackColor; set => BackColor = value; }
    internal Color Border { get => border; set { border = value; Invalidate(); } }

    internal SurfacePanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? BackColor);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var bounds = new Rectangle(0, 0, Width - 1, Height - 1);
        var scaled = (int)(radius * this.Dpi / 96F);
        using var brush = new SolidBrush(BackColor);
        using var pen = new Pen(border);
        GraphicsExtensions.FillRoundedRectangle(e.Graphics, brush, bounds, scaled);
        GraphicsExtensions.DrawRoundedRectangle(e.Graphics, pen, bounds, scaled);
    }
}

/// <summary>
/// The stream's signal in the telemetry row: five bars lit by the decoded frame rate (one bar per
/// 12 fps, at least one while live) and the rate itself, or "No signal".
/// </summary>
internal sealed class StreamReadout : Control
{
    private static readonly Color Live = Color.FromArgb(54, 183, 196);
    private bool live;
    private double framesPerSecond;

    internal StreamReadout()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Text = "No signal";
        AccessibleRole = AccessibleRole.StatusBar;
    }

    internal void SetSignal(bool live, double framesPerSecond = 0)
    {
        var rate = live && double.IsFinite(framesPerSecond) ? Math.Max(0, framesPerSecond) : 0;
        this.live = live;
        this.framesPerSecond = rate;
        Text = live ? $"{rate:0} fps" : "No signal";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var scale = this.Dpi / 96F;
        var lit = live ? Math.Min(5, Math.Max(1, (int)Math.Ceiling(framesPerSecond / 12))) : 0;
        var bar = Math.Max(2, (int)(4 * scale));
        var bottom = Height / 2 + (int)(7 * scale);
        using var on = new SolidBrush(Live);
        using var off = new SolidBrush(Tint.Blend(BackColor, ForeColor, 0.22));
        for (var index = 0; index < 5; index++)
        {
            var height = (int)((4 + index * 2.5F) * scale);
            e.Graphics.FillRectangle(index < lit ? on : off, index * (bar + (int)(2 * scale)), bottom - height, bar, height);
        }
        var left = 5 * (bar + (int)(2 * scale)) + (int)(6 * scale);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(left, 0, Math.Max(1, Width - left), Height), live ? ForeColor : Tint.Blend(BackColor, ForeColor, 0.6),
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}

file static class Tint
{
    /// <summary>Mixes amount (0 to 1) of to into from: 0.5 of black into white is mid grey.</summary>
    internal static Color Blend(Color from, Color to, double amount) => Color.FromArgb(
        (int)(from.R + (to.R - from.R) * amount), (int)(from.G + (to.G - from.G) * amount), (int)(from.B + (to.B - from.B) * amount));
}
