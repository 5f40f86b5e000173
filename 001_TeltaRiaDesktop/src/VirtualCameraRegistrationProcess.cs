using System.ComponentModel;
using System.Diagnostics;

namespace TeltaRia.Desktop;

/// <summary>
/// Runs the camera switches of this program in a child process: registering as the user, and
/// installing elevated, so the window never holds the administrator token or the camera runtime.
/// </summary>
internal static class VirtualCameraRegistrationProcess
{
    // ERROR_CANCELLED: the user refused the administrator prompt.
    internal const int ElevationRefused = 1223;

    public static Task<VirtualCameraRegistrationResult> TryRegisterAsync() => Task.Run(() =>
    {
        using var process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--register-camera")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true
        })!;
        // The child writes its one diagnostic to standard error before it exits.
        string diagnostic = process.StandardError.ReadToEnd().Trim();
        process.WaitForExit();
        return Result(process.ExitCode, diagnostic.Length == 0 ? null : diagnostic);
    });

    /// <summary>
    /// Installs through the administrator prompt, then registers the camera for this user, which
    /// the elevated process cannot do on the user's behalf.
    /// </summary>
    public static async Task<VirtualCameraRegistrationResult> TryInstallAsync()
    {
        var installed = await Task.Run(() =>
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--install-camera")
                {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
                })!;
                process.WaitForExit();
                return Result(process.ExitCode, InstallLog());
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == ElevationRefused)
            {
                return Result(ElevationRefused, null);
            }
        });
        return installed.Success ? await TryRegisterAsync() : installed;
    }

    /// <summary>The result of a camera switch's exit code; diagnostic is what the child reported.</summary>
    internal static VirtualCameraRegistrationResult Result(int exitCode, string? diagnostic) => exitCode switch
    {
        0 => new(true, null),
        CameraComponentMaintenance.RestartRequiredExitCode => new(false, CameraComponentMaintenance.RestartMessage, RestartRequired: true),
        5 => new(false, "Camera setup needs Windows 11 and administrator approval."),
        ElevationRefused => new(false, "Camera setup was cancelled. Preview can still connect.", Cancelled: true),
        _ => new(false, diagnostic ?? $"Windows could not set up the camera (exit code {exitCode}).")
    };

    /// <summary>
    /// The installer's log holds the time on its first line and the outcome below it; an
    /// unreadable log gives no diagnostic.
    /// </summary>
    private static string? InstallLog()
    {
        try { return string.Join(Environment.NewLine, File.ReadAllLines(VirtualCameraInstaller.LogPath).Skip(1)).Trim() is { Length: > 0 } text ? text : null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
}
