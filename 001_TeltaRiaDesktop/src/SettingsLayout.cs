using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TeltaRia.Desktop;

/// <summary>
/// Static helpers that build a one-column settings stack and the labels, headings, dividers and
/// buttons placed in it, each colored from a DesktopPalette.
/// </summary>
internal static class SettingsLayout
{
    /// <summary>
    /// The grid starts with no rows. Add appends them, and AutoSize with GrowAndShrink lets the
    /// panel's height follow the rows it holds.
    /// </summary>
    internal static TableLayoutPanel Grid()
    {
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 1,
            RowCount = 0,
            Margin = Padding.Empty
        };
        // The single 100% column stretches every child to the grid's width. SettingsLabel measures
        // its wrapped text against that width.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return grid;
    }

    /// <summary>
    /// Appends the child as a new auto-sized row under the existing ones. Top and bottom become its
    /// vertical margins, and its horizontal margins are zero. TabIndex is set to the row index, so
    /// tab order follows insertion order; for example, the third call on a fresh grid puts the
    /// child in row 2 with TabIndex 2.
    /// </summary>
    internal static void Add(TableLayoutPanel parent, Control child, int top = 0, int bottom = 0)
    {
        // The post-increment gives this child the old count as its row, so the first child lands
        // in row 0 while RowCount becomes 1.
        var row = parent.RowCount++;
        // One RowStyle is added per row, which keeps RowStyles in step with RowCount.
        parent.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        child.Margin = new Padding(0, top, 0, bottom);
        child.TabIndex = row;
        parent.Controls.Add(child, 0, row);
    }

    /// <summary>
    /// The label uses the secondary color. MaximumSize caps its width at 548 with no height limit
    /// (0), and SettingsLabel recomputes its minimum height whenever its width, text or font
    /// changes.
    /// </summary>
    internal static Label Copy(string text, DesktopPalette palette) => new SettingsLabel
    {
        Text = text,
        Dock = DockStyle.Top,
        AutoSize = true,
        MaximumSize = new Size(548, 0),
        ForeColor = palette.Secondary,
        Margin = Padding.Empty
    };

    /// <summary>
    /// Labels that are not SettingsLabel instances are left alone, so any Label can be passed.
    /// </summary>
    internal static void Announce(Label label)
    {
        if (label is SettingsLabel settingsLabel)
        {
            settingsLabel.Announce();
        }
    }

    /// <summary>
    /// Reuses Copy's wrapping label, then switches to the main text color and a 13pt bold font.
    /// Setting Font raises OnFontChanged, so the wrapped height is measured again with the larger
    /// font.
    /// </summary>
    internal static Label Heading(string text, DesktopPalette palette)
    {
        var label = Copy(text, palette);
        label.ForeColor = palette.Text;
        label.Font = new Font("Segoe UI Variable Text", 13, FontStyle.Bold);
        return label;
    }

    /// <summary>
    /// The panel is docked to the top, so this one-pixel rule in the border color spans the full
    /// width of its container.
    /// </summary>
    internal static Control Divider(DesktopPalette palette) => new Panel
    {
        Dock = DockStyle.Top,
        Height = 1,
        BackColor = palette.Border
    };

    /// <summary>
    /// Primary buttons get the accent fill and bold text, and the others get the surface fill.
    /// These property values mirror SettingsActionButton.ApplyPalette, so a change to one set
    /// should be made to both.
    /// </summary>
    internal static Button Button(string text, DesktopPalette palette, bool primary = false) => new SettingsActionButton(palette, primary)
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(100, 38),
        Padding = new Padding(12, 3, 12, 3),
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? palette.Accent : palette.Surface,
        ForeColor = primary ? palette.OnAccent : palette.Text,
        UseVisualStyleBackColor = false,
        Font = new Font("Segoe UI Variable Text", 10, primary ? FontStyle.Bold : FontStyle.Regular),
        FlatAppearance =
        {
            BorderColor = primary ? palette.Accent : palette.Border,
            MouseOverBackColor = primary ? ControlPaint.Light(palette.Accent, 0.1F) : palette.Hover,
            MouseDownBackColor = primary ? ControlPaint.Light(palette.Accent, 0.2F) : palette.Selection
        }
    };

    /// <summary>
    /// A label that raises its minimum height until its word-wrapped text fits at the current
    /// width.
    /// </summary>
    private sealed class SettingsLabel : Label
    {
        internal void Announce()
        {
            // Tells accessibility clients that the label's name changed, so assistive tools can
            // pick up the new text without a focus change.
            AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            FitText();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            FitText();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            FitText();
        }

        /// <summary>
        /// Returns early while the label is not auto-sized or has no width yet. Empty text measures
        /// as height 0. MinimumSize is assigned only when the measured height differs. Assigning it
        /// can resize the control and re-enter OnSizeChanged, and the second pass measures the same
        /// height, so the recursion stops there.
        /// </summary>
        private void FitText()
        {
            if (!AutoSize || Width <= 0)
            {
                return;
            }

            var height = Text.Length == 0
                ? 0
                : TextRenderer
                    .MeasureText(Text, Font, new Size(Width, int.MaxValue), TextFormatFlags.WordBreak)
                    .Height;
            if (MinimumSize.Height != height)
            {
                // A width of 0 sets no minimum width, so only the height is constrained.
                MinimumSize = new Size(0, height);
            }
        }
    }

    /// <summary>
    /// A button painted entirely in OnPaint as a rounded rectangle. It stores the palette, so later
    /// repaints follow theme changes.
    /// </summary>
    private sealed class SettingsActionButton(DesktopPalette initialPalette, bool primary) : Button, ISettingsThemeControl
    {
        private readonly bool primary = primary;
        private DesktopPalette palette = initialPalette;
        /// <summary>
        /// Hover state is tracked by this class's own enter and leave overrides, and OnPaint reads
        /// it to choose the fill.
        /// </summary>
        private bool hovered;

        /// <summary>
        /// Updates the palette that OnPaint reads, along with the standard color properties, then
        /// invalidates the button so it repaints in the new colors.
        /// </summary>
        public void ApplyPalette(DesktopPalette value)
        {
            palette = value;
            BackColor = primary ? value.Accent : value.Surface;
            ForeColor = primary ? value.OnAccent : value.Text;
            FlatAppearance.BorderColor = primary ? value.Accent : value.Border;
            FlatAppearance.MouseOverBackColor = primary ? ControlPaint.Light(value.Accent, 0.1F) : value.Hover;
            FlatAppearance.MouseDownBackColor = primary ? ControlPaint.Light(value.Accent, 0.2F) : value.Selection;
            Invalidate();
        }

        /// <summary>
        /// The flag is set before Invalidate, so the queued repaint sees the new hover state.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
            hovered = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovered = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            // Clears to the parent's background so the corners outside the rounded shape blend
            // into the container. The surface color is used when the button has no parent.
            graphics.Clear(Parent?.BackColor ?? palette.Surface);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // A primary button always keeps the accent fill. A secondary button shows the hover
            // fill only while it is enabled and hovered.
            var fill = primary ? palette.Accent : Enabled && hovered ? palette.Hover : palette.Surface;
            // A disabled button uses the secondary color for its text, whether or not it is
            // primary.
            var foreground = !Enabled ? palette.Secondary : primary ? palette.OnAccent : palette.Text;
            // The shape is inset so its one-pixel outline fits inside the control. For example, a
            // 100x38 button gets a 97x35 shape starting at (1,1), with its right outline at x=98.
            var bounds = new Rectangle(1, 1, Width - 3, Height - 3);
            // A control this small paints only the cleared background.
            if (bounds.Width < 4 || bounds.Height < 4)
            {
                return;
            }

            using var background = new SolidBrush(fill);
            using var pen = new Pen(primary ? fill : palette.Border);
            // The radius is 6 px at 96 DPI, scaled by DPI (144 DPI gives 9). It is capped at half
            // the shorter side, so a shape 35 px tall allows at most 17.
            var radius = Math.Min((int)(6 * this.Dpi / 96F), Math.Min(bounds.Width, bounds.Height) / 2);
            GraphicsExtensions.FillRoundedRectangle(graphics, background, bounds, radius);
            GraphicsExtensions.DrawRoundedRectangle(graphics, pen, bounds, radius);
            TextRenderer.DrawText(
                graphics,
                Text,
                Font,
                bounds,
                foreground,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The focus rectangle is drawn 4 px inside the shape, and only while the button has
            // focus and keyboard cues are shown.
            if (Focused && ShowFocusCues)
            {
                bounds.Inflate(-4, -4);
                ControlPaint.DrawFocusRectangle(graphics, bounds, foreground, fill);
            }
        }
    }
}

