/*
 * Tests capture modes as presets of resolution, frame rate and background quality, and checks that
 * a resolution and rate pair maps back to its mode.
 */
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class CaptureModesTests
{
    [Fact]
    public void ModeSetsResolutionAndRateAndIsFoundAgain()
    {
        foreach (var (mode, resolution, rate, quality) in new (CaptureMode, StreamResolution, StreamFrameRate, BackgroundQuality?)[]
        {
            (CaptureMode.Performance, StreamResolution.Hd720, StreamFrameRate.Fps60, BackgroundQuality.Balanced),
            (CaptureMode.Balanced, StreamResolution.FullHd1080, StreamFrameRate.Fps30, null),
            (CaptureMode.Quality, StreamResolution.UltraHd4K, StreamFrameRate.Fps30, BackgroundQuality.High),
        })
        {
            // Starts from 480p at 24 fps, so every value asserted must have been set by Apply; for
            // Balanced the expected background quality is null.
            var settings = mode.Apply(new AppSettings(Resolution: StreamResolution.Sd480, FrameRate: StreamFrameRate.Fps24));
            Assert.Equal((resolution, rate, quality), (settings.Resolution, settings.FrameRate, settings.Background?.Quality));
            Assert.Equal(mode, CaptureModes.Match(settings.Resolution, settings.FrameRate));
        }
    }

    /// <summary>
    /// 1080p at 60 fps belongs to no preset, so Match gives null.
    /// </summary>
    [Fact]
    public void PairWithoutAModeMatchesNone() => Assert.Null(CaptureModes.Match(StreamResolution.FullHd1080, StreamFrameRate.Fps60));
}
