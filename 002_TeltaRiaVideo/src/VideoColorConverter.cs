/*
 * Converts NV12 frames between BT.601 and BT.709 matrices and limited or full range, and builds
 * YCbCr-to-RGB coefficients, all in 16.16 fixed point. VideoColorInfo holds the matrix and range
 * codes, where 1 means BT.709 or full and 2 means BT.601 or limited. It can also pack them with a
 * stride into one int. Unsupported codes fall back to BT.601 limited. Each entry point resolves
 * its colour info first, then turns floating-point weights into fixed-point coefficients.
 */
using System;
using System.Runtime.CompilerServices;

namespace TeltaRia.Video;

/// <summary>
/// Source metadata needed to interpret encoded video samples.
/// </summary>
public readonly record struct VideoColorInfo(uint Matrix, uint NominalRange)
{
    /// <summary>
    /// Tag byte that marks a packed stride; 0x57 leaves the sign bit clear, so the packed value
    /// stays a positive int.
    /// </summary>
    private const uint HeaderMarker = 0x5700_0000;

    /// <summary>
    /// Packs the resolved colour metadata into the upper bits of a non-zero stride
    /// so that it can be recovered with <see cref="FromChromaStride"/>.
    /// </summary>
    public int PackChromaStride(int stride)
    {
        // Zero is rejected because FromChromaStride reads a zero stride field as unpacked.
        if (stride is < 1 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(stride));
        }

        // Resolving first keeps both fields at 1 or 2, so each fits its 4-bit slot; Bt709Limited
        // with stride 1920 packs to 0x5712_0780.
        VideoColorInfo color = Resolve();
        return checked((int)(HeaderMarker
            | (color.Matrix << 20)
            | (color.NominalRange << 16)
            | (uint)stride));
    }

    public static VideoColorInfo FromChromaStride(int packed)
    {
        uint value = unchecked((uint)packed);
        // A value with the marker and a matching stride but out-of-range fields, such as matrix 0,
        // still resolves to Legacy.
        return (value & 0xFF00_0000u) == HeaderMarker && (value & 0xFFFF) != 0
            ? new VideoColorInfo((value >> 20) & 0xF, (value >> 16) & 0xF).Resolve()
            : Legacy;
    }

    public static VideoColorInfo Legacy => Bt601Limited;
    public static VideoColorInfo Bt601Limited => new(2, 2);
    public static VideoColorInfo Bt709Limited => new(1, 2);
    public static VideoColorInfo Bt601Full => new(2, 1);
    public static VideoColorInfo Bt709Full => new(1, 1);

    public bool IsSupported => Matrix is 1 or 2 && NominalRange is 1 or 2;

    /// <summary>
    /// Replaces the whole value when either field is unsupported, so a valid matrix is never kept
    /// beside a bad range.
    /// </summary>
    public VideoColorInfo Resolve() => IsSupported ? this : Legacy;
}

/// <summary>CPU NV12 colour conversion using fixed-point YUV↔YUV math.</summary>
public static class VideoColorConverter
{
    /// <summary>
    /// Coefficients are integers scaled by 65536; Rounding is one half in that scale.
    /// </summary>
    private const int FractionBits = 16;
    private const int One = 1 << FractionBits;
    private const int Rounding = 1 << (FractionBits - 1);

    /// <summary>
    /// Yy, Yu and Yv map source luma and centred chroma to target luma, and Uu, Uv, Vu and Vv mix
    /// centred source chroma into target Cb and Cr.
    /// </summary>
    private readonly record struct YuvTransform(
        int SourceYOffset,
        int TargetYOffset,
        int Yy,
        int Yu,
        int Yv,
        int Uu,
        int Uv,
        int Vu,
        int Vv);