/// <summary>
/// A tab control that owner-draws its tabs and repaints the margins around the page area in palette
/// colors after the native control has painted.
/// </summary>
internal sealed class SettingsTabs : TabControl, ISettingsThemeControl
{
    private const int WindowPaint = 0x000F;
    private const int Print = 0x0317;
    private const int PrintClient = 0x0318;

    private DesktopPalette palette;

    /// <summary>
    /// OwnerDrawFixed makes the control call OnDrawItem for each tab.
    /// </summary>
    internal SettingsTabs(DesktopPalette palette)
    {
        this.palette = palette;
        DrawMode = TabDrawMode.OwnerDrawFixed;
    }

    public void ApplyPalette(DesktopPalette value)
    {
        palette = value;
        BackColor = value.Canvas;
        ForeColor = value.Text;
        Invalidate();
    }

    /// <summary>
    /// Shares PaintTab with PaintHeader, so tabs drawn on request match the tabs redrawn after a
    /// full paint.
    /// </summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        PaintTab(e.Graphics, e.Index);
    }

    /// <summary>
    /// Default handling runs first and the theme drawing paints over its result. For print messages
    /// the target device context comes in WParam, and a zero handle is skipped.
    /// </summary>
    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        // Guards against messages that arrive before the constructor has stored the palette, and
        // against a control with no tabs.
        if (palette is null || TabCount == 0)
        {
            return;
        }

        if (message.Msg == WindowPaint)
        {
            using var graphics = Graphics.FromHwnd(Handle);
            PaintHeader(graphics);
        }
        else if ((message.Msg is Print or PrintClient) && message.WParam != IntPtr.Zero)
        {
            using var graphics = Graphics.FromHdc(message.WParam);
            PaintHeader(graphics);
        }
    }

    /// <summary>
    /// Fills four strips around DisplayRectangle (the top band holding the tab row, then left,
    /// right and bottom) with the canvas color. It then outlines the page area and redraws every
    /// tab last, so the fills never cover the tabs.
    /// </summary>
    private void PaintHeader(Graphics graphics)
    {
        using var background = new SolidBrush(palette.Canvas);
        var display = DisplayRectangle;
        graphics.FillRectangle(background, new Rectangle(0, 0, Width, display.Top));
        graphics.FillRectangle(background, new Rectangle(0, display.Top, display.Left, Height - display.Top));
        graphics.FillRectangle(background, new Rectangle(display.Right, display.Top, Width - display.Right, Height - display.Top));
        graphics.FillRectangle(background, new Rectangle(0, display.Bottom, Width, Height - display.Bottom));
        using var border = new Pen(palette.Border);
        // The rectangle starts one pixel left of and above the page area and is one pixel larger,
        // so the outline runs from display.Left-1 to display.Right, just outside the page.
        graphics.DrawRectangle(border, new Rectangle(display.Left - 1, display.Top - 1, display.Width + 1, display.Height + 1));
        for (var index = 0; index < TabCount; index++)
        {
            PaintTab(graphics, index);
        }
    }

    /// <summary>
    /// The selected tab gets the surface fill and main text color. Other tabs get the canvas fill
    /// and secondary text.
    /// </summary>
    private void PaintTab(Graphics graphics, int index)
    {
        var bounds = GetTabRect(index);
        var selected = index == SelectedIndex;
        using var fill = new SolidBrush(selected ? palette.Surface : palette.Canvas);
        graphics.FillRectangle(fill, bounds);
        TextRenderer.DrawText(
            graphics,
            TabPages[index].Text,
            Font,
            bounds,
            selected ? palette.Text : palette.Secondary,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        if (selected)
        {
            using var active = new Pen(palette.Accent, 3 * this.Dpi / 96F);
            // The accent underline is 3 px wide at 96 DPI, scaled by DPI. It sits 2 px above the
            // tab's bottom and is inset 10 px from each side.
            graphics.DrawLine(active, bounds.Left + 10, bounds.Bottom - 2, bounds.Right - 10, bounds.Bottom - 2);
            if (Focused && ShowFocusCues)
            {
                // The focus cue appears only on the selected tab, 5 px inside it.
                bounds.Inflate(-5, -5);
                ControlPaint.DrawFocusRectangle(graphics, bounds, palette.Text, palette.Surface);
            }
        }
    }
}

