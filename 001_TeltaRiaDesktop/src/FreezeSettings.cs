namespace TeltaRia.Desktop;

internal enum FreezeContent { Live, Image, Video }

/// <summary>
/// What a freeze shows and its global shortcut. Modifier bits combine as Alt 1, Ctrl 2, Shift 4,
/// Win 8; KeyCode holds the Keys value of the shortcut's key.
/// </summary>
internal sealed record FreezeSettings(FreezeContent Content, string MediaPath, bool HotkeyEnabled, int HotkeyModifiers, int KeyCode)
{
    /// <summary>The last frame, with the shortcut Ctrl+Alt+Shift+F on.</summary>
    internal static readonly FreezeSettings Default = new(FreezeContent.Live, "", true, 7, 70);

    internal Keys Key => (Keys)KeyCode;
    internal bool HasValidHotkey => ShortcutKeys.Validate(HotkeyModifiers, Key) is null;

    /// <summary>Modifiers in the order of the settings page's boxes, then the key: "Ctrl+Alt+Shift+F".</summary>
    internal string ShortcutLabel =>
        string.Concat((HotkeyModifiers & 2) != 0 ? "Ctrl+" : "", (HotkeyModifiers & 1) != 0 ? "Alt+" : "",
            (HotkeyModifiers & 4) != 0 ? "Shift+" : "", (HotkeyModifiers & 8) != 0 ? "Win+" : "") + ShortcutKeys.Label(Key);

    /// <summary>The first thing to fix before these settings can be used, or null when none.</summary>
    internal string? Validate()
    {
        // An image or video must be a readable file within the cache's 100 MB limit; Live needs no file.
        if (Content != FreezeContent.Live && !(File.Exists(MediaPath) && new FileInfo(MediaPath).Length is > 0 and <= PauseMediaCache.MaximumFileBytes))
            return Content == FreezeContent.Video ? "Choose an existing video of 100 MB or smaller." : "Choose an existing image of 100 MB or smaller.";
        return HotkeyEnabled ? ShortcutKeys.Validate(HotkeyModifiers, Key) : null;
    }
}

/// <summary>The keys a freeze shortcut may use: letters, digits and function keys.</summary>
internal static class ShortcutKeys
{
    internal const string UnsupportedKey = "Choose a letter, number or function key for the shortcut.";

    internal static bool IsSupported(Keys key) => key is >= Keys.A and <= Keys.Z or >= Keys.D0 and <= Keys.D9 or >= Keys.F1 and <= Keys.F24;

    internal static string Label(Keys key) => key is >= Keys.D0 and <= Keys.D9 ? ((char)key).ToString() : key.ToString();

    /// <summary>
    /// Shift alone is not enough: Ctrl, Alt or Win keeps the shortcut from swallowing plain typing.
    /// </summary>
    internal static string? Validate(int modifiers, Keys key) =>
        (modifiers & 11) == 0 ? "Add Ctrl, Alt or Win to the shortcut."
        : !IsSupported(key) ? UnsupportedKey
        : null;
}