    public readonly struct RgbCoefficients
    {
        public int YOffset { get; }
        public int Yy { get; }
        public int Bu { get; }
        public int Gu { get; }
        public int Gv { get; }
        public int Rv { get; }

        internal RgbCoefficients(int yOffset, int yy, int bu, int gu, int gv, int rv)
        {
            YOffset = yOffset;
            Yy = yy;
            Bu = bu;
            Gu = gu;
            Gv = gv;
            Rv = rv;
        }

        /// <summary>
        /// u and v are centred on 128 in both ranges, and the range scaling sits in the
        /// coefficients.
        /// </summary>
        public void ConvertPixel(byte y, byte u, byte v, out byte b, out byte g, out byte r)
        {
            int luma = Yy * (y - YOffset);
            int cb = u - 128;
            int cr = v - 128;
            b = ClampFixed(luma + Bu * cb);
            g = ClampFixed(luma + Gu * cb + Gv * cr);
            r = ClampFixed(luma + Rv * cr);
        }
    }

    /// <summary>
    /// For BT.601 limited the values are about 1.164, 2.017, -0.392, -0.813 and 1.596, each times
    /// 65536; G's terms come from the luma equation solved for G.
    /// </summary>
    public static RgbCoefficients GetRgbCoefficients(VideoColorInfo colorInfo)
    {
        VideoColorInfo color = colorInfo.Resolve();
        (double wr, double wb) = MatrixWeights(color);
        double wg = 1.0 - wr - wb;
        bool fullRange = color.NominalRange == 1;
        double lumaScale = fullRange ? 255.0 : 219.0;
        double chromaScale = fullRange ? 255.0 : 224.0;

        return new(
            fullRange ? 0 : 16,
            Fixed(255.0 / lumaScale),
            Fixed(255.0 / chromaScale * 2.0 * (1.0 - wb)),
            Fixed(-255.0 / chromaScale * 2.0 * wb * (1.0 - wb) / wg),
            Fixed(-255.0 / chromaScale * 2.0 * wr * (1.0 - wr) / wg),
            Fixed(255.0 / chromaScale * 2.0 * (1.0 - wr)));
    }

    public static void ConvertNv12(
        ReadOnlySpan<byte> source,
        Span<byte> target,
        int width,
        int height,
        VideoColorInfo sourceColor,
        VideoColorInfo targetColor)
    {
        // Each UV pair covers a 2x2 luma block, so both sizes must be even.
        if (width < 2 || height < 2 || (width & 1) != 0 || (height & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "NV12 dimensions must be positive and even.");
        }

        int lumaSize = checked(width * height);
        // The luma plane is followed by height/2 rows of interleaved U,V bytes, each width long;
        // 4x2 gives 8 + 4 = 12 bytes.
        int frameSize = checked(lumaSize + (lumaSize / 2));
        if (source.Length != frameSize || target.Length != frameSize)
        {
            throw new ArgumentException("NV12 buffers must match the frame dimensions.");
        }

        sourceColor = sourceColor.Resolve();
        targetColor = targetColor.Resolve();
        // Record equality compares both resolved fields, so identical formats are copied
        // unchanged.
        if (sourceColor == targetColor)
        {
            source.CopyTo(target);
            return;
        }

        // In-place use works because each luma byte and UV pair is read before it is written and
        // is never read again; any other overlap could overwrite unread input.
        if (source.Overlaps(target, out int targetOffset) && targetOffset != 0)
        {
            throw new ArgumentException(
                "Color conversion requires separate buffers or the same starting address.");
        }

        YuvTransform transform = GetTransform(sourceColor, targetColor);
        for (int row = 0; row < height; row += 2)
        {
            int line0 = row * width;
            int line1 = line0 + width;
            // Row 0 of a 4x2 frame uses luma rows at 0 and 4 and the chroma row at 8.
            int uvOffset = lumaSize + ((row / 2) * width);

            for (int column = 0; column < width; column += 2)
            {
                int uvIndex = uvOffset + column;
                int u = source[uvIndex] - 128;
                int v = source[uvIndex + 1] - 128;
                // This term is shared by the block's four pixels and carries the target black
                // level of 0 or 16.
                int chromaTerm = (transform.Yu * u) + (transform.Yv * v)
                    + (transform.TargetYOffset * One);

                int p00 = line0 + column;
                int p01 = p00 + 1;
                int p10 = line1 + column;
                int p11 = p10 + 1;

                target[p00] = ClampFixed((transform.Yy * (source[p00] - transform.SourceYOffset))
                    + chromaTerm);
                target[p01] = ClampFixed((transform.Yy * (source[p01] - transform.SourceYOffset))
                    + chromaTerm);
                target[p10] = ClampFixed((transform.Yy * (source[p10] - transform.SourceYOffset))
                    + chromaTerm);
                target[p11] = ClampFixed((transform.Yy * (source[p11] - transform.SourceYOffset))
                    + chromaTerm);

                // u and v were read before these writes, so in-place runs never reread converted
                // chroma.
                target[uvIndex] = ClampFixed(transform.Uu * u + transform.Uv * v + (128 * One));
                target[uvIndex + 1] = ClampFixed(transform.Vu * u + transform.Vv * v + (128 * One));
            }
        }
    }

