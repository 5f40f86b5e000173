using Microsoft.Win32;

namespace TeltaRia.Desktop;

/// <summary>
/// The current user's start-with-Windows entry: a value in the Run key that starts this program
/// hidden in the tray.
/// </summary>
internal static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string ValueName = "TeltaRia";

    internal static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string;
    }

    /// <summary>
    /// Writing the entry again each time keeps it pointing at this copy of the program after the
    /// folder moved; turning it off when it is absent does nothing.
    /// </summary>
    internal static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled) key.SetValue(ValueName, $"\"{Application.ExecutablePath}\" --tray");
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