/// <summary>
/// Draws the custom accent-colored check mark used consistently across TeltaRia's settings surfaces.
/// </summary>
internal sealed class SettingsCheckBox : CheckBox, ISettingsThemeControl
{
    /// <summary>
    /// Starts with the light palette, so the control has colors to paint with before ApplyPalette
    /// is first called.
    /// </summary>
    private DesktopPalette palette = DesktopPalette.Light;

    /// <summary>
    /// Creates a checkbox with the settings layout's self-sizing and double-buffered painting.
    /// </summary>
    internal SettingsCheckBox()
    {
        AutoSize = true;
        DoubleBuffered = true;
    }

    /// <summary>
    /// Applies surface, text, border, and accent colors for the current Windows appearance.
    /// </summary>
    public void ApplyPalette(DesktopPalette value)
    {
        palette = value;
        BackColor = value.Surface;
        ForeColor = value.Text;
        Invalidate();
    }

    /// <summary>Paints the check box, its label, and keyboard focus feedback at the current DPI.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? palette.Surface);
        // The box is 14 px at 96 DPI, scaled by DPI and rounded, and never smaller than 12. At 72
        // DPI, 10.5 rounds to 10, so the floor of 12 applies.
        var glyph = Math.Max(12, (int)Math.Round(14 * this.Dpi / 96F));
        // The box starts at x=1 and is centered vertically in the control.
        var box = new Rectangle(1, (Height - glyph) / 2, glyph, glyph);
        using var border = new Pen(Enabled && Checked ? palette.Accent : palette.Secondary);
        e.Graphics.DrawRectangle(border, box);
        if (Checked)
        {
            // The pen scales with DPI but is never thinner than 1.5. The three points are
            // fractions of the box size, so the check mark keeps its shape at every scale.
            using var mark = new Pen(Enabled ? palette.Accent : palette.Secondary, Math.Max(1.5F, 2 * this.Dpi / 96F));
            e.Graphics.DrawLines(
                mark,
                [
                    new PointF(box.Left + glyph * 0.2F, box.Top + glyph * 0.5F),
                    new PointF(box.Left + glyph * 0.43F, box.Top + glyph * 0.73F),
                    new PointF(box.Left + glyph * 0.8F, box.Top + glyph * 0.25F)
                ]);
        }

