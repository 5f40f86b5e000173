/*
 * Refines a segmentation alpha mask of at most 512x512 in place by smoothing only its uncertain
 * pixels with a 3x3 filter weighted by colour similarity in the source NV12 frame. Refine first
 * samples Y, U and V for each mask pixel's centre, mapping oriented coordinates back through the
 * frame rotation. It then filters into a scratch buffer and copies that over alpha. The scratch
 * buffers persist across calls on one instance.
 */
namespace TeltaRia.Desktop;

/// <summary>
/// Edge-preserving mask filter. The source NV12 frame, not the segmentation,
/// supplies the guide so the mask is aligned with real image edges.
/// </summary>
internal sealed class BackgroundMaskRefiner
{
    /// <summary>
    /// Indexed by an absolute byte difference of 0 to 255: a difference of 0 weighs 1, and 16
    /// weighs exp(-0.5), about 0.61.
    /// </summary>
    private static readonly float[] RangeWeights = Enumerable.Range(0, 256)
        .Select(delta => MathF.Exp(-delta * delta / 512f))
        .ToArray();
    private byte[] guideY = [];
    private byte[] guideU = [];
    private byte[] guideV = [];
    private float[] filtered = [];

    internal void Refine(
        float[] alpha, int width, int height, DecodedVideoFrame source, CancellationToken cancellationToken)
    {
        if (width is < 1 or > 512 || height is < 1 or > 512 || alpha.Length != checked(width * height))
            throw new InvalidDataException("Background refinement received an invalid mask.");
        // All four buffers share one length, so checking guideY alone decides whether to
        // reallocate.
        if (guideY.Length != alpha.Length)
        {
            guideY = new byte[alpha.Length];
            guideU = new byte[alpha.Length];
            guideV = new byte[alpha.Length];
            filtered = new float[alpha.Length];
        }

        // Quarter turns swap the displayed dimensions.
        var quarterTurn = source.RotationDegrees is 90 or 270;
        var orientedWidth = quarterTurn ? source.Height : source.Width;
        var orientedHeight = quarterTurn ? source.Width : source.Height;
        for (var y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Samples at the pixel centre, e.g. y=0, height 256, orientedHeight 720 gives
            // 0.5*720/256 = 1.4, so row 1.
            var oy = Math.Clamp((int)((y + .5) * orientedHeight / height), 0, orientedHeight - 1);
            for (var x = 0; x < width; x++)
            {
                var ox = Math.Clamp((int)((x + .5) * orientedWidth / width), 0, orientedWidth - 1);
                var (sx, sy) = BackgroundGeometry.Unoriented(
                    ox, oy, source.Width, source.Height, source.RotationDegrees);
                var destination = y * width + x;
                // NV12 stores the Y plane first, then interleaved UV rows at half height; each
                // pair covers two columns, so sx=5, sy=3 reads offset W*H + W + 4.
                var uvOffset = source.Width * source.Height
                               + (sy / 2) * source.Width + (sx & ~1);
                guideY[destination] = source.Nv12[sy * source.Width + sx];
                guideU[destination] = source.Nv12[uvOffset];
                guideV[destination] = source.Nv12[uvOffset + 1];
            }
        }

        for (var y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x < width; x++)
            {
                var center = y * width + x;
                var baseAlpha = alpha[center];
                // Pixels at or beyond 0.02 and 0.98 are treated as certain and kept.
                if (baseAlpha is <= .02f or >= .98f)
                {
                    filtered[center] = baseAlpha;
                    continue;
                }

                var value = 0f;
                var weightSum = 0f;
                var changed = false;
                var onMaskBoundary = false;
                // Border pixels repeat through clamping; a certain neighbour stops both loops and
                // keeps the pixel unchanged.
                for (var dy = -1; dy <= 1 && !onMaskBoundary; dy++)
                {
                    var rowOffset = Math.Clamp(y + dy, 0, height - 1) * width;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var neighbour = rowOffset + Math.Clamp(x + dx, 0, width - 1);
                        if (alpha[neighbour] is <= .02f or >= .98f)
                        {
                            onMaskBoundary = true;
                            break;
                        }

                        // Gives the centre 4, edge neighbours 2 and diagonals 1; the centre always
                        // contributes, so weightSum stays positive.
                        var spacialWeight = (dx == 0 ? 2 : 1) * (dy == 0 ? 2 : 1);
                        var rangeWeight = spacialWeight
                                          * RangeWeights[Math.Abs(guideY[center] - guideY[neighbour])]
                                          * RangeWeights[Math.Abs(guideU[center] - guideU[neighbour])]
                                          * RangeWeights[Math.Abs(guideV[center] - guideV[neighbour])];
                        value += alpha[neighbour] * rangeWeight;
                        weightSum += rangeWeight;
                        if (alpha[neighbour] != baseAlpha) changed = true;
                    }
                }

                filtered[center] = changed && !onMaskBoundary
                    ? Math.Clamp(value / weightSum, 0f, 1f)
                    : baseAlpha;
            }
        }

        // Copying only after every pixel is filtered keeps all reads on the unfiltered mask.
        filtered.CopyTo(alpha, 0);
    }
}

/// <summary>
/// Couples a decoded frame with its decode time, epochs and generation; selection time defaults to
/// 0 and the previous input time to null.
/// </summary>
internal sealed record BufferedBackgroundFrame(
    DecodedVideoFrame Frame, long DecodedAt,
    long SourceEpoch, long EffectEpoch, long ConfigurationEpoch, long Generation,
    long SelectedAt = 0, long? PreviousInputDecodedAt = null);
