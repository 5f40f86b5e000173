/*
 * Defines the shared pieces of background processing: a timing diagnostic record, a segmentation
 * engine contract that returns float masks, mask normalization, and crop and rotation geometry.
 * Crop turns the focus point into the frame's stored orientation before it picks an even-aligned
 * rectangle. For the same width and height, Oriented and Unoriented undo each other.
 */
using System;
using System.IO;
using System.Threading;

using TeltaRia.Video;

namespace TeltaRia.Desktop;

internal readonly record struct BackgroundOutputDiagnostic(
    ProcessingDebugDecision Decision,
    ProcessingDebugReason Reason,
    double? MaskAgeMs,
    double? SceneAgeMs,
    double CompositionMs,
    double AlphaSamplingMs,
    bool UsedGpu,
    int BufferMilliseconds = 0,
    double BufferWaitMs = 0,
    bool MaskMatched = false,
    long BufferedFrameDrops = 0,
    double? InputGapMs = null);

internal interface IBackgroundSegmentationEngine : IDisposable
{
    bool Optimized { get; }

    float[] Segment(DecodedVideoFrame frame, CancellationToken cancellationToken);

    int MaskWidth { get; }

    int MaskHeight { get; }

    string ProcessingDescription { get; }

    BackgroundEngineDebugMetrics DebugMetrics { get; }
}

internal static class BackgroundAlpha
{
    internal const float ProbabilityFloor = 1e-06f;

    internal static void Normalize(Span<float> alpha)
    {
        for (int i = 0; i < alpha.Length; i++)
        {
            float value = alpha[i];
            // NaN or infinity aborts the whole mask.
            if (!float.IsFinite(value))
                throw new InvalidDataException("Background inference returned an invalid mask.");
            // Snaps near-certain values to exactly 0 or 1. Out-of-range values also clamp, so -0.2
            // becomes 0 and 1.3 becomes 1.
            alpha[i] = value <= ProbabilityFloor ? 0f : value >= 0.999999f ? 1f : value;
        }
    }
}

internal readonly record struct BackgroundGeometry(int X, int Y, int Width, int Height)
{
    public static BackgroundGeometry Crop(DecodedVideoFrame frame, double zoom, double focusX, double focusY)
    {
        (focusX, focusY) = frame.RotationDegrees switch
        {
            90 => (focusY, 1d - focusX),
            180 => (1d - focusX, 1d - focusY),
            270 => (1d - focusY, focusX),
            _ => (focusX, focusY)
        };
        zoom = Math.Clamp(zoom, 1d, 2.5);
        // Zooms within 0.001 of 1 return the full frame.
        if (zoom <= 1.001)
            return new(0, 0, frame.Width, frame.Height);
        // Masking off the low bit keeps the size even, with 2 as the minimum. For 1920x1080 at
        // zoom 2 the crop is 960x540.
        int width = Math.Max(2, (int)(frame.Width / zoom) & ~1);
        int height = Math.Max(2, (int)(frame.Height / zoom) & ~1);
        // The crop centres on the focus point, is clamped inside the frame, then rounds down to
        // even. With focusX 0.9, 1728-480=1248 clamps to 960.
        int x = Math.Clamp((int)Math.Round(Math.Clamp(focusX, 0d, 1d) * frame.Width - width / 2d), 0, frame.Width - width) & ~1;
        int y = Math.Clamp((int)Math.Round(Math.Clamp(focusY, 0d, 1d) * frame.Height - height / 2d), 0, frame.Height - height) & ~1;
        return new(x, y, width, height);
    }

    public static (double X, double Y) Oriented(double x, double y, int width, int height, int rotation) => rotation switch
    {
        90 => (height - 1 - y, x),
        180 => (width - 1 - x, height - 1 - y),
        270 => (y, width - 1 - x),
        _ => (x, y)
    };

    public static (int X, int Y) Unoriented(int x, int y, int width, int height, int rotation) => rotation switch
    {
        90 => (y, height - 1 - x),
        180 => (width - 1 - x, height - 1 - y),
        270 => (width - 1 - y, x),
        _ => (x, y)
    };
}
