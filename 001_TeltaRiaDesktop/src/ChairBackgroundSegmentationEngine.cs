/*
 * Merges a person segmentation engine and a chair segmentation engine into one mask, in which each
 * pixel keeps the larger of the two values. Create builds the person engine from the
 * portrait-matting manifest for High quality and from the selfie manifest otherwise, and wraps it
 * with a chair engine only when keepChair is set. Segment runs both models on the same frame and
 * checks that mask sizes and aspect ratios agree. When the chair mask is smaller or larger,
 * Segment bilinearly resamples it onto the person mask grid. The per-column interpolation table is
 * cached between calls.
 */
using System;
using System.IO;
using System.Threading;

namespace TeltaRia.Desktop;

internal sealed class ChairBackgroundSegmentationEngine : IBackgroundSegmentationEngine
{
    /// <summary>
    /// Both engines are owned by this instance and released in Dispose.
    /// </summary>
    private readonly IBackgroundSegmentationEngine person;
    private readonly IBackgroundSegmentationEngine chair;
    // When the chair mask is lower resolution, bilinear interpolation needs
    // two source offsets per output column. Precomputing them removes that
    // arithmetic from every output pixel.
    private (int Left, int Right, float Fraction)[]? chairColumns;

    public ChairBackgroundSegmentationEngine(
        IBackgroundSegmentationEngine person,
        IBackgroundSegmentationEngine chair)
    {
        this.person = person;
        this.chair = chair;
    }

    public bool Optimized => person.Optimized || chair.Optimized;
    /// <summary>
    /// Output dimensions follow the person model, and the chair mask is resampled to fit them.
    /// </summary>
    public int MaskWidth => person.MaskWidth;
    public int MaskHeight => person.MaskHeight;

    public string ProcessingDescription =>
        person.ProcessingDescription + "; chair: " + chair.ProcessingDescription;

    /// <summary>
    /// Person metrics form the base record, and only the chair's preprocessing time, inference time
    /// and provider are copied into it.
    /// </summary>
    public BackgroundEngineDebugMetrics DebugMetrics
    {
        get
        {
            var person = this.person.DebugMetrics;
            var chair = this.chair.DebugMetrics;
            return person with
            {
                ChairPreprocessingMs = chair.PreprocessingMs,
                ChairInferenceMs = chair.InferenceMs,
                ChairProvider = chair.Provider
            };
        }
    }

    // `gpuInput` is only honoured for High Quality, the only mode that uses
    // the heavier portrait model; the chair model always uses CPU input.
    internal static IBackgroundSegmentationEngine Create(
        bool keepChair,
        bool forceCpu = false,
        BackgroundQuality quality = BackgroundQuality.Balanced,
        bool calibrate = false,
        bool gpuInput = false)
    {
        var person = new OnnxBackgroundSegmentationEngine(
            forceCpu: forceCpu,
            manifestFile: quality == BackgroundQuality.High
                ? "portrait-matting.manifest.json" : "selfie-segmentation.manifest.json",
            outputSemantics: "person_probability", calibrate: calibrate, gpuPreprocessing: gpuInput && quality == BackgroundQuality.High);
        // Without a chair, the plain person engine is returned unwrapped.
        if (!keepChair)
        {
            return person;
        }

        try
        {
            return new ChairBackgroundSegmentationEngine(person,
                new OnnxBackgroundSegmentationEngine(forceCpu: forceCpu,
                    manifestFile: "chair-segmentation.manifest.json",
                    outputSemantics: "chair_probability", calibrate: calibrate, gpuPreprocessing: false));
        }
        catch
        {
            // If building the chair engine throws, the already-created person engine is disposed
            // before rethrowing, so it is not leaked.
            person.Dispose();
            throw;
        }
    }

