/*
 * Maps each of the three capture presets to a stream resolution, a frame rate, a summary label and
 * a background quality, and maps a resolution and frame-rate pair back to a preset. Apply uses
 * record with-expressions, so it returns new settings and leaves the caller's instance unchanged.
 * The choice records pair a value with a display label.
 */
using System;
using System.Linq;

namespace TeltaRia.Desktop;

// Produces both the connection request and the visible profile label from the same descriptor.
internal static class CaptureModes
{
    /// <summary>
    /// Undefined enum values throw ArgumentOutOfRangeException instead of picking a resolution.
    /// </summary>
    internal static StreamResolution Resolution(this CaptureMode mode) => mode switch
    {
        CaptureMode.Performance => StreamResolution.Hd720,
        CaptureMode.Balanced => StreamResolution.FullHd1080,
        CaptureMode.Quality => StreamResolution.UltraHd4K,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Only Performance gets 60 fps. Every other value, including undefined ones, falls through to
    /// 30 fps without throwing.
    /// </summary>
    internal static StreamFrameRate FrameRate(this CaptureMode mode) => mode switch
    {
        CaptureMode.Performance => StreamFrameRate.Fps60,
        _ => StreamFrameRate.Fps30
    };

    internal static string Summary(this CaptureMode mode) => mode switch
    {
        CaptureMode.Performance => "720p / 60 fps target. Balanced background.",
        CaptureMode.Balanced => "1080p / 30 fps target. Everyday calls.",
        CaptureMode.Quality => "4K / 30 fps target. High background quality.",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Casting to nullable lets FirstOrDefault return null when nothing matches, instead of
    /// default(CaptureMode), which is Performance. For example, (FullHd1080, Fps30) yields
    /// Balanced, while (Hd720, Fps30) yields null because Performance pairs 720p with 60 fps.
    /// Presets are tried in declaration order.
    /// </summary>
    internal static CaptureMode? Match(StreamResolution resolution, StreamFrameRate rate) =>
        Enum.GetValues<CaptureMode>()
            .Cast<CaptureMode?>()
            .FirstOrDefault(mode => mode!.Value.Resolution() == resolution && mode.Value.FrameRate() == rate);

    /// <summary>
    /// Performance and Quality create a default BackgroundSettings when none exists before setting
    /// Quality. Balanced keeps Background as it was, which may still be null.
    /// </summary>
    internal static AppSettings Apply(this CaptureMode mode, AppSettings settings) =>
        settings with
        {
            Resolution = mode.Resolution(),
            FrameRate = mode.FrameRate(),
            Background = mode switch
            {
                CaptureMode.Performance => (settings.Background ?? new BackgroundSettings()) with { Quality = BackgroundQuality.Balanced },
                CaptureMode.Quality => (settings.Background ?? new BackgroundSettings()) with { Quality = BackgroundQuality.High },
                _ => settings.Background
            }
        };
}

internal enum CaptureMode { Performance, Balanced, Quality }

internal sealed record ResolutionChoice(StreamResolution Value, string Label);

internal sealed record FrameRateChoice(StreamFrameRate Value, string Label);

internal sealed record CameraChoice(CameraLens Value, string Label);
