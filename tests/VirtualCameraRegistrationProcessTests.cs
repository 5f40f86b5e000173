/*
 * Checks how VirtualCameraRegistrationProcess.Result maps a process exit code to success,
 * cancellation or restart-required.
 */
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class VirtualCameraRegistrationProcessTests
{
    [Theory]
    [InlineData(0, true, false, false)]
    [InlineData(1, false, false, false)]
    [InlineData(3010, false, false, true)]
    [InlineData(1223, false, true, false)]
    public void ExitCodeGivesItsResult(int exitCode, bool success, bool cancelled, bool restartRequired)
    {
        var result = VirtualCameraRegistrationProcess.Result(exitCode, "Windows could not register the camera.");
        Assert.Equal((success, cancelled, restartRequired), (result.Success, result.Cancelled, result.RestartRequired));
        // Error is set for every non-zero code, including cancel and restart, and for code 1 it is
        // the given message.
        Assert.Equal(success, result.Error is null);
        if (exitCode == 1) Assert.Equal("Windows could not register the camera.", result.Error);
    }
}