        // The text area starts after the box plus a 6 px gap scaled by DPI; at 96 DPI that is
        // x=20. Its width is kept at 1 or more.
        var text = new Rectangle(glyph + (int)(6 * this.Dpi / 96F), 0, Math.Max(1, Width - glyph - (int)(6 * this.Dpi / 96F)), Height);
        var foreground = Enabled ? palette.Text : palette.Secondary;
        TextRenderer.DrawText(e.Graphics, Text, Font, text, foreground, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues)
        {
            // The focus rectangle surrounds the label area, not the box.
            ControlPaint.DrawFocusRectangle(e.Graphics, text, foreground, BackColor);
        }
    }
}

/// <summary>
/// Draws a theme-derived radio glyph because classic Windows common controls ignore TeltaRia's custom colors.
/// </summary>
internal sealed class SettingsRadioButton : RadioButton, ISettingsThemeControl
{
    /// <summary>
    /// Starts with the light palette, so painting works before the first ApplyPalette call.
    /// </summary>
    private DesktopPalette palette = DesktopPalette.Light;

    /// <summary>
    /// Creates a radio button with self-sizing and double-buffered painting.
    /// </summary>
    internal SettingsRadioButton()
    {
        AutoSize = true;
        DoubleBuffered = true;
    }

    /// <summary>
    /// Applies surface, text, border, and accent colors for the current Windows appearance.
    /// </summary>
    public void ApplyPalette(DesktopPalette value)
    {
        palette = value;
        BackColor = value.Surface;
        ForeColor = value.Text;
        Invalidate();
    }

