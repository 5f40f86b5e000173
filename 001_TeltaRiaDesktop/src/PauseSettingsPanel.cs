/*
 * Builds the settings panel that picks what people see while the camera is paused, plus an
 * optional global pause shortcut. The constructor lays out the controls, restores them from the
 * initial FreezeSettings and wires their events. Content choices feed UpdateContent, and the
 * enable box, modifier boxes and key field feed UpdateShortcut. Selection rebuilds a
 * FreezeSettings from the live control state on every read. A per-content path map lets the image
 * and video choices each keep their own file. All messages share one error label, which most edits
 * clear and validation sets again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using SystemEnum = System.Enum;

namespace TeltaRia.Desktop;

sealed class PauseSettingsPanel : UserControl, ISettingsThemeControl
{
    /// <summary>
    /// Bit flags OR-ed together into HotkeyModifiers by Selection, and tested with AND when the
    /// constructor restores the check boxes.
    /// </summary>
    const int ModAlt = 1;
    const int ModControl = 2;
    const int ModShift = 4;
    const int ModWin = 8;

    readonly CheckBox enabled = new() { Text = "Enable a global shortcut", Name = "EnablePauseShortcut", AutoSize = true };
    readonly CheckBox control = new() { Text = "Ctrl", AutoSize = true };
    readonly CheckBox alt = new() { Text = "Alt", AutoSize = true };
    readonly CheckBox shift = new() { Text = "Shift", AutoSize = true };
    readonly CheckBox windows = new() { Text = "Win", AutoSize = true };
    readonly ShortcutKeyInput key = new() { Name = "PauseShortcutKey", AccessibleName = "Shortcut key" };
    /// <summary>
    /// Holds one media path per content kind, so switching from Image to Video and back keeps the
    /// image path. Live is never stored here, because both the constructor and SelectMediaFile skip
    /// it.
    /// </summary>
    readonly Dictionary<FreezeContent, string> files = [];
    readonly TextBox filename = new()
    {
        Name = "PauseMediaName",
        ReadOnly = true,
        BorderStyle = BorderStyle.None,
        Dock = DockStyle.Fill,
        AccessibleName = "Selected pause file",
    };
    readonly Label fileDetail;
    readonly Label behavior;
    readonly Label shortcutHint;
    readonly Label error;
    readonly TableLayoutPanel file;
    readonly TableLayoutPanel shortcut;
    readonly ToolTip tooltip = new();
    readonly Button browse;
    DesktopPalette palette;
    FreezeContent selectedContent;

    /// <summary>
    /// Set only by SelectMediaFile and never reset, so it stays true once any file has been picked
    /// in this panel.
    /// </summary>
    internal bool MediaWasSelected { get; private set; }
    /// <summary>
    /// A new value is built on each access, so it always reflects the current controls. Live, or a
    /// kind with no stored path, yields an empty path. For example, checking Ctrl and Shift gives 2
    /// | 4 = 6 as the modifiers.
    /// </summary>
    internal FreezeSettings Selection =>
        new(
            selectedContent,
            selectedContent == FreezeContent.Live ? "" : files.GetValueOrDefault(selectedContent, ""),
            enabled.Checked, (control.Checked ? ModControl : 0) | (alt.Checked ? ModAlt : 0) | (shift.Checked ? ModShift : 0) | (windows.Checked ? ModWin : 0),
            (int)key.Key
        );

    internal PauseSettingsPanel(FreezeSettings initial, DesktopPalette palette,
        Action<bool>? captureShortcut = null)
    {
        this.palette = palette;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoScaleMode = AutoScaleMode.Inherit;
        TabStop = false;
        BackColor = palette.Surface;
        ForeColor = palette.Text;
        // A stored content value outside the enum falls back to Live instead of indexing the title
        // arrays out of range.
        selectedContent = SystemEnum.IsDefined(initial.Content)
            ? initial.Content
            : FreezeContent.Live;
        if (selectedContent != FreezeContent.Live) files[selectedContent] = initial.MediaPath;
        var root = SettingsLayout.Grid();
        Controls.Add(root);
        SettingsLayout.Add(root, SettingsLayout.Heading("When paused", palette), 0, 0);
        SettingsLayout.Add(root, SettingsLayout.Copy("Choose what people see until you resume your camera.", palette), 6, 0);
        var choices = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3,
            RowCount = 1, Margin = Padding.Empty,
        };
        string[] titles = ["Last frame", "Still image", "Looping video"];
        string[] descriptions = ["Hold the current frame", "Show your own image", "Repeat a muted video"];
        // Each value is cast to int to index the three-element title and description arrays and to
        // pick its table column. Every FreezeContent value must therefore be 0, 1 or 2.
        foreach (var value in SystemEnum.GetValues<FreezeContent>())
        {
            choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 3f));
            var option = new ContentChoice(palette, descriptions[(int)value])
            {
                Name = $"PauseContent{value}", Text = titles[(int)value], Tag = value,
                Checked = value == selectedContent, Height = 72, Dock = DockStyle.Fill,
                Margin = new Padding(value == 0 ? 0 : 4, 0, value == FreezeContent.Video ? 0 : 4, 0),
                AccessibleName = titles[(int)value], AccessibleDescription = descriptions[(int)value],
                AccessibleRole = AccessibleRole.RadioButton, TabIndex = (int)value
            };
            // CheckedChanged also fires on the card being unchecked, so only the newly checked
            // card updates the selection. The radio buttons share the choices container, which
            // keeps them mutually exclusive.
            option.CheckedChanged += (_, _) =>
            {
                if (!option.Checked) return;
                selectedContent = value; ClearError(); UpdateContent();
            };
            choices.Controls.Add(option, (int)value, 0);
        }
        SettingsLayout.Add(root, choices, 14, 0);
        behavior = SettingsLayout.Copy("", palette);
        SettingsLayout.Add(root, behavior, 10, 0);
        file = SettingsLayout.Grid();
        file.Name = "PauseMediaSelection";
        var chooser = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1, BackColor = palette.Input,
            Padding = new Padding(12)
        };
        chooser.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        chooser.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        filename.BackColor = palette.Input; filename.ForeColor = palette.Text;
        filename.Margin = new Padding(0, 9, 12, 0);
        browse = SettingsLayout.Button("Choose image…", palette, false);
        browse.Name = "ChoosePauseFile";
        browse.Margin = Padding.Empty;
        chooser.Controls.Add(filename, 0, 0);
        chooser.Controls.Add(browse, 1, 0);
        SettingsLayout.Add(file, chooser, 6, 0);
        fileDetail = SettingsLayout.Copy("", palette);
        fileDetail.AutoEllipsis = true;
        fileDetail.AutoSize = false;
        fileDetail.Height = 36;
        SettingsLayout.Add(file, fileDetail, 6, 0);
        SettingsLayout.Add(root, file, 14, 0);
        SettingsLayout.Add(root, SettingsLayout.Divider(palette), 16, 16);
        SettingsLayout.Add(root, SettingsLayout.Heading("Global shortcut", palette), 0, 0);
        // These values are set before the CheckedChanged handlers are attached below, so restoring
        // them triggers no ClearError or UpdateShortcut. The explicit calls at the end of the
        // constructor do that once.
        enabled.Checked = initial.HotkeyEnabled;
        SettingsLayout.Add(root, enabled, 10, 0);
        shortcut = SettingsLayout.Grid();
        shortcut.Name = "PauseShortcutEditor";
        SettingsLayout.Add(shortcut, SettingsLayout.Copy("Choose modifiers, then click the key field and press your key.", palette), 0, 0);
        var modifiers = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Margin = Padding.Empty
        };
        // The four modifier boxes share margins and get accessible names built from their
        // captions, such as "Include Ctrl in shortcut".
        foreach (var checkBox in (CheckBox[])[control, alt, shift, windows])
        {
            checkBox.Margin = new Padding(0, 8, 16, 0);
            checkBox.AccessibleName = "Include " + checkBox.Text + " in shortcut";
            modifiers.Controls.Add(checkBox);
        }
        modifiers.Controls.Add(new Label
        {
            Text = "Key", AutoSize = true, Margin = new Padding(0, 9, 8, 0),
            ForeColor = palette.Secondary
        });
        modifiers.Controls.Add(key);
        SettingsLayout.Add(shortcut, modifiers, 6, 0);
        SettingsLayout.Add(root, shortcut, 10, 0);
        control.Checked = (initial.HotkeyModifiers & ModControl) != 0;
        alt.Checked = (initial.HotkeyModifiers & ModAlt) != 0;
        shift.Checked = (initial.HotkeyModifiers & ModShift) != 0;
        windows.Checked = (initial.HotkeyModifiers & ModWin) != 0;
        key.ApplyPalette(palette);
        // A stored key that ShortcutKeys does not support is replaced with F, so the key field
        // never starts on an unusable key.
        key.Key = ShortcutKeys.IsSupported(initial.Key) ? initial.Key : Keys.F;
        shortcutHint = SettingsLayout.Copy("", palette);
        SettingsLayout.Add(root, shortcutHint, 8, 0);
        SettingsLayout.Add(root, SettingsLayout.Copy("Microphone and speaker controls stay independent.", palette), 8, 0);
        error = SettingsLayout.Copy("", palette);
        error.Name = "PauseSettingsError";
        error.ForeColor = palette.Error;
        error.AccessibleRole = AccessibleRole.Alert;
        error.Visible = false;
        SettingsLayout.Add(root, error, 10, 0);
        enabled.CheckedChanged += (_, _) => { ClearError(); UpdateShortcut(); };
        foreach (var checkBox in (CheckBox[])[control, alt, shift, windows])
            checkBox.CheckedChanged += (_, _) => { ClearError(); UpdateShortcut(); };
        key.KeyChanged += () => { ClearError(); UpdateShortcut(); };
        // The capture state is handed to the optional callback and the hint is refreshed. This
        // lets UpdateShortcut show the "Listening for a key" text while capture is active.
        key.CaptureChanged += listening => { captureShortcut?.Invoke(listening); UpdateShortcut(); };
        // A null message means the key field is valid again. Any other message is shown in the
        // shared error label and announced.
        key.ValidationChanged += message =>
        {
            if (message == null) ClearError();
            else { error.Text = message; error.Visible = true; SettingsLayout.Announce(error); }
        };
        browse.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog();
            dialog.Title = selectedContent == FreezeContent.Video
                ? "Choose a pause video" : "Choose a pause image";
            dialog.CheckFileExists = true;
            // The dialog opens on the file already chosen for the current content kind, or on none
            // when the path is empty.
            dialog.FileName = Selection.MediaPath;
            dialog.Filter = selectedContent == FreezeContent.Video
                ? "Video files|*.mp4;*.mov;*.m4v;*.wmv;*.avi|All files|*.*"
                : "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*";
            // Only a confirmed choice is applied. Cancelling leaves the stored path and any error
            // as they were.
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK) SelectMediaFile(dialog.FileName);
        };
        // The box shows only the file name, so on focus the full path is shown below it for 8
        // seconds.
        filename.Enter += (_, _) =>
        {
            if (Selection.MediaPath.Length > 0)
                tooltip.Show(Selection.MediaPath, filename, 0, filename.Height + 4, 8_000);
        };
        filename.Leave += (_, _) => tooltip.Hide(filename);
        UpdateContent();
        UpdateShortcut();
    }

    /// <summary>
    /// Refreshes every media-related text, color and tooltip from selectedContent and its stored
    /// path. It runs after a content change, a file pick or a palette change.
    /// </summary>
    void UpdateContent()
    {
        file.Visible = selectedContent != FreezeContent.Live;
        behavior.Text = selectedContent switch
        {
            FreezeContent.Image => "Your selected image replaces the live camera.",
            FreezeContent.Video => "Your selected video repeats continuously, without sound.",
            _ => "The latest camera frame stays on screen until you resume."
        };
        var path = Selection.MediaPath;
        filename.Text = path.Length > 0 ? Path.GetFileName(path) : "No file selected";
        filename.ForeColor = path.Length == 0 ? palette.Secondary : palette.Text;
        filename.AccessibleDescription = path.Length == 0
            ? "Choose an image or video on your computer." : path;
        tooltip.SetToolTip(filename, path);
        browse.Text = path.Length > 0 ? "Change file…"
            : selectedContent == FreezeContent.Video ? "Choose video…" : "Choose image…";
        fileDetail.Text = "Up to 100 MB. Loaded ahead of time for a fast switch.";
        // The detail height scales from a 96-DPI base. At 144 DPI with a file chosen it is 40 ×
        // 1.5 = 60 pixels.
        fileDetail.Height = (int)((path.Length == 0 ? 20 : 40) * this.Dpi / 96f);
        // With a path present, the generic size note is replaced by the real size and folder. A
        // missing or unreadable file throws here and shows the unavailable message instead. For
        // example, 5,242,880 bytes shows as "5.0 MB".
        if (path.Length > 0)
            try
            {
                var info = new FileInfo(path);
                fileDetail.Text = $"{info.Length / 1_048_576.0:0.0} MB · 100 MB maximum\n{Path.GetDirectoryName(path)}";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                fileDetail.Text = "File unavailable. Choose an existing file of 100 MB or smaller.";
            }
        fileDetail.AccessibleDescription = path;
        tooltip.SetToolTip(fileDetail, path);
    }

    /// <summary>
    /// UpdateContent is rerun because the file name color depends on the palette and whether a path
    /// is set.
    /// </summary>
    public void ApplyPalette(DesktopPalette value)
    {
        palette = value;
        BackColor = value.Surface;
        ForeColor = value.Text;
        UpdateContent();
        Invalidate();
    }

    /// <summary>
    /// Hides and disables the shortcut editor when the shortcut is off, and ends any key capture so
    /// listening cannot outlast the editor. The hint covers three states: capturing, enabled, and
    /// disabled.
    /// </summary>
    void UpdateShortcut()
    {
        shortcut.Visible = shortcut.Enabled = enabled.Checked;
        if (!enabled.Checked) key.EndCapture();
        shortcutHint.Text = key.Listening
            ? "Listening for a key · " + Selection.ShortcutLabel.Replace("+", " + ") +
              "\nTab to finish · Esc to cancel this key change."
            : enabled.Checked
                ? Selection.ShortcutLabel.Replace("+", " + ") + " · Pause / resume from any app or the tray."
                : "You can still use Freeze video in TeltaRia or its tray menu.";
        // Validation only sets the error and never clears it. Each caller clears the error first,
        // so a stale message disappears once the shortcut becomes valid.
        if (!enabled.Checked) return;
        var validation = ShortcutKeys.Validate(Selection.HotkeyModifiers, key.Key);
        if (validation is not null) { error.Text = validation; error.Visible = true; }
    }

    /// <summary>
    /// Ignored while Live is selected, since Live has no file. Otherwise the path is stored under
    /// the current kind and the whole selection is validated so a bad file is reported at once.
    /// </summary>
    internal void SelectMediaFile(string path)
    {
        if (selectedContent == FreezeContent.Live) return;
        MediaWasSelected = true;
        files[selectedContent] = path;
        ClearError();
        UpdateContent();
        if (Selection.Validate() is { } message) ShowError(message);
    }

    void ClearError() { error.Text = ""; error.Visible = false; }

    /// <summary>
    /// Shows the message, announces it and moves focus to the control most likely at fault.
    /// </summary>
    internal void ShowError(string message)
    {
        error.Text = message;
        error.Visible = true;
        SettingsLayout.Announce(error);
        // An enabled shortcut with no Ctrl, Alt or Win (for example Shift+F alone) focuses the
        // Ctrl box. A shortcut-related message or an invalid hotkey focuses the key field, and
        // anything else focuses the browse button.
        if (Selection.HotkeyEnabled && (Selection.HotkeyModifiers & (ModControl | ModAlt | ModWin)) == 0)
            control.Focus();
        else if (message.Contains("shortcut", StringComparison.OrdinalIgnoreCase) ||
            (Selection.HotkeyEnabled && !Selection.HasValidHotkey)) key.Focus();
        else browse.Focus();
        // Walks up to the nearest TabPage ancestor and scrolls the error label into view there.
        for (var parent = Parent; parent is not null; parent = parent.Parent)
            if (parent is TabPage page) { page.ScrollControlIntoView(error); break; }
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is not in the Controls collection, so the base class does not dispose it.
        if (disposing) tooltip.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// A radio button shown as a card whose border, title, indicator and description are all drawn
    /// in OnPaint.
    /// </summary>
    sealed class ContentChoice : RadioButton, ISettingsThemeControl
    {
        DesktopPalette palette;
        readonly string description;
        public void ApplyPalette(DesktopPalette value)
        {
            this.palette = value; BackColor = value.Surface; ForeColor = value.Text; Invalidate();
        }
        internal ContentChoice(DesktopPalette palette, string description)
        {
            this.palette = palette;
            this.description = description;
            Appearance = Appearance.Button;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
        }
        bool hovered;
        /// <summary>
        /// Checked, hover and focus all change the drawing, so each of these events forces a
        /// repaint.
        /// </summary>
        protected override void OnCheckedChanged(EventArgs e) { base.OnCheckedChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Sizes are given at 96 DPI and scaled. At 120 DPI the scale is 1.25, so the corner
            // radius becomes (int)8.75 = 8.
            var scale = this.Dpi / 96f;
            e.Graphics.Clear(Parent?.BackColor ?? palette.Surface);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Inset by one pixel on the top and left and two on the bottom and right, so the
            // 2-pixel checked border is not clipped.
            var bounds = new Rectangle(1, 1, Width - 3, Height - 3);
            var radius = (int)(7 * scale);
            // If the card is smaller than two radii in either direction, no rounded shape fits and
            // nothing more is drawn.
            if (bounds.Width < radius * 2 || bounds.Height < radius * 2) return;
            // Checked takes precedence over hover, and hover over the plain surface color.
            var fill = Checked ? palette.Selection : hovered ? palette.Hover : palette.Surface;
            using var background = new SolidBrush(fill);
            using var stroke = new Pen(Checked || Focused ? palette.Accent : palette.Border, Checked || Focused ? 2 : 1);
            GraphicsExtensions.FillRoundedRectangle(e.Graphics, background, bounds, radius);
            GraphicsExtensions.DrawRoundedRectangle(e.Graphics, stroke, bounds, radius);
            using var titleFont = new Font(Font.FontFamily, 10, FontStyle.Bold);
            using var detailFont = new Font(Font.FontFamily, 9);
            TextRenderer.DrawText(e.Graphics, Text, titleFont,
                new Rectangle((int)(12 * scale), (int)(10 * scale), Width - (int)(40 * scale), (int)(24 * scale)),
                palette.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            // An 11-pixel ring near the right edge serves as the radio indicator.
            var indicator = new Rectangle(Width - (int)(24 * scale), (int)(16 * scale), (int)(11 * scale), (int)(11 * scale));
            using var ring = new Pen(Checked ? palette.Accent : palette.Secondary);
            e.Graphics.DrawEllipse(ring, indicator);
            if (Checked)
            {
                // Shrinking the ring by 3 pixels per side leaves a 5-pixel dot at 96 DPI.
                indicator.Inflate(-(int)(3 * scale), -(int)(3 * scale));
                using var dot = new SolidBrush(palette.Accent);
                e.Graphics.FillEllipse(dot, indicator);
            }
            TextRenderer.DrawText(e.Graphics, description, detailFont,
                new Rectangle((int)(12 * scale), (int)(36 * scale), Width - (int)(24 * scale), Height - (int)(40 * scale)),
                palette.Secondary, TextFormatFlags.WordBreak);
            if (Focused && ShowFocusCues)
            {
                // The focus rectangle sits 5 pixels inside the card border, drawn over the fill
                // color.
                bounds.Inflate(-5, -5);
                ControlPaint.DrawFocusRectangle(e.Graphics, bounds, palette.Text, fill);
            }
        }
    }
}
