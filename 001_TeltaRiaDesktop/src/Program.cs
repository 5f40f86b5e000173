/*
 * Decides at startup whether the process runs a one-shot device helper or the tray application.
 * Helper switches are checked first; each sets the exit code from its installer or registration
 * call and returns without showing the UI. Otherwise a per-session named mutex allows only one UI
 * instance, and any exception escaping startup becomes exit code 1, a log file and an error
 * message box. The two records bundle device status values and UI callbacks for setup actions.
 */
using System.Runtime.Versioning;

namespace TeltaRia.Desktop;

[SupportedOSPlatform("windows10.0.22000.0")]
static class Program
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "SetErrorMode", SetLastError = false)]
    private static extern uint SetErrorMode(uint mode);

    [STAThread]
    static void Main(string[] args)
    {
        // Wrapping Run means a failure in a helper switch or during form construction still ends
        // with exit code 1 rather than an unhandled exception.
        try
        {
            Run(args);
        }
        catch (Exception error)
        {
            Environment.ExitCode = 1;

            var logPath = WriteStartupError(error);
            MessageBox.Show(
                $"TeltaRia could not start.\n\nDetails were saved to:\n{logPath}",
                "TeltaRia startup error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private static void Run(string[] args)
    {
        // The install switches match only when they are the sole argument, while the register and
        // unregister switches match anywhere in the list; the first matching branch wins.
        if (args.Length == 1 && string.Equals(args[0], "--install-audio", StringComparison.OrdinalIgnoreCase))
        {
            // Native critical-error and fault dialogs are turned off so a helper run cannot block
            // on a popup; its result is reported only through the exit code.
            SuppressNativeCrashDialogs();
            Environment.ExitCode = AudioDriverInstaller.Install();
            return;
        }

        if (args.Length == 1 && string.Equals(args[0], "--install-camera", StringComparison.OrdinalIgnoreCase))
        {
            SuppressNativeCrashDialogs();
            Environment.ExitCode = VirtualCameraInstaller.Install();
            return;
        }

        if (args.Contains("--register-camera", StringComparer.OrdinalIgnoreCase))
        {
            SuppressNativeCrashDialogs();
            Environment.ExitCode = VirtualCameraRegistration.TryRegister(out var diagnostic) ? 0 : 1;
            // The diagnostic is written to standard error whether registration succeeded or
            // failed.
            if (diagnostic is not null)
            {
                Console.Error.WriteLine(diagnostic);
            }
            return;
        }

        if (args.Contains("--unregister-camera", StringComparer.OrdinalIgnoreCase))
        {
            SuppressNativeCrashDialogs();
            Environment.ExitCode = VirtualCameraRegistration.TryRemove(out var diagnostic) ? 0 : 1;
            if (diagnostic is not null)
            {
                Console.Error.WriteLine(diagnostic);
            }
            return;
        }

        // The mutex stays owned until Run returns after Application.Run exits, so a second launch
        // in the same session sees firstInstance false.
        using var instanceLock = new Mutex(
            initiallyOwned: true,
            name: @"Local\TeltaRia.Desktop",
            out var firstInstance);

        if (!firstInstance)
        {
            MessageBox.Show(
                "TeltaRia is already running in the system tray.",
                "TeltaRia",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }

    private static void SuppressNativeCrashDialogs()
    {
        const uint semFailCriticalErrors = 0x0001;
        const uint semNoGpFaultErrorBox = 0x0002;
        // Combined mode is 0x0003.
        _ = SetErrorMode(semFailCriticalErrors | semNoGpFaultErrorBox);
    }

    private static string WriteStartupError(Exception error)
    {
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TeltaRia");
        var path = Path.Combine(directory, "startup-error.log");

        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(path, $"{DateTimeOffset.Now:O}{Environment.NewLine}{error}");
        }
        catch
        {
            // If the log cannot be written, this text replaces the file path in the message box.
            path = "the Windows Application event log";
        }

        return path;
    }
}

internal sealed record DeviceSetupStatus(
    string Camera,
    bool CanRepairCamera,
    string Audio,
    bool AudioReady,
    bool CanInstallAudio);

/// <summary>Synchronous device reads and asynchronous setup actions invoked by the UI.</summary>
internal sealed record SettingsActions(
    Func<DeviceSetupStatus> ReadDevices,
    Func<Task<string>> RepairCamera,
    Func<Task<string>> InstallAudio,
    Action<bool>? CaptureShortcut = null);