    public float[] Segment(DecodedVideoFrame frame, CancellationToken cancellationToken)
    {
        var personMask = person.Segment(frame, cancellationToken);
        // Cancellation is checked between the two models, so a cancelled request skips chair
        // inference.
        cancellationToken.ThrowIfCancellationRequested();
        var chairMask = chair.Segment(frame, cancellationToken);

        int width = MaskWidth;
        int height = MaskHeight;
        int chairWidth = chair.MaskWidth;
        int chairHeight = chair.MaskHeight;
        // checked() turns an overflowing product into an OverflowException. The long
        // cross-multiplication compares aspect ratios without division or overflow. For example,
        // 256x256 against 128x128 passes, while 256x144 against 128x128 fails.
        if (width < 1 || height < 1 || chairWidth < 1 || chairHeight < 1
            || personMask.Length != checked(width * height)
            || chairMask.Length != checked(chairWidth * chairHeight)
            // Both models receive the same square video frame. If their
            // aspect ratios differ, no resampling can align them
            // anatomically.
            || (long)width * chairHeight != (long)chairWidth * height)
        {
            throw new InvalidDataException(
                "The chair and person background masks do not align.");
        }

        // Only the chair mask goes through BackgroundAlpha.Normalize. The person mask is merged as
        // returned.
        BackgroundAlpha.Normalize(chairMask);
        // Equal sizes need no interpolation, just an element-wise maximum.
        if (chairWidth == width && chairHeight == height)
        {
            for (var index = 0; index < personMask.Length; index++)
            {
                personMask[index] = Math.Max(personMask[index], chairMask[index]);
            }
        }
        else
        {
            // The table is rebuilt only when its length differs from the output width.
            if (chairColumns?.Length != width)
            {
                chairColumns = new (int Left, int Right, float Fraction)[width];
                for (var x = 0; x < width; x++)
                {
                    // Pixel centres are mapped between grids. With width 256 and chairWidth 128,
                    // x=0 gives -0.25, clamped to 0. x=3 gives 1.25, so left is 1, right is 2 and
                    // the fraction is 0.25.
                    var sourceX = Math.Clamp((x + 0.5) * chairWidth / width - 0.5,
                        0, chairWidth - 1);
                    var left = (int)sourceX;
                    // At the last source column, Right clamps to Left, so the edge value repeats.
                    chairColumns[x] = (left, Math.Min(left + 1, chairWidth - 1), (float)(sourceX - left));
                }
            }
            for (var y = 0; y < height; y++)
            {
                // Cancellation is checked once per output row.
                cancellationToken.ThrowIfCancellationRequested();
                var sourceY = Math.Clamp((y + 0.5) * chairHeight / height - 0.5,
                    0, chairHeight - 1);
                var bottom = (int)sourceY;
                var top = Math.Min(bottom + 1, chairHeight - 1);
                var verticalFraction = (float)(sourceY - bottom);
                var bottomOffset = bottom * chairWidth;
                var topOffset = top * chairWidth;
                for (var x = 0; x < width; x++)
                {
                    var column = chairColumns![x];
                    var bottomLeft = chairMask[bottomOffset + column.Left];
                    var bottomRight = chairMask[bottomOffset + column.Right];
                    var topLeft = chairMask[topOffset + column.Left];
                    var topRight = chairMask[topOffset + column.Right];
                    // The code interpolates horizontally along the two source rows, then blends
                    // the results vertically.
                    var bottomValue = bottomLeft + (bottomRight - bottomLeft) * column.Fraction;
                    var topValue = topLeft + (topRight - topLeft) * column.Fraction;
                    var chairValue = bottomValue * (1 - verticalFraction)
                        + topValue * verticalFraction;
                    var index = y * width + x;
                    // The maximum keeps a pixel as foreground when either the person model or the
                    // chair model scores it high.
                    personMask[index] = Math.Max(personMask[index], chairValue);
                }
            }
        }
        // The array returned is the person engine's own, modified in place.
        return personMask;
    }

    public void Dispose()
    {
        // try/finally disposes the chair engine even if disposing the person engine throws.
        try
        {
            person.Dispose();
        }
        finally
        {
            chair.Dispose();
        }
    }
}
