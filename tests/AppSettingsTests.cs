using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class AppSettingsTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "teltaria-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var path = Path.Combine(directory, "settings.json");
        var settings = new AppSettings("192.168.1.20", 5000, "123456", StreamResolution.Hd720, StreamFrameRate.Fps60, CameraLens.Front, Appearance: AppAppearance.Dark, Zoom: 1.5);
        settings.Save(path);
        (settings with { Port = 5001 }).Save(path);
        Assert.Equal(settings with { Port = 5001 }, AppSettings.Load(path));
        Assert.Single(Directory.GetFiles(directory));
    }
}