    /// <summary>
    /// R and B come from the source gains and G from the source luma equation, and the target
    /// weights turn these into yToU and yToV; target Cb and Cr are B or R minus the new luma,
    /// divided by the target gains.
    /// </summary>
    private static YuvTransform GetTransform(VideoColorInfo source, VideoColorInfo target)
    {
        (double sourceWr, double sourceWb) = MatrixWeights(source);
        (double targetWr, double targetWb) = MatrixWeights(target);
        double sourceWg = 1.0 - sourceWr - sourceWb;
        double targetWg = 1.0 - targetWr - targetWb;
        bool sourceFull = source.NominalRange == 1;
        bool targetFull = target.NominalRange == 1;
        double sourceLuma = sourceFull ? 255.0 : 219.0;
        double targetLuma = targetFull ? 255.0 : 219.0;
        double sourceChroma = sourceFull ? 255.0 : 224.0;
        double targetChroma = targetFull ? 255.0 : 224.0;

        double sourceBlueGain = 2.0 * (1.0 - sourceWb);
        double sourceRedGain = 2.0 * (1.0 - sourceWr);
        double yToV = sourceRedGain
            * (targetWr - (targetWg * sourceWr / sourceWg));
        double yToU = sourceBlueGain
            * (targetWb - (targetWg * sourceWb / sourceWg));

        // For BT.601 limited to full, both matrices match, so Yu and Yv are 0, Uu and Vv are
        // 255/224 (74606) and Yy is 255/219 (76309).
        double chromaScale = targetChroma / sourceChroma;
        return new(
            sourceFull ? 0 : 16,
            targetFull ? 0 : 16,
            Fixed(targetLuma / sourceLuma),
            Fixed((targetLuma / sourceChroma) * yToU),
            Fixed((targetLuma / sourceChroma) * yToV),
            Fixed(chromaScale * (sourceBlueGain - yToU) / (2.0 * (1.0 - targetWb))),
            Fixed(-chromaScale * yToV / (2.0 * (1.0 - targetWb))),
            Fixed(-chromaScale * yToU / (2.0 * (1.0 - targetWr))),
            Fixed(chromaScale * (sourceRedGain - yToV) / (2.0 * (1.0 - targetWr))));
    }

    /// <summary>
    /// Any code other than 1 gets BT.601 weights; inputs are resolved, so that means code 2.
    /// </summary>
    private static (double Wr, double Wb) MatrixWeights(VideoColorInfo color) => color.Matrix == 1
        ? (0.2126, 0.0722)
        : (0.299, 0.114);

    /// <summary>
    /// The checked cast throws on overflow instead of wrapping.
    /// </summary>
    private static int Fixed(double value) => checked((int)Math.Round(value * One));

    /// <summary>
    /// 6586368 (100.5) becomes 101, and the arithmetic shift keeps negative sums negative so they
    /// clamp to 0.
    /// </summary>
    private static byte ClampFixed(int value)
        => (byte)Math.Clamp((value + Rounding) >> FractionBits, 0, 255);
}
