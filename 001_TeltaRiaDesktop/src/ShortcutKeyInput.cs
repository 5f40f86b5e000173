/*
 * An owner-drawn, focusable field for picking one key. Gaining focus, or a click while focused,
 * starts listening and saves the current key for Esc, and losing focus stops listening. While
 * listening, OnKeyDown ignores Tab and modifier keys, reports an unsupported key through
 * ValidationChanged without changing the key, and otherwise stores the key and raises KeyChanged.
 * Listening continues after a key is accepted, so later presses replace it, and OnPaint draws a
 * thicker accent border while listening.
 */
using System.Drawing.Drawing2D;

namespace TeltaRia.Desktop;

/// <summary>
/// The key field of the freeze shortcut: focusing it listens for a key, each supported key press
/// replaces the key, Tab finishes and Esc restores the key it had when listening began.
/// </summary>
internal sealed class ShortcutKeyInput : Control, ISettingsThemeControl
{
    private DesktopPalette palette = DesktopPalette.Light;
    /// <summary>
    /// F is the key shown until the owner assigns Key.
    /// </summary>
    private Keys key = Keys.F;
    private Keys keyBeforeCapture;

    internal event Action? KeyChanged;
    internal event Action<bool>? CaptureChanged;
    /// <summary>Carries the message for a refused key, and null once a key is accepted.</summary>
    internal event Action<string?>? ValidationChanged;

    internal ShortcutKeyInput()
    {
        SetStyle(ControlStyles.Selectable | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        TabStop = true;
        Size = new Size(112, 32);
        Margin = new Padding(0, 2, 0, 0);
        Cursor = Cursors.Hand;
    }

    internal bool Listening { get; private set; }

    internal Keys Key
    {
        get => key;
        // Setting Key repaints the field but raises no event; only key presses raise KeyChanged.
        set { key = value; Invalidate(); }
    }

    public void ApplyPalette(DesktopPalette value)
    {
        palette = value;
        BackColor = value.Input;
        ForeColor = value.Text;
        Invalidate();
    }

    internal void EndCapture()
    {
        // The early return means Esc followed by the loss of focus raises CaptureChanged(false)
        // only once.
        if (!Listening) return;
        Listening = false;
        Invalidate();
        CaptureChanged?.Invoke(false);
    }

    private void BeginCapture()
    {
        if (Listening) return;
        // The saved key is overwritten only when listening actually starts, so Esc restores the
        // key from the start of this listening session.
        keyBeforeCapture = key;
        Listening = true;
        Invalidate();
        CaptureChanged?.Invoke(true);
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); BeginCapture(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); EndCapture(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A click while already focused restarts listening after Esc ended it; otherwise Focus
        // leads to OnGotFocus, which starts listening.
        if (Focused) BeginCapture(); else Focus();
    }

    // While listening every key but Tab reaches OnKeyDown, so Esc and Enter do not close the dialog.
    protected override bool IsInputKey(Keys keyData) => Listening ? (keyData & Keys.KeyCode) != Keys.Tab : base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Ignoring a bare Ctrl, Shift, Alt or Windows key means holding a modifier does not count
        // as the chosen key.
        if (!Listening || e.KeyCode is Keys.Tab or Keys.ControlKey or Keys.ShiftKey or Keys.Menu or Keys.LWin or Keys.RWin) return;
        e.Handled = e.SuppressKeyPress = true;
        // Esc restores the saved key and stops listening but keeps focus, and it raises KeyChanged
        // even when the key did not change.
        if (e.KeyCode == Keys.Escape) { Key = keyBeforeCapture; EndCapture(); KeyChanged?.Invoke(); }
        else if (!ShortcutKeys.IsSupported(e.KeyCode)) ValidationChanged?.Invoke(ShortcutKeys.UnsupportedKey);
        else { Key = e.KeyCode; ValidationChanged?.Invoke(null); KeyChanged?.Invoke(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var scale = this.Dpi / 96F;
        e.Graphics.Clear(Parent?.BackColor ?? palette.Surface);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The bounds are inset by one pixel on each side, leaving room for the two-pixel pen used
        // while listening.
        var bounds = new Rectangle(1, 1, Width - 3, Height - 3);
        using var fill = new SolidBrush(palette.Input);
        using var border = new Pen(Listening || Focused ? palette.Accent : palette.Border, Listening ? 2 : 1);
        GraphicsExtensions.FillRoundedRectangle(e.Graphics, fill, bounds, (int)(6 * scale));
        GraphicsExtensions.DrawRoundedRectangle(e.Graphics, border, bounds, (int)(6 * scale));
        TextRenderer.DrawText(e.Graphics, ShortcutKeys.Label(key), Font, bounds,
            Enabled ? palette.Text : palette.Secondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
