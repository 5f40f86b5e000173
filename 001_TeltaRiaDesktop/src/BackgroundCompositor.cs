/*
 * Replaces the background of NV12 camera frames with a still image by blending the zoomed camera
 * frame over a prepared background plane, using a per-pixel alpha mask. Prepare renders the owned
 * bitmap into an NV12 plane the size of the cropped frame and caches it by size, rotation and
 * colour. Compose then copies that plane, blends on the CPU through DigitalZoom, SampleAlpha and
 * BlendPlanes, or hands the work to a GPU compositor. In calibration mode it runs both paths for
 * six frames and keeps the GPU only when its output matches and it is faster. A GPU error drops to
 * the CPU until SetGpuComposition changes the settings.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Numerics;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

sealed class BackgroundCompositor : IDisposable
{
    private Bitmap? image;
    /// <summary>
    /// Reusable NV12-sized buffers: the rendered background, the blended result, the zoomed camera
    /// frame and the alpha plane laid out like NV12.
    /// </summary>
    private byte[] background = [], output = [], foreground = [], sampledAlpha = [];
    /// <summary>
    /// Cache key for Prepare; when it matches, the background plane is reused unchanged.
    /// </summary>
    private (int W, int H, int Rotation, VideoColorInfo Color)? key;
    private Axis xAxis = new([], [], []);
    private Axis yAxis = new([], [], []);
    private float[] horizontalAlpha = [];
    private BackgroundMask? sampledMask;
    /// <summary>
    /// Cache key for the axis maps and buffers in SampleAlpha. It covers source size, rotation,
    /// crop and mask size.
    /// </summary>
    private (int S, int H, int R, BackgroundGeometry C, int MW, int MH)? samplingKey;
    private readonly bool useSimd;
    private readonly Func<GpuBackgroundCompositor> createGpu;
    private GpuBackgroundCompositor? gpu;
    private bool gpuEnabled, gpuFailed, calibrateComposition, automaticUseGpu;
    internal bool LastUsedGpu { get; private set; }
    internal bool GpuFallback => gpuEnabled && gpuFailed;
    /// <summary>
    /// Calibration restarts whenever this tuple of source size, crop size, rotation, mask size and
    /// colour changes.
    /// </summary>
    private (int, int, int, int, int, int, int, VideoColorInfo)? calibrationKey;
    /// <summary>
    /// Timed samples per path. The first calibration frame is checked but not recorded, so
    /// calibration spans six frames.
    /// </summary>
    private const int CompositionSamples = 5;
    private int calibrationFrames;
    internal int CalibrationFrames => calibrationFrames;
    internal double LastCompositionMs { get; private set; }
    internal double LastAlphaSamplingMs { get; private set; }
    private readonly double[] cpuSamples = new double[CompositionSamples];
    private readonly double[] gpuSamples = new double[CompositionSamples];
    private byte[] comparison = [];
    internal string GpuStatus { get; private set; } = "CPU composition";

    internal BackgroundCompositor(bool useSimd = true, Func<GpuBackgroundCompositor>? createGpu = null)
    { this.useSimd = useSimd; this.createGpu = createGpu ?? (() => new()); }

    /// <summary>
    /// Changing either flag clears any earlier GPU failure and the calibration results. It also
    /// disposes the GPU compositor so the next use creates a new one. Calibration is ignored unless
    /// GPU composition is enabled.
    /// </summary>
    internal void SetGpuComposition(bool enabled, bool calibrate = false)
    {
        calibrate &= enabled;
        if (gpuEnabled == enabled && calibrateComposition == calibrate) return;
        gpuEnabled = enabled;
        calibrateComposition = calibrate;
        gpuFailed = false;
        LastUsedGpu = false;
        ResetCompositionCalibration();
        gpu?.Dispose();
        gpu = null;
        GpuStatus = calibrate ? "Comparing CPU/GPU composition"
            : enabled ? "GPU composition requested" : "CPU composition";
    }

    /// <summary>
    /// Keeps the camera frame's metadata but swaps in whatever background plane Prepare last built.
    /// </summary>
    internal DecodedVideoFrame PreparedBackground(DecodedVideoFrame camera) =>
        camera with { Nv12 = background };

    /// <summary>
    /// Takes ownership of the bitmap and disposes the previous one. Clearing key makes the next
    /// Compose re-render the background.
    /// </summary>
    public void SetImage(Bitmap ownedImage)
    {
        image?.Dispose(); image = ownedImage;
        key = null; background = output = foreground = [];
        ResetCompositionCalibration();
    }

    public DecodedVideoFrame Compose(
        DecodedVideoFrame source, double zoom, double focusX, double focusY, BackgroundMask? mask)
    {
        // NV12 stores chroma once per 2x2 block, so both dimensions must be even and within
        // 2..3840 by 2..2160.
        if (source.Width is < 2 or > 3840 || source.Height is < 2 or > 2160 ||
            ((source.Width | source.Height) & 1) != 0)
            throw new InvalidDataException("This capture geometry is unavailable for background processing. Choose a 1080p or 720p capture profile.");
        long frameStarted = Stopwatch.GetTimestamp();
        LastUsedGpu = false;
        var geometry = BackgroundGeometry.Crop(source, zoom, focusX, focusY);
        var cropped = source with { Width = geometry.Width, Height = geometry.Height };
        // The background is prepared for the cropped size, so its plane length matches the zoomed
        // foreground and output.
        Prepare(cropped.Width, cropped.Height, source.RotationDegrees, source.ColorInfo.Resolve());
        if (output.Length != background.Length)
            output = new byte[background.Length];
        if (mask is null)
        {
            // With no mask the camera image is dropped entirely and the output is just the
            // background.
            background.CopyTo(output, 0); LastAlphaSamplingMs = 0;
        }
        else
        {
            bool composedByCpu = false;
            if (calibrateComposition && !gpuFailed)
            {
                // Any change in this tuple restarts calibration so that timings are only compared
                // for the same workload.
                var calibrationKey = (source.Width, source.Height, geometry.Width, geometry.Height,
                    source.RotationDegrees, mask.Width, mask.Height, source.ColorInfo.Resolve());
                if (this.calibrationKey != calibrationKey)
                {
                    ResetCompositionCalibration();
                    this.calibrationKey = calibrationKey;
                }
            }
            // During calibration the CPU runs first so output holds the reference. The GPU then
            // writes into a separate comparison buffer that is checked against it.
            if (calibrateComposition && !gpuFailed && calibrationFrames <= CompositionSamples)
            {
                long cpuStarted = Stopwatch.GetTimestamp();
                cropped = ComposeCpu(source, geometry, zoom, focusX, focusY, mask);
                composedByCpu = true;
                double cpuMs = Stopwatch.GetElapsedTime(cpuStarted).TotalMilliseconds;
                try
                {
                    gpu ??= createGpu();
                    if (comparison.Length != output.Length)
                        comparison = new byte[output.Length];
                    long gpuStarted = Stopwatch.GetTimestamp();
                    gpu.Compose(source, geometry, mask, background, comparison);
                    double gpuMs = Stopwatch.GetElapsedTime(gpuStarted).TotalMilliseconds;
                    ValidateComposition(comparison, output);
                    // Frame 0 is left out of the samples; frames 1..5 fill indexes 0..4.
                    if (calibrationFrames > 0)
                    {
                        cpuSamples[calibrationFrames - 1] = cpuMs;
                        gpuSamples[calibrationFrames - 1] = gpuMs;
                    }

                    calibrationFrames++;
                    // After the sixth frame calibrationFrames is 6. From then on the decision
                    // stays fixed until calibration is reset.
                    if (calibrationFrames > CompositionSamples)
                        automaticUseGpu = PreferGpuComposition(cpuSamples, gpuSamples);
                    GpuStatus = calibrationFrames > CompositionSamples
                        ? automaticUseGpu ? "Automatic GPU composition"
                            : "Automatic CPU composition"
                        : "Comparing CPU/GPU composition";
                }
                catch (Exception error)
                {
                    // The CPU result is already in output, so this frame is still valid after the
                    // fallback.
                    FailGpu(error);
                }
            }
            else if (gpuEnabled && !gpuFailed &&
                (!calibrateComposition || automaticUseGpu))
            {
                // Runs when the GPU is requested without calibration, or when calibration chose
                // the GPU.
                try
                {
                    gpu ??= createGpu();
                    gpu.Compose(source, geometry, mask, background, output);
                    LastUsedGpu = true; LastAlphaSamplingMs = 0;
                    GpuStatus = calibrateComposition ? "Automatic GPU composition" : "GPU composition active";
                }
                catch (Exception error) { FailGpu(error); }
            }
            // Covers a disabled GPU, an earlier failure, an exception on this frame, and
            // calibration that chose the CPU.
            if (!LastUsedGpu && !composedByCpu)
                cropped = ComposeCpu(source, geometry, zoom, focusX, focusY, mask);
        }
        LastCompositionMs = Stopwatch.GetElapsedTime(frameStarted).TotalMilliseconds;
        return cropped with { Nv12 = output };
    }

    private DecodedVideoFrame ComposeCpu(DecodedVideoFrame source, BackgroundGeometry geometry,
        double zoom, double focusX, double focusY, BackgroundMask mask)
    {
        // DigitalZoom writes the cropped camera frame into the reused foreground buffer, and the
        // alpha plane is sampled to the same crop.
        var cropped = DigitalZoom.Apply(source, zoom, focusX, focusY, ref foreground);
        SampleAlpha(source, geometry, mask);
        BlendPlanes(cropped.Nv12, background, sampledAlpha, output, useSimd);
        return cropped;
    }

    /// <summary>
    /// Leaves gpuFailed unchanged, so a failed GPU stays off.
    /// </summary>
    internal void ResetCompositionCalibration()
    {
        calibrationKey = null;
        calibrationFrames = 0;
        automaticUseGpu = false;
        comparison = [];
    }

    private void FailGpu(Exception error)
    {
        gpu?.Dispose(); gpu = null;
        gpuFailed = true;
        GpuStatus = "CPU fallback: " + error.Message;
    }

    /// <summary>
    /// Sorts both arrays in place and compares the middle elements (index 2 of 5). With a CPU
    /// median of 10 ms, the GPU median must be under 9.5 ms.
    /// </summary>
    internal static bool PreferGpuComposition(double[] cpuMs, double[] gpuMs)
    {
        Array.Sort(cpuMs);
        Array.Sort(gpuMs);
        return gpuMs[gpuMs.Length / 2] < cpuMs[cpuMs.Length / 2] * 0.95;
    }

    /// <summary>
    /// Allows each byte to differ by at most 1, which absorbs rounding differences between the two
    /// paths.
    /// </summary>
    internal static void ValidateComposition(ReadOnlySpan<byte> candidate, ReadOnlySpan<byte> reference)
    {
        if (candidate.Length != reference.Length)
            throw new InvalidDataException("GPU composition changed the output shape.");
        for (int i = 0; i < candidate.Length; i++)
            if (Math.Abs(candidate[i] - reference[i]) > 1)
                throw new InvalidDataException("GPU composition differs from the CPU reference.");
    }

    /// <summary>
    /// Builds an NV12-shaped alpha plane for the crop. The mask is bilinearly resampled in two
    /// passes, along the crop's x axis and then its y axis. For 90 and 270 degrees the source x
    /// axis runs along mask rows. The reverse flags mirror each axis according to the rotation.
    /// </summary>
    private void SampleAlpha(DecodedVideoFrame source, BackgroundGeometry crop, BackgroundMask mask)
    {
        long samplingStarted = Stopwatch.GetTimestamp();
        var sampling = (source.Width, source.Height, source.RotationDegrees, crop, mask.Width, mask.Height);
        bool transpose = source.RotationDegrees is 90 or 270, flip = source.RotationDegrees is 180 or 270;
        if (samplingKey != sampling)
        {
            xAxis = Map(crop.Width, crop.X, source.Width, transpose ? mask.Height : mask.Width, flip);
            yAxis = Map(crop.Height, crop.Y, source.Height, transpose ? mask.Width : mask.Height,
                source.RotationDegrees is 90 or 180);
            samplingKey = sampling;
            sampledMask = null;
            // Luma alpha fills the first Width*Height bytes and the interleaved chroma alpha fills
            // the remaining half.
            sampledAlpha = new byte[crop.Width * crop.Height * 3 / 2];
            horizontalAlpha = new float[checked(crop.Width * (transpose ? mask.Width : mask.Height))];
        }
        // The result is cached by mask instance, so new alpha values need a new BackgroundMask
        // object.
        if (ReferenceEquals(sampledMask, mask)) { LastAlphaSamplingMs = 0; return; }
        var values = mask.Alpha;
        int lines = transpose ? mask.Width : mask.Height;
        // Long mask lines are shared by every output row, so interpolate them horizontally once per line.
        for (int line = 0; line < lines; line++)
        {
            int rowOffset = line * crop.Width;
            for (int i = 0; i < crop.Width; i++)
            {
                // Without transposition a line is a mask row; with it, a line is a mask column and
                // xAxis indexes rows.
                int first = transpose ? xAxis.Low[i] * mask.Width + line : line * mask.Width + xAxis.Low[i];
                int second = transpose ? xAxis.High[i] * mask.Width + line : line * mask.Width + xAxis.High[i];
                horizontalAlpha[rowOffset + i] = values[first] +
                    (values[second] - values[first]) * xAxis.Weight[i];
            }
        }

        // The second pass blends two horizontally interpolated lines chosen by yAxis for each
        // output row.
        for (int row = 0; row < crop.Height; row++)
        {
            int rowOffset = yAxis.Low[row] * crop.Width;
            int nextOffset = yAxis.High[row] * crop.Width;
            float verticalWeight = yAxis.Weight[row];
            int outputOffset = row * crop.Width, x = 0;
            if (useSimd && Vector.IsHardwareAccelerated)
            {
                var weight = new Vector<float>(verticalWeight);
                var scale = new Vector<float>(255);
                int floatWidth = Vector<float>.Count;
                // Each step covers Vector<byte>.Count pixels as four float vectors. Values are
                // clamped to 0..255 before the two Narrow calls, so narrowing from uint to ushort
                // to byte cannot wrap.
                for (; x <= crop.Width - Vector<byte>.Count; x += Vector<byte>.Count)
                {
                    var first = ToAlpha(rowOffset + x, nextOffset + x, weight, scale);
                    var second = ToAlpha(rowOffset + x + floatWidth, nextOffset + x + floatWidth, weight, scale);
                    var third = ToAlpha(rowOffset + x + floatWidth * 2, nextOffset + x + floatWidth * 2, weight, scale);
                    var fourth = ToAlpha(rowOffset + x + floatWidth * 3, nextOffset + x + floatWidth * 3, weight, scale);
                    Vector.Narrow(Vector.Narrow(first, second), Vector.Narrow(third, fourth))
                        .CopyTo(sampledAlpha, outputOffset + x);
                }
            }
            // The scalar tail uses Quantize, which rounds ties to even like the vector path.
            for (; x < crop.Width; x++)
            {
                sampledAlpha[outputOffset + x] = Quantize(horizontalAlpha[rowOffset + x] +
                    (horizontalAlpha[nextOffset + x] - horizontalAlpha[rowOffset + x]) * verticalWeight);
            }
        }

        int chromaOffset = crop.Width * crop.Height;
        // Chroma alpha is the rounded mean of each 2x2 luma block, written to both the U and V
        // bytes. For example, 0, 0, 255, 255 gives (510+2)/4 = 128.
        for (int y = 0; y < crop.Height; y += 2)
        {
            for (int x = 0; x < crop.Width; x += 2)
            {
                int upper = y * crop.Width + x, lower = upper + crop.Width;
                var value = (byte)((sampledAlpha[upper] + sampledAlpha[upper + 1] +
                    sampledAlpha[lower] + sampledAlpha[lower + 1] + 2) / 4);
                int chroma = chromaOffset + y / 2 * crop.Width + x;
                sampledAlpha[chroma] = sampledAlpha[chroma + 1] = value;
            }
        }
        sampledMask = mask;
        LastAlphaSamplingMs = Stopwatch.GetElapsedTime(samplingStarted).TotalMilliseconds;
    }

    /// <summary>
    /// Interpolates between two lines, scales to 0..255, clamps, rounds with Rounder and converts
    /// to integers.
    /// </summary>
    private Vector<uint> ToAlpha(int low, int high, Vector<float> weight, Vector<float> scale) =>
        Vector.AsVectorUInt32(Vector.ConvertToInt32(Vector.Min(Vector.Max(
            (new Vector<float>(horizontalAlpha, low) + (new Vector<float>(horizontalAlpha, high) -
                new Vector<float>(horizontalAlpha, low)) * weight) * scale, Vector<float>.Zero), scale) + Rounder - Rounder));

    // Adding and taking away 2^23 rounds 0..255 to whole numbers, ties to even, as Round does.
    private static readonly Vector<float> Rounder = new(8388608f);

    /// <summary>
    /// For each output index: the lower and upper mask index and the weight of the upper one.
    /// </summary>
    private sealed record Axis(int[] Low, int[] High, float[] Weight);

    /// <summary>
    /// Maps pixel centres: (i+offset+0.5)*maskLength/sourceLength-0.5, clamped to the mask. With a
    /// source length of 1920, a mask length of 256 and i=960, scaled is 127.567, giving low 127,
    /// high 128 and weight 0.567. At either clamped edge the weight is 0.
    /// </summary>
    private static Axis Map(int count, int offset, int sourceLength, int maskLength, bool reverse)
    {
        var low = new int[count]; var high = new int[count]; var weight = new float[count];
        for (int i = 0; i < count; i++)
        {
            var scaled = Math.Clamp(((reverse ? sourceLength - 1 - (offset + i) : offset + i) + 0.5) *
                maskLength / sourceLength - 0.5, 0, maskLength - 1);
            low[i] = (int)scaled; high[i] = Math.Min(maskLength - 1, low[i] + 1);
            weight[i] = (float)(scaled - low[i]);
        }
        return new(low, high, weight);
    }

    private static byte Quantize(float alpha) => (byte)Math.Clamp((int)MathF.Round(alpha * 255), 0, 255);

    /// <summary>
    /// Computes (f*a + b*(255-a))/255 with rounding for every byte, treating luma and chroma alike.
    /// All spans must be at least as long as output.
    /// </summary>
    internal static void BlendPlanes(ReadOnlySpan<byte> foreground, ReadOnlySpan<byte> background,
        ReadOnlySpan<byte> alpha, Span<byte> output, bool useSimd = true)
    {
        int index = 0;
        if (useSimd && Vector.IsHardwareAccelerated)
        {
            Vector<ushort> ones = new Vector<ushort>((ushort)255), center = new Vector<ushort>((ushort)128), step = new Vector<ushort>((ushort)256);
            for (; index <= output.Length - Vector<byte>.Count; index += Vector<byte>.Count)
            {
                Vector.Widen(MemoryMarshal.Read<Vector<byte>>(foreground[index..]), out var low, out var high);
                Vector.Widen(MemoryMarshal.Read<Vector<byte>>(background[index..]), out var backgroundLow, out var backgroundHigh);
                Vector.Widen(MemoryMarshal.Read<Vector<byte>>(alpha[index..]), out var alphaLow, out var alphaHigh);
                // The largest numerator is 255*255+128 = 65153, so ushort lanes cannot overflow.
                var firstNumerator = low * alphaLow + backgroundLow * (ones - alphaLow) + center;
                var secondNumerator = high * alphaHigh + backgroundHigh * (ones - alphaHigh) + center;
                // (n + n/256)/256 stands in for division by 255. For f=200, b=100, a=128, n is
                // 38428, and both this path and the scalar one give 150.
                var firstBlend = (firstNumerator + firstNumerator / step) / step;
                var secondBlend = (secondNumerator + secondNumerator / step) / step;
                MemoryMarshal.Cast<byte, Vector<byte>>(output[index..])[0] = Vector.Narrow(firstBlend, secondBlend);
            }
        }
        for (; index < output.Length; index++)
            output[index] = (byte)((foreground[index] * alpha[index] +
                background[index] * (255 - alpha[index]) + 127) / 255);
    }

    /// <summary>
    /// Width and height are in sensor orientation. The canvas is drawn in display orientation, with
    /// the sides swapped for 90 and 270 degrees, then turned back to sensor orientation.
    /// </summary>
    public void Prepare(int width, int height, int rotation, VideoColorInfo color)
    {
        var bitmapKey = (width, height, rotation, color.Resolve()); if (key == bitmapKey) return;
        int outputWidth = rotation is 90 or 270 ? height : width;
        int outputHeight = rotation is 90 or 270 ? width : height;
        using var canvas = new Bitmap(outputWidth, outputHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(canvas))
        {
            graphics.Clear(Color.FromArgb(32, 32, 32));
            if (image is not null)
            {
                // Cover scaling fills the canvas and centres the overflow. A 1000x1000 image on
                // 1920x1080 scales by 1.92 to 1920x1920 and is drawn at y=-420.
                double coverScale = Math.Max((double)outputWidth / image.Width, (double)outputHeight / image.Height);
                float drawWidth = (float)(image.Width * coverScale), drawHeight = (float)(image.Height * coverScale);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                graphics.DrawImage(image, (outputWidth - drawWidth) / 2, (outputHeight - drawHeight) / 2, drawWidth, drawHeight);
            }
        }
        // Applies the inverse of the frame rotation so the background lines up with the unrotated
        // camera planes.
        canvas.RotateFlip(rotation switch
        {
            90 => RotateFlipType.Rotate270FlipNone,
            180 => RotateFlipType.Rotate180FlipNone,
            270 => RotateFlipType.Rotate90FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone,
        });
        background = FromBitmap(canvas, 0, 0, color).Nv12;
        output = new byte[background.Length]; key = bitmapKey;
    }

    /// <summary>
    /// Alpha is a 0..1 fraction. Values at or beyond either end return that input unchanged.
    /// </summary>
    internal static byte Blend(byte foreground, byte background, float alpha)
    {
        if (alpha >= 1) return foreground;
        if (alpha <= 0) return background;
        return (byte)Math.Clamp((int)MathF.Round(alpha * foreground + (1 - alpha) * background), 0, 255);
    }

    /// <summary>
    /// Converts a bitmap to a full-resolution NV12 frame. Luma weights are 0.2126/0.0722 (BT.709)
    /// when Matrix is 1 and 0.299/0.114 (BT.601) otherwise. Limited range maps luma to 16..235 and
    /// scales chroma by 224.
    /// </summary>
    public static DecodedVideoFrame FromBitmap(Bitmap source, long sequence, long capturedAt,
        VideoColorInfo color = default)
    {
        // Odd sizes lose one pixel, so 1281x721 becomes 1280x720. The source is then drawn scaled
        // into that rectangle.
        int width = source.Width & ~1, height = source.Height & ~1;
        if (width < 2 || height < 2) throw new InvalidDataException("Camera image dimensions must be at least two pixels.");
        using var copy = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(copy)) graphics.DrawImage(source, new Rectangle(0, 0, width, height));
        var data = copy.LockBits(new Rectangle(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var pixels = new byte[width * height * 4];
        try
        {
            for (int y = 0; y < height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * width * 4, width * 4);
        }
        finally { copy.UnlockBits(data); }
        color = color.Resolve();
        bool fullRange = color.NominalRange == 1u;
        double redWeight = color.Matrix == 1u ? 0.2126d : 0.299d;
        double blueWeight = color.Matrix == 1u ? 0.0722d : 0.114d;
        double greenWeight = 1d - redWeight - blueWeight;
        var planes = new byte[width * height * 3 / 2];
        int chromaOffset = width * height;
        for (int y = 0; y < height; y += 2)
        {
            for (int x = 0; x < width; x += 2)
            {
                double blueDifference = 0, redDifference = 0;
                for (int dy = 0; dy < 2; dy++)
                {
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int index = (y + dy) * width + x + dx, offset = index * 4;
                        double blue = pixels[offset] / 255d, green = pixels[offset + 1] / 255d;
                        double red = pixels[offset + 2] / 255d;
                        double luma = redWeight * red + greenWeight * green + blueWeight * blue;
                        planes[index] = Byte((fullRange ? 0 : 16) + luma * (fullRange ? 255 : 219));
                        // Each term is a Cb or Cr value in -0.5..0.5. The four pixels of the block
                        // are summed, then divided by 4 below.
                        blueDifference += (blue - luma) / (2 * (1 - blueWeight));
                        redDifference += (red - luma) / (2 * (1 - redWeight));
                    }
                }
                int chroma = chromaOffset + y / 2 * width + x;
                planes[chroma] = Byte(128 + blueDifference / 4 * (fullRange ? 255 : 224));
                planes[chroma + 1] = Byte(128 + redDifference / 4 * (fullRange ? 255 : 224));
            }
        }
        return new(planes, width, height, sequence, capturedAt, 0, color, null, 0, 0, true);
    }

    static byte Byte(double value) => (byte)Math.Clamp((int)Math.Round(value), 0, 255);

    /// <summary>
    /// Releases the GPU compositor and the image and clears every buffer and cache. GpuStatus and
    /// the GPU flags are left as they were.
    /// </summary>
    public void Dispose()
    {
        ResetCompositionCalibration();
        gpu?.Dispose(); gpu = null; LastUsedGpu = false;
        image?.Dispose(); image = null;
        background = output = foreground = sampledAlpha = [];
        sampledMask = null; samplingKey = null;
        xAxis = yAxis = new([], [], []); key = null; horizontalAlpha = [];
    }
}
