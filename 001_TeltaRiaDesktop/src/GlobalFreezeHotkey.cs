namespace TeltaRia.Desktop;

/// <summary>
/// The freeze shortcut registered with the system for one window, which then receives WM_HOTKEY
/// with this id. Suspending releases the combination while the key field listens for a new one.
/// </summary>
internal sealed class GlobalFreezeHotkey(IntPtr windowHandle) : IDisposable
{
    private const int Id = 0x7E11;
    private const uint NoRepeat = 0x4000;
    private FreezeSettings? current;
    private bool registered;
    private bool suspended;

    /// <summary>
    /// Registers the settings' shortcut in place of the current one. A refused combination leaves
    /// the current one registered and returns false.
    /// </summary>
    internal bool TrySet(FreezeSettings settings)
    {
        if (Apply(settings)) { current = settings; return true; }
        Apply(current);
        return false;
    }

    /// <summary>False only when resuming cannot register the shortcut again.</summary>
    internal bool SetSuspended(bool value)
    {
        suspended = value;
        return Apply(current);
    }

    internal bool IsMessage(IntPtr wParam) => registered && wParam == (IntPtr)Id;

    // Modifier bits of the settings are those of RegisterHotKey: Alt 1, Ctrl 2, Shift 4, Win 8.
    private bool Apply(FreezeSettings? settings)
    {
        if (registered) { WindowChrome.UnregisterHotKey(windowHandle, Id); registered = false; }
        return settings is not { HotkeyEnabled: true } || suspended
            || (registered = WindowChrome.RegisterHotKey(windowHandle, Id, (uint)settings.HotkeyModifiers | NoRepeat, (uint)settings.Key));
    }

    public void Dispose()
    {
        current = null;
        Apply(null);
    }
}
