// Stand-in for user32's SendMessage, window menu and hotkeys off Windows: a message goes to the form's WndProc, then DefWindowProc's part happens here; the menu is a popup; a registered shortcut pressed in this program comes as WM_HOTKEY.
using System.Threading;

namespace TeltaRia.Desktop;

static partial class WindowChrome
{
    static readonly Dictionary<uint, uint> menuItemFlags = [];
    static bool moving;

    /// <summary>
    /// Delivers the message to the form's WndProc, then does what DefWindowProc does with what this
    /// program leaves to it: the window commands, a drag and a double-click on the caption.
    /// </summary>
    internal static nint SendMessage(IntPtr window, int message, nint wParam, nint lParam)
    {
        if (Control.FromHandle(window) is not Form form) return 0;
        var sent = Message.Create(window, message, wParam, lParam);
        form.WindowTarget.OnMessage(ref sent);
        bool maximized = form.WindowState == FormWindowState.Maximized;
        int command = message == WmSysCommand ? (int)wParam & 0xFFF0 : wParam != HtCaption ? 0 : message == 0x00A1 ? ScMove : message == 0x00A3 ? maximized ? ScRestore : ScMaximize : 0;
        if (command == ScMinimize) form.WindowState = FormWindowState.Minimized;
        else if (command == ScMaximize) form.WindowState = FormWindowState.Maximized;
        else if (command == ScRestore) form.WindowState = FormWindowState.Normal;
        else if (command == ScClose) form.Close();
        else if (command == ScMove && !maximized)
        {
            // A press on the caption moves the form while the button is held. The menu's Move puts the
            // pointer on the caption and moves the form until the next press there.
            if (moving) { moving = false; return sent.Result; }
            moving = true;
            bool held = message != WmSysCommand;
            if (!held) Cursor.Position = form.PointToScreen(new Point(form.Width / 2, 16));
            var grip = new Size(Cursor.Position - (Size)form.Location);
            while (moving && !form.IsDisposed && (Control.MouseButtons != MouseButtons.None) == held) { Application.DoEvents(); Thread.Sleep(10); form.Location = Cursor.Position - grip; }
            moving = false;
        }
        return sent.Result;
    }

    internal static IntPtr GetSystemMenu(IntPtr window, bool revert) => window;

    internal static int EnableMenuItem(IntPtr menu, uint item, uint flags) { menuItemFlags[item] = flags; return 0; }

    /// <summary>
    /// The window menu at the point; returns the command chosen, 0 when dismissed (TPM_RETURNCMD). A hidden
    /// dialog waits for it, as WinForms' own modal loop is what lets keys and a click elsewhere reach a menu;
    /// the form that the dialog disables stays enabled, as under Windows' menu.
    /// </summary>
    internal static int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr window, nint parameters)
    {
        int chosen = 0;
        using var popup = new ContextMenuStrip();
        foreach (var (text, command) in new[] { ("Restore", ScRestore), ("Move", ScMove), ("Size", ScSize), ("Minimize", ScMinimize), ("Maximize", ScMaximize), ("-", 0), ("Close", ScClose) })
        {
            var item = popup.Items.Add(text);
            // EnableMenuItem's 1 greys an item, 2 disables it.
            item.Enabled = !menuItemFlags.TryGetValue((uint)command, out uint itemFlags) || (itemFlags & 3) == 0;
            item.Click += (_, _) => chosen = command;
        }
        var form = (Form)Control.FromHandle(window);
        using var wait = new Form { FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(-100, -100, 1, 1) };
        wait.Shown += (_, _) => { form.Enabled = true; popup.Show(x, y); };
        popup.Closed += (_, _) => wait.Close();
        wait.ShowDialog(form);
        // The keyboard goes back to where it was.
        (form.ActiveControl ?? form).Focus();
        return chosen;
    }

    static readonly List<(IntPtr Window, int Id, uint Modifiers, Keys Keys)> hotkeys = [];
    static HotkeyFilter? hotkeyFilter;

    /// <summary>
    /// Nothing else holds a shortcut, so a combination is refused only while this program holds it.
    /// The X server keeps its keyboard, so the shortcut is seen while a window of this program has
    /// the focus. Win (8) is no WinForms modifier, so a combination with it is held but never comes.
    /// </summary>
    internal static bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key)
    {
        modifiers &= 0xF;
        var keys = (Keys)key | ((modifiers & 1) != 0 ? Keys.Alt : 0) | ((modifiers & 2) != 0 ? Keys.Control : 0) | ((modifiers & 4) != 0 ? Keys.Shift : 0);
        if (hotkeys.Any(hotkey => hotkey.Modifiers == modifiers && hotkey.Keys == keys)) return false;
        hotkeys.Add((window, id, modifiers, keys));
        if (hotkeyFilter is null) Application.AddMessageFilter(hotkeyFilter = new());
        return true;
    }

    internal static bool UnregisterHotKey(IntPtr window, int id) => hotkeys.RemoveAll(hotkey => hotkey.Window == window && hotkey.Id == id) > 0;

    sealed class HotkeyFilter : IMessageFilter
    {
        public bool PreFilterMessage(ref Message message)
        {
            if (message.Msg is not (0x0100 or 0x0104)) return false; // WM_KEYDOWN, WM_SYSKEYDOWN
            var keys = (Keys)(int)message.WParam | Control.ModifierKeys;
            foreach (var (window, id, modifiers, combination) in hotkeys.ToArray())
                if ((modifiers & 8) == 0 && combination == keys) { SendMessage(window, WmHotKey, id, 0); return true; }
            return false;
        }
    }
}
