/*
 * Tests AppSettings as a file on disk and as a value. A save followed by a load must give back an
 * equal record and leave no extra files. When the settings file has vanished partway through a
 * replace, Load falls back to a GUID-named backup. When the file is there but cannot be read, Load
 * gives defaults. Validate returns the message for the first field it refuses, or null when every
 * field passes.
 */
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class AppSettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own GUID-named temporary folder, so tests never share files, and
    /// Dispose removes the folder.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "teltaria-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var path = Path.Combine(directory, "settings.json");
        var settings = new AppSettings("192.168.1.20", 5000, "123456", StreamResolution.Hd720, StreamFrameRate.Fps60, CameraLens.Front, Appearance: AppAppearance.Dark, Zoom: 1.5);
        // The second save overwrites a file that already exists, which is the replace path rather
        // than a first write.
        settings.Save(path);
        (settings with { Port = 5001 }).Save(path);
        Assert.Equal(settings with { Port = 5001 }, AppSettings.Load(path));
        // After two saves only settings.json remains, so a replace leaves no backup or temporary
        // file in the folder.
        Assert.Single(Directory.GetFiles(directory));
    }

    [Fact]
    public void LoadRecoversTheNewestGuidBackupWhenTheFileIsGoneMidReplace()
    {
        var path = Path.Combine(directory, "settings.json");
        new AppSettings("10.0.0.2", 4800).Save(path);
        // File.Replace has moved the old file aside and the new one is not in yet.
        File.Move(path, $"{path}.{Guid.NewGuid():N}.backup");
        // This backup is newer than the good one but cannot be parsed, so the expected result
        // shows that Load passes over it.
        var damaged = $"{path}.{Guid.NewGuid():N}.backup";
        File.WriteAllText(damaged, "{\"port\":");
        // This file is the newest of all, but its name has "old" where the others have a GUID, and
        // the expected result shows that Load ignores it.
        File.WriteAllText($"{path}.old.backup", "{\"port\":1}");
        File.SetLastWriteTimeUtc(damaged, DateTime.UtcNow.AddMinutes(1));
        File.SetLastWriteTimeUtc($"{path}.old.backup", DateTime.UtcNow.AddMinutes(2));
        Assert.Equal(new AppSettings("10.0.0.2", 4800), AppSettings.Load(path));
    }

    [Theory]
    [InlineData("{\"port\":")]
    [InlineData("null")]
    public void DamagedFileGivesDefaultsAndLeavesBackupsUnread(string content)
    {
        // The folder holds a valid GUID backup, yet a damaged settings.json still loads as plain
        // defaults, so backups are read only when the file itself is missing.
        var path = Path.Combine(directory, "settings.json");
        new AppSettings("10.0.0.2", 4800).Save($"{path}.{Guid.NewGuid():N}.backup");
        File.WriteAllText(path, content);
        Assert.Equal(new AppSettings(), AppSettings.Load(path));
    }

    /// <summary>
    /// The expected messages show that a zoom of exactly 2.5 passes while 0.9 and NaN fail, that
    /// port 0 fails, and that a six-character code whose last character is not an ASCII digit fails
    /// the same way as a five-digit one.
    /// </summary>
    [Theory]
    [InlineData("192.168.1.20", 4747, "123456", 2.5, null)]
    [InlineData("10.1", 4747, "123456", 1.0, "Enter the IPv4 address shown on your phone.")]
    [InlineData("127.0.0.1", 4747, "123456", 1.0, "Use the local USB or Wi-Fi address shown on your phone.")]
    [InlineData("172.16.0.9", 0, "123456", 1.0, "The port must be between 1 and 65535.")]
    [InlineData("169.254.0.9", 4747, "12345", 1.0, "Enter the 6-digit pairing code shown on your phone.")]
    [InlineData("10.0.0.2", 4747, "12345\u0663", 1.0, "Enter the 6-digit pairing code shown on your phone.")]
    [InlineData("10.0.0.2", 4747, "123456", double.NaN, "Choose a zoom between 1× and 2.5×.")]
    [InlineData("10.0.0.2", 4747, "123456", 0.9, "Choose a zoom between 1× and 2.5×.")]
    public void ValidateNamesTheFirstProblem(string address, int port, string code, double zoom, string? message) =>
        Assert.Equal(message, new AppSettings(address, port, code, Zoom: zoom).Validate());
}
