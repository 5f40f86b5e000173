using System.Drawing.Drawing2D;

namespace TeltaRia.Desktop;

internal sealed partial class MainForm
{
    sealed partial class WindowTitleBar
    {
        // The close button turns Windows red under the pointer, darker while pressed.
        static readonly Color CloseHover = Color.FromArgb(196, 43, 28);
        static readonly Color ClosePressed = Color.FromArgb(148, 32, 21);

        /// <summary>
        /// Paints icon, title and caption buttons at the places WindowChrome.HitTest gives them,
        /// so what the pointer sees and what a click hits are the same zones.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var graphics = e.Graphics;
            int dpi = owner.Dpi;
            float scale = dpi / 96f;
            Color ink = active ? owner.palette.Text : owner.palette.Secondary;
            int icon = (int)(16 * scale);
            graphics.DrawIcon(TeltaRiaIcon, new Rectangle((int)(12 * scale), (Height - icon) / 2, icon, icon));
            var minimize = WindowChrome.ButtonBounds(WindowChrome.HtMinButton, Width, dpi, Height);
            var title = Rectangle.FromLTRB(WindowChrome.IconZone(dpi), 0, minimize.Left - (int)(8 * scale), Height);
            TextRenderer.DrawText(graphics, owner.Text, Font, title, ink,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (int hit in new[] { WindowChrome.HtMinButton, WindowChrome.HtMaxButton, WindowChrome.HtClose })
            {
                var bounds = WindowChrome.ButtonBounds(hit, Width, dpi, Height);
                // A press shows only while the pointer stays on its button, as Windows does.
                bool down = pressed == hit && hover == hit, lit = hover == hit;
                Color glyph = ink;
                if (lit)
                {
                    bool close = hit == WindowChrome.HtClose;
                    using var fill = new SolidBrush(close ? down ? ClosePressed : CloseHover : down ? owner.palette.Border : owner.palette.Hover);
                    graphics.FillRectangle(fill, bounds);
                    if (close) glyph = Color.White;
                }
                using var pen = new Pen(glyph, Math.Max(1f, scale));
                float size = 10 * scale, x = bounds.Left + (bounds.Width - size) / 2, y = bounds.Top + (bounds.Height - size) / 2;
                if (hit == WindowChrome.HtMinButton)
                    graphics.DrawLine(pen, x, y + size / 2, x + size, y + size / 2);
                else if (hit == WindowChrome.HtClose)
                {
                    graphics.DrawLine(pen, x, y, x + size, y + size);
                    graphics.DrawLine(pen, x + size, y, x, y + size);
                }
                else if (owner.WindowState == FormWindowState.Maximized)
                {
                    // Restore: a square with a second one showing behind it, up and to the right.
                    float step = 2 * scale;
                    graphics.DrawRectangle(pen, x, y + step, size - step, size - step);
                    graphics.DrawLines(pen, [new PointF(x + step, y + step), new PointF(x + step, y), new PointF(x + size, y), new PointF(x + size, y + size - step), new PointF(x + size - step, y + size - step)]);
                }
                else
                    graphics.DrawRectangle(pen, x, y, size, size);
            }
        }
    }
}