    /// <summary>Paints an accent-ringed bullet, its label, and keyboard focus rectangle at the current DPI.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? palette.Surface);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The circle is 12 px at 96 DPI, scaled by DPI, with a minimum of 10.
        var glyph = Math.Max(10, (int)Math.Round(12 * this.Dpi / 96F));
        var circle = new Rectangle(1, (Height - glyph) / 2, glyph, glyph);
        var foreground = Enabled ? palette.Text : palette.Secondary;
        using var ring = new Pen(Enabled && Checked ? palette.Accent : palette.Secondary);
        e.Graphics.DrawEllipse(ring, circle);
        if (Checked)
        {
            // Integer division sets the inset. At 96 DPI it is 3 px per side, turning the 12 px
            // circle into a 6 px dot. At 144 DPI, -432/96 truncates to -4, so the 18 px circle
            // becomes a 10 px dot.
            circle.Inflate(-3 * this.Dpi / 96, -3 * this.Dpi / 96);
            using var dot = new SolidBrush(Enabled ? palette.Accent : palette.Secondary);
            e.Graphics.FillEllipse(dot, circle);
        }

        // The label starts after the circle plus a 6 px gap scaled by DPI.
        var text = new Rectangle(glyph + (int)(6 * this.Dpi / 96F), 0, Width - glyph - (int)(6 * this.Dpi / 96F), Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, text, foreground, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues)
        {
            ControlPaint.DrawFocusRectangle(e.Graphics, text, foreground, BackColor);
        }
    }
}

/// <summary>
/// Recursively remaps known control colors from one palette to the next.
/// </summary>
internal static class SettingsTheme
{
    /// <summary>
    /// Sets the control's own colors before recursing, so a child that falls back to
    /// Parent.BackColor picks up the already-updated parent color.
    /// ISettingsThemeControl.ApplyPalette runs after the generic remap, so a themed control's exact
    /// colors take precedence.
    /// </summary>
    internal static void Apply(Control control, DesktopPalette previous, DesktopPalette next)
    {
        control.BackColor = Background(control, previous, next);
        // The mapping is previous Error to next Error, previous Secondary to next Secondary, and
        // anything else to next Text. ToArgb compares only the color values, so named and unnamed
        // colors with the same value match.
        control.ForeColor = control.ForeColor.ToArgb() == previous.Error.ToArgb()
            ? next.Error
            : control.ForeColor.ToArgb() == previous.Secondary.ToArgb() ? next.Secondary : next.Text;
        foreach (Control child in control.Controls)
        {
            Apply(child, previous, next);
        }

        if (control is ISettingsThemeControl themed)
        {
            themed.ApplyPalette(next);
        }

        control.Invalidate();
    }

    /// <summary>
    /// Type-based cases come first: forms and tab controls get the canvas color, tab pages get the
    /// surface color, and text inputs and combo boxes get the input color. Otherwise the current
    /// background is matched against the previous palette's roles in the order Border, Input,
    /// Surface, Canvas. If two roles share a value, the earlier one in that order wins.
    /// </summary>
    private static Color Background(Control control, DesktopPalette previous, DesktopPalette next)
    {
        if (control is Form or TabControl)
        {
            return next.Canvas;
        }

        if (control is TabPage)
        {
            return next.Surface;
        }

        if (control is TextBoxBase or ComboBox)
        {
            return next.Input;
        }

        var background = control.BackColor.ToArgb();
        if (background == previous.Border.ToArgb())
        {
            return next.Border;
        }

        if (background == previous.Input.ToArgb())
        {
            return next.Input;
        }

        if (background == previous.Surface.ToArgb())
        {
            return next.Surface;
        }

        if (background == previous.Canvas.ToArgb())
        {
            return next.Canvas;
        }

        // Unmatched colors take the parent's background, which is already remapped, or the next
        // surface color when there is no parent.
        return control.Parent?.BackColor ?? next.Surface;
    }
}

/// <summary>
/// Applies a custom theme to its dropped-list background and lets Windows supply popup behavior and animation.
/// </summary>
internal sealed class SettingsComboBox : ComboBox, ISettingsThemeControl
{
    private const int WindowPaint = 0x000F;
    private const int Print = 0x0317;
    private const int PrintClient = 0x0318;

    /// <summary>
    /// Starts with the light palette until ApplyPalette is called.
    /// </summary>
    private DesktopPalette palette = DesktopPalette.Light;

