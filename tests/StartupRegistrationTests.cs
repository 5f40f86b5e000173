/*
 * Turns the startup entry on and off through StartupRegistration and checks it against the current
 * user's Run key, then restores any value the user already had.
 */
using System.Windows.Forms;
using Microsoft.Win32;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class StartupRegistrationTests
{
    private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

    [Fact]
    public void EntryTurnsOnAndOffAndReadsBack()
    {
        var before = Registry.GetValue(RunKey, StartupRegistration.ValueName, null);
        try
        {
            StartupRegistration.SetEnabled(true);
            Assert.True(StartupRegistration.IsEnabled());
            // The stored command is the quoted executable path followed by --tray.
            Assert.Equal($"\"{Application.ExecutablePath}\" --tray", Registry.GetValue(RunKey, StartupRegistration.ValueName, null));
            StartupRegistration.SetEnabled(false);
            Assert.False(StartupRegistration.IsEnabled());
            // Turning off an entry that is already gone must leave it off without failing.
            StartupRegistration.SetEnabled(false);
            Assert.False(StartupRegistration.IsEnabled());
        }
        finally
        {
            // The user's own entry, if any, is put back as it was.
            if (before is not null) Registry.SetValue(RunKey, StartupRegistration.ValueName, before);
        }
    }
}
