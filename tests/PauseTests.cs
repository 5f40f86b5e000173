/*
 * Tests the pause feature: loading a still image or a video fitted to an output size with black
 * bars, looping a decoded video through a frame callback, validating the shortcut and media path,
 * the shortcut label, and the settings panel's selection. ffmpeg, which must be on the path,
 * generates the video fixture into a temporary directory. That directory is unique to each test
 * instance and is deleted recursively on Dispose.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Windows.Forms;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class PauseTests : IDisposable
{
    private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "teltaria-pause-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(directory, true);

    // One second at 10 frames per second whose brightness climbs by 20 each frame: 0, 20, … 180.
    private string RampVideo()
    {
        var path = Path.Combine(directory, "ramp.mp4");
        // The lavfi color source runs at 10 frames per second and is cut to one second, giving ten
        // 64x48 frames. geq sets each frame's luma from its frame number N, and the result is
        // encoded as H.264 in yuv420p.
        using var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -y -f lavfi -i \"color=black:size=64x48:rate=10,format=gray,geq=lum='N*20'\" -t 1 -c:v libx264 -pix_fmt yuv420p \"{path}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        // A failed encode stops the test here rather than surfacing later as a decoding error.
        Assert.Equal(0, ffmpeg.ExitCode);
        return path;
    }

    [Fact]
    public void StillImageAndVideoLoadFittedToTheOutput()
    {
        var image = Path.Combine(directory, "wide.png");
        using (var wide = new Bitmap(200, 100))
        {
            using (var graphics = Graphics.FromImage(wide)) graphics.Clear(Color.Red);
            wide.Save(image, ImageFormat.Png);
        }
        using var still = PauseMediaCache.Load(new FreezeSettings(FreezeContent.Image, image, false, 0, 0), new Size(64, 48));
        Assert.Equal(new Size(64, 48), still.Size);
        // 200x100 scales to 64x32, leaving 8-pixel black bars above and below.
        Assert.Equal(Color.Red.ToArgb(), still.FirstFrame.GetPixel(32, 24).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), still.FirstFrame.GetPixel(32, 3).ToArgb());

        // Fitting 64x48 into 128x72 scales by the smaller of 2 and 1.5, giving 96x72 with 16-pixel
        // bars at the sides. The centre pixel therefore lies on the first, black frame, and the
        // limit of R below 10 allows for encoding error.
        using var video = PauseMediaCache.Load(new FreezeSettings(FreezeContent.Video, RampVideo(), false, 0, 0), new Size(128, 72));
        Assert.Equal(new Size(128, 72), video.Size);
        Assert.True(video.FirstFrame.GetPixel(64, 36).R < 10);
    }

    [Fact]
    public void LoopingVideoPlaysInOrderAndStartsAgain()
    {
        var levels = new List<int>();
        var enough = new ManualResetEventSlim();
        Exception? failure = null;
        using var loop = new LoopingPauseVideo();
        loop.Start(File.ReadAllBytes(RampVideo()), new Size(64, 48), frame =>
        {
            // The callback owns each frame and disposes it. The lock guards the list against the
            // test thread, and the fourteenth level releases the wait.
            using (frame) lock (levels) { levels.Add(frame.GetPixel(32, 24).R); if (levels.Count == 14) enough.Set(); }
        }, error => { failure = error; enough.Set(); });
        Assert.True(enough.Wait(TimeSpan.FromSeconds(10)));
        Assert.Null(failure);
        lock (levels)
        {
            // The first ten frames climb; the eleventh is the first frame again.
            for (var index = 1; index < 10; index++) Assert.True(levels[index] > levels[index - 1] + 10, string.Join(",", levels));
            Assert.True(levels[10] < 10 && levels[11] > levels[10] + 10, string.Join(",", levels));
        }
    }

    [Fact]
    public void ValidateRefusesShortcutWithoutModifierAndMissingFile()
    {
        var image = Path.Combine(directory, "still.png");
        // The file exists but holds no real image, and image validation still accepts it.
        File.WriteAllBytes(image, [1]);
        // Modifier 2 with F passes. Modifier 4 alone is refused for lacking Ctrl, Alt or Win, and
        // Space is refused as the key.
        Assert.Null(new FreezeSettings(FreezeContent.Image, image, true, 2, (int)Keys.F).Validate());
        Assert.Contains("Ctrl, Alt or Win", new FreezeSettings(FreezeContent.Live, "", true, 4, (int)Keys.F).Validate());
        Assert.Contains("letter, number or function key", new FreezeSettings(FreezeContent.Live, "", true, 2, (int)Keys.Space).Validate());
        // A disabled shortcut is not checked.
        Assert.Null(new FreezeSettings(FreezeContent.Live, "", false, 0, 0).Validate());
        // A missing video fails with the same message as an oversized one.
        Assert.Equal("Choose an existing video of 100 MB or smaller.", new FreezeSettings(FreezeContent.Video, Path.Combine(directory, "gone.mp4"), false, 0, 0).Validate());
    }

    [Fact]
    public void ShortcutLabelReadsAsTheSettingsPageShowsIt()
    {
        // Key code 70 equals Keys.F, so this case feeds in a raw code. Modifier 7 reads as
        // Ctrl+Alt+Shift and modifier 9 as Alt+Win.
        Assert.Equal("Ctrl+Alt+Shift+F", new FreezeSettings(FreezeContent.Live, "", true, 7, 70).ShortcutLabel);
        Assert.Equal("Alt+Win+5", new FreezeSettings(FreezeContent.Live, "", true, 9, (int)Keys.D5).ShortcutLabel);
    }

    [Fact]
    public void SettingsPageKeepsTheSelectionAndReplacesAnUnsupportedKey()
    {
        var initial = new FreezeSettings(FreezeContent.Video, Path.Combine(directory, "loop.mp4"), true, 6, (int)Keys.K);
        using var panel = new PauseSettingsPanel(initial, DesktopPalette.Light);
        Assert.Equal(initial, panel.Selection);
        using var fallback = new PauseSettingsPanel(initial with { KeyCode = (int)Keys.Space }, DesktopPalette.Dark);
        // An unsupported Space key in the initial settings becomes F in the panel's selection,
        // while a supported selection is kept unchanged.
        Assert.Equal(Keys.F, fallback.Selection.Key);
    }
}