    /// <summary>Creates a flat drop-down list whose selected-row and field colors TeltaRia can repaint.</summary>
    internal SettingsComboBox()
    {
        DrawMode = DrawMode.OwnerDrawFixed;
        FlatStyle = FlatStyle.Flat;
        DropDownStyle = ComboBoxStyle.DropDownList;
    }

    /// <summary>Applies the selected field and text colors for the current Windows appearance.</summary>
    public void ApplyPalette(DesktopPalette value)
    {
        palette = value;
        BackColor = value.Input;
        ForeColor = value.Text;
        Invalidate();
    }

    /// <summary>Covers Windows' plain edit border and draws a matching chevron inside the drop-down button.</summary>
    protected override void WndProc(ref Message message)
    {
        // The default paint runs first, then the border and drop-down arrow are painted over it.
        base.WndProc(ref message);
        if (message.Msg == WindowPaint)
        {
            using var graphics = Graphics.FromHwnd(Handle);
            PaintBorderAndArrow(graphics);
        }
        else if ((message.Msg is Print or PrintClient) && message.WParam != IntPtr.Zero)
        {
            using var graphics = Graphics.FromHdc(message.WParam);
            PaintBorderAndArrow(graphics);
        }
    }

    /// <summary>
    /// Fills a strip along each edge (3 px scaled by DPI, minimum 2) and the button area with the
    /// input color. This covers the native edges and arrow before the one-pixel border,
    /// accent-colored while focused, and a centered triangle are drawn.
    /// </summary>
    private void PaintBorderAndArrow(Graphics graphics)
    {
        if (Width < 4 || Height < 4)
        {
            return;
        }

        // For example, at 96 DPI on a 200x30 control the button is 21 px wide and occupies x=178,
        // y=1, 21x28. Its width is capped at Width-2.
        var buttonWidth = Math.Min(Width - 2, (int)Math.Round(21 * this.Dpi / 96F));
        var button = new Rectangle(Width - buttonWidth - 1, 1, buttonWidth, Height - 2);
        using var background = new SolidBrush(palette.Input);
        var clearance = Math.Max(2, (int)Math.Round(3 * this.Dpi / 96F));
        graphics.FillRectangle(background, 0, 0, Width, clearance);
        graphics.FillRectangle(background, 0, Height - clearance, Width, clearance);
        graphics.FillRectangle(background, 0, 0, clearance, Height);
        graphics.FillRectangle(background, Width - clearance, 0, clearance, Height);
        graphics.FillRectangle(background, button);
        using var border = new Pen(Focused ? palette.Accent : palette.Border);
        graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        // With that button the center is (188,15). A size of 3 gives the triangle points (185,14),
        // (191,14) and (188,17).
        var center = new Point(button.Left + button.Width / 2, button.Top + button.Height / 2);
        var size = Math.Max(3, (int)Math.Round(3 * this.Dpi / 96F));
        using var arrow = new SolidBrush(Enabled ? palette.Text : palette.Secondary);
        graphics.FillPolygon(arrow,
        [
            new Point(center.X - size, center.Y - 1),
            new Point(center.X + size, center.Y - 1),
            new Point(center.X, center.Y + size - 1)
        ]);
    }

    /// <summary>Paints either a standard row or the combination's visible selected value.</summary>
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // A selected row gets the selection background and OnSelection text. A disabled control
        // uses the secondary text color in every row.
        var selected = (e.State & DrawItemState.Selected) != 0;
        var background = selected ? palette.Selection : palette.Input;
        var foreground = Enabled
            ? selected ? palette.OnSelection : palette.Text
            : palette.Secondary;
        using var brush = new SolidBrush(background);
        e.Graphics.FillRectangle(brush, e.Bounds);
        var bounds = e.Bounds;
        // Leaves 5 px of padding on each side. EndEllipsis truncates text that does not fit.
        bounds.Inflate(-5, 0);
        TextRenderer.DrawText(
            e.Graphics,
            e.Index >= 0 ? GetItemText(Items[e.Index]) : Text,
            Font,
            bounds,
            foreground,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        // The focus rectangle covers the whole row bounds, drawn in the row's own foreground and
        // background colors.
        if ((e.State & DrawItemState.Focus) != 0)
        {
            ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, foreground, background);
        }
    }
}
