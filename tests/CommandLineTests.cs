using System.Diagnostics;

namespace TeltaRia.Tests;

public sealed class CommandLineTests : IDisposable
{
    private readonly string data = Path.Combine(Path.GetTempPath(), "teltaria-switch-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(data)) Directory.Delete(data, true); }

    // Register and install stop at the program's own Windows 11 check; the rest have nothing to do here.
    [Theory]
    [InlineData("--register-camera", 1, "requires Windows 11")]
    [InlineData("--install-camera", 5, "")]
    [InlineData("--unregister-camera", 0, "")]
    public void SwitchEndsWithItsExitCodeAndNoBox(string argument, int exitCode, string message)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "TeltaRia.Desktop.exe");
        var start = Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(exe, argument) : new ProcessStartInfo("mono", $"\"{exe}\" {argument}");
        start.UseShellExecute = false;
        start.RedirectStandardError = true;
        // The startup-error box writes its log under local application data, kept apart here.
        start.EnvironmentVariables["XDG_DATA_HOME"] = data;
        start.EnvironmentVariables["LOCALAPPDATA"] = data;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        // A message box would keep the process waiting for a click.
        Assert.True(process.WaitForExit(60_000), "the program did not end by itself");
        Assert.Equal(exitCode, process.ExitCode);
        Assert.Contains(message, error.Result);
        Assert.False(File.Exists(Path.Combine(data, "TeltaRia", "startup-error.log")));
    }
}
