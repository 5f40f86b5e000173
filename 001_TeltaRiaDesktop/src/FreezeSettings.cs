namespace TeltaRia.Desktop;

internal enum FreezeContent { Live, Image, Video }

/// <summary>
/// What a freeze shows and its global shortcut. Modifier bits combine as Alt 1, Ctrl 2, Shift 4,
/// Win 8; KeyCode holds the Keys value of the shortcut's key.
/// </summary>
internal sealed record FreezeSettings(FreezeContent Content, string MediaPath, bool HotkeyEnabled, int HotkeyModifiers, int KeyCode);
