/*
 * Runs the person-segmentation model with ONNX Runtime. Construction validates the manifest and
 * the model's SHA-256, then turns telemetry off through the native API. It next opens a DirectML
 * session on a calibrated or default GPU, falling back to a CPU session on load failures. Each
 * Segment call fills one reused input tensor, on the GPU when enabled or by CPU bilinear
 * resampling of the rotated NV12 frame, then runs the session and returns the normalized mask. A
 * GPU preprocessing failure switches the instance to CPU input permanently, and Dispose ends
 * pending profiling before releasing the preprocessor and session.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

/// <summary>
/// Process-wide one-shot guard: the lock serializes callers, and disabled is set only after
/// success, so a failed attempt is retried by the next call.
/// </summary>
internal static class BackgroundRuntimePrivacy
{
    private static readonly object Sync = new();
    private static bool disabled;

    [DllImport("onnxruntime", CallingConvention = CallingConvention.Winapi, ExactSpelling = true)]
    private static extern nint OrtGetApiBase();

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint GetVersion();

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint GetApi(uint version);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint DisableTelemetry(nint environment);

    public static void DisableBeforeEnvironment()
    {
        lock (Sync)
        {
            if (disabled)
            {
                return;
            }
            // The base table holds GetApi in its first pointer slot and the version query in its
            // second. The version must equal the audited string before any other native call.
            nint api = OrtGetApiBase();
            string? version = Marshal.PtrToStringAnsi(
                Marshal.GetDelegateForFunctionPointer<GetVersion>(
                    Marshal.ReadIntPtr(api, IntPtr.Size)).Invoke());
            if (version != "1.24.4")
            {
                throw new InvalidOperationException(
                    "The installed background runtime version does not match its privacy audit. Repair the TeltaRia installation.");
            }
            // Asks GetApi for table version 24; a zero pointer means the loaded library cannot
            // supply it.
            nint apiInstance = Marshal.GetDelegateForFunctionPointer<GetApi>(
                Marshal.ReadIntPtr(api)).Invoke(24);
            if (apiInstance == IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "The installed background runtime API is incompatible.");
            }
            // The function in the seventh pointer slot of that table is called as DisableTelemetry
            // with a null environment; any non-zero return is an error status.
            nint error = Marshal.GetDelegateForFunctionPointer<DisableTelemetry>(
                Marshal.ReadIntPtr(apiInstance, 6 * IntPtr.Size)).Invoke(IntPtr.Zero);
            if (error != IntPtr.Zero)
            {
                throw new InvalidOperationException(
                    "Background runtime telemetry could not be disabled.");
            }
            disabled = true;
        }
    }
}

internal sealed class OnnxBackgroundSegmentationEngine : IBackgroundSegmentationEngine
{
    private readonly InferenceSession session;
    private readonly BackgroundModelManifest manifest;
    private readonly DenseTensor<float> input;
    private readonly NamedOnnxValue[] inputs;
    private readonly bool profilingEnabled;
    private readonly bool gpuInput;
    private readonly Func<GpuBackgroundPreprocessor> createGpuInput;
    private GpuBackgroundPreprocessor? gpuPreprocessor;
    private bool gpuInputFailed;
    private bool inferenceFallback;
    private ProcessingDebugFailure? fallbackFailure;
    private int? fallbackHResult;
    private string processorDescription = "";

    public bool Optimized { get; }
    /// <summary>
    /// The manifest shape is NHWC, so index 2 is width and index 1 is height.
    /// </summary>
    public int MaskWidth => manifest.InputShape[2];
    public int MaskHeight => manifest.InputShape[1];
    internal string PreprocessingMode { get; private set; } = "CPU input";
    internal double LastPreprocessingMs { get; private set; }
    internal double LastInferenceMs { get; private set; }
    internal string? ProfileFile { get; private set; }

    public string ProcessingDescription =>
        processorDescription +
        (gpuInput ? " · " + PreprocessingMode : "");

    internal int? DeviceId { get; private set; }
    internal BackgroundDeviceCalibration.Selection? Calibration { get; }

    /// <summary>
    /// Optimized means a CPU session, reported as OpenCV. Preprocessing reports Direct3D11 only
    /// while GPU input is enabled and has not failed.
    /// </summary>
    public BackgroundEngineDebugMetrics DebugMetrics =>
        new(
            Optimized
                ? ProcessingDebugProvider.OpenCV
                : ProcessingDebugProvider.DirectML,
            gpuInput && !gpuInputFailed
                ? ProcessingDebugProvider.Direct3D11
                : ProcessingDebugProvider.OpenCV,
            DeviceId,
            LastPreprocessingMs,
            LastInferenceMs,
            inferenceFallback,
            gpuInputFailed,
            fallbackFailure,
            fallbackHResult);

    public OnnxBackgroundSegmentationEngine(
        string? effectsDirectory = null,
        bool forceCpu = false,
        string? profilePrefix = null,
        string manifestFile = "selfie-segmentation.manifest.json",
        string outputSemantics = "person_probability",
        bool calibrate = false,
        bool gpuPreprocessing = false,
        Func<GpuBackgroundPreprocessor>? createGpuInput = null)
    {
        gpuInput = gpuPreprocessing;
        // The factory runs lazily on the first GPU Segment call, so construction never touches
        // Direct3D.
        this.createGpuInput = createGpuInput ?? (() => new GpuBackgroundPreprocessor());
        profilingEnabled = profilePrefix is not null;
        string directory = effectsDirectory ??
            Path.Combine(AppContext.BaseDirectory, "effects");
        string manifestJson = File.ReadAllText(Path.Combine(directory, manifestFile));
        manifest = JsonSerializer.Deserialize<BackgroundModelManifest>(
            manifestJson,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ??
            throw new InvalidDataException("The background model manifest is missing.");
        manifest.Validate(outputSemantics);
        string model = Path.Combine(directory, manifest.ModelFile);
        using (FileStream stream = File.OpenRead(model))
        {
            // ToHexString yields uppercase, so the comparison ignores case. The file is hashed
            // before any session loads it.
            string actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!actual.Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "The installed background model failed its integrity check. Repair the TeltaRia installation.");
            }
        }
        // Runs before OrtEnv.Instance(), so the environment is created with telemetry already off.
        BackgroundRuntimePrivacy.DisableBeforeEnvironment();
        OrtEnv.Instance().DisableTelemetryEvents();
        // Calibration uses Options(null), so its trial sessions are never profiled.
        if (calibrate && !forceCpu)
        {
            Calibration = BackgroundDeviceCalibration.Select(
                model, manifest, () => Options(null));
        }
        // True when Calibration is null or chose a device. A calibration that chose no device goes
        // to the CPU branch; without calibration the device defaults to 0.
        if (!forceCpu && Calibration?.DeviceId.HasValue != false)
        {
            DeviceId = Calibration?.DeviceId ?? 0;
            try
            {
                using SessionOptions options = Options(profilePrefix);
                options.AppendExecutionProvider_DML(DeviceId.Value);
                session = new(model, options);
            }
            catch (Exception ex) when (
                ex is OnnxRuntimeException or DllNotFoundException or EntryPointNotFoundException)
            {
                // Only runtime, missing-DLL and entry-point errors fall back. The cause is kept
                // for DebugMetrics, and a plain CPU session replaces DirectML with DeviceId
                // cleared.
                inferenceFallback = true;
                fallbackFailure = ProcessingDebugCapture.Classify(ex);
                fallbackHResult = ex.HResult;
                using SessionOptions options = Options(profilePrefix);
                session = new(model, options);
                Optimized = true;
                DeviceId = null;
            }
        }
        else
        {
            using SessionOptions options = Options(profilePrefix);
            session = new(model, options);
            Optimized = true;
        }
        // The calibrated label is used when the session's device equals the calibrated choice,
        // including both being null. Otherwise a DirectML session shows "GPU n", and CPU shows
        // "CPU" when forced or "CPU fallback" when not.
        processorDescription = Calibration is not null && Calibration.DeviceId == DeviceId
            ? $"{Calibration.Name} · calibrated {Calibration.MedianMs:0.0} ms"
            : !Optimized ? $"GPU {DeviceId}" : forceCpu ? "CPU" : "CPU fallback";
        // Checks the loaded graph against the manifest. The session is disposed here because a
        // throwing constructor leaves no object whose Dispose could run.
        if (!session.InputMetadata.TryGetValue(manifest.InputName, out NodeMetadata? input) ||
            !input.Dimensions.SequenceEqual(manifest.InputShape) ||
            !session.OutputMetadata.ContainsKey(manifest.OutputName))
        {
            session.Dispose();
            throw new InvalidDataException(
                "The installed background model tensors do not match its manifest.");
        }
        // The tensor and its NamedOnnxValue are created once, so every Run reads whatever Segment
        // last wrote into this buffer.
        this.input = new DenseTensor<float>(manifest.InputShape);
        inputs = [NamedOnnxValue.CreateFromTensor(manifest.InputName, this.input)];
    }

    /// <summary>
    /// Single-threaded sequential execution without spinning keeps inference from busy-waiting on
    /// cores. Profiling is enabled only when a prefix is given.
    /// </summary>
    private static SessionOptions Options(string? profilePrefix)
    {
        SessionOptions options = new()
        {
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            EnableMemoryPattern = false,
            IntraOpNumThreads = 1,
            InterOpNumThreads = 1,
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR
        };
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
        options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
        if (profilePrefix is not null)
        {
            options.ProfileOutputPathPrefix = profilePrefix;
            options.EnableProfiling = true;
        }
        return options;
    }

    public float[] Segment(DecodedVideoFrame frame, CancellationToken cancellationToken)
    {
        // This timestamp covers both GPU and CPU preprocessing, including a failed GPU attempt.
        long preprocessingStopwatch = Stopwatch.GetTimestamp();
        cancellationToken.ThrowIfCancellationRequested();
        bool filled = false;
        if (gpuInput && !gpuInputFailed)
        {
            try
            {
                gpuPreprocessor ??= createGpuInput();
                gpuPreprocessor.Fill(frame, MaskWidth, MaskHeight, input.Buffer.Span);
                filled = true;
                PreprocessingMode = "GPU input";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                fallbackFailure = ProcessingDebugCapture.Classify(ex);
                fallbackHResult = ex.HResult;
                gpuPreprocessor?.Dispose();
                gpuPreprocessor = null;
                gpuInputFailed = true;
                PreprocessingMode = "CPU input fallback: " + ex.Message;
            }
        }
        if (!filled)
        {
            FillCpuInput(
                frame, MaskWidth, MaskHeight, input.Buffer.Span, cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        LastPreprocessingMs = Stopwatch.GetElapsedTime(preprocessingStopwatch).TotalMilliseconds;
        long inferenceStopwatch = Stopwatch.GetTimestamp();
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results =
            session.Run(inputs, [manifest.OutputName]);
        // Single() holds because only manifest.OutputName is requested.
        Tensor<float> mask = results.Single().AsTensor<float>();
        if (!mask.Dimensions.SequenceEqual(manifest.OutputShape))
        {
            throw new InvalidDataException(
                "The background model produced an invalid mask shape.");
        }
        // ToArray copies the mask out before the results collection is disposed.
        float[] alpha = mask.ToArray();
        BackgroundAlpha.Normalize(alpha);
        // Inference time includes the copy and normalization.
        LastInferenceMs = Stopwatch.GetElapsedTime(inferenceStopwatch).TotalMilliseconds;
        return alpha;
    }

    /// <summary>
    /// Bilinear-resamples the frame as it appears after rotation into an NHWC RGB tensor with
    /// values in 0..1.
    /// </summary>
    internal static void FillCpuInput(
        DecodedVideoFrame frame,
        int width,
        int height,
        Span<float> tensor,
        CancellationToken cancellationToken)
    {
        if (width < 1 || height < 1 || tensor.Length != checked(width * height * 3))
        {
            throw new ArgumentException(
                "Model input must match its RGB tensor dimensions.");
        }
        // Rotation by 90 or 270 swaps the axes: a 1280x720 frame rotated 90 becomes 720 wide and
        // 1280 high.
        int orientedWidth = frame.RotationDegrees is 90 or 270
            ? frame.Height : frame.Width;
        int orientedHeight = frame.RotationDegrees is 90 or 270
            ? frame.Width : frame.Height;
        VideoColorConverter.RgbCoefficients coefficients =
            VideoColorConverter.GetRgbCoefficients(frame.ColorInfo);

        (byte Red, byte Green, byte Blue) Sample(int ox, int oy)
        {
            (int x, int y) = BackgroundGeometry.Unoriented(
                ox, oy, frame.Width, frame.Height, frame.RotationDegrees);
            // BackgroundGeometry.Unoriented maps oriented coordinates back to stored pixels. The
            // UV index uses half of y and the even x of the pair.
            int yIndex = y * frame.Width + x;
            int uvIndex = frame.Width * frame.Height +
                (y / 2) * frame.Width + (x & ~1);
            // Outputs arrive as blue, green, red and are returned reordered as red, green, blue.
            coefficients.ConvertPixel(
                frame.Nv12[yIndex],
                frame.Nv12[uvIndex],
                frame.Nv12[uvIndex + 1],
                out byte blue,
                out byte green,
                out byte red);
            return (red, green, blue);
        }

        for (int y = 0; y < height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Pixel centres are mapped and clamped to the edges. Example: 720 source rows into 256
            // gives y=0 → 0.5*720/256 - 0.5 = 0.90625.
            double sourceY = Math.Clamp(
                (y + 0.5) * orientedHeight / height - 0.5,
                0,
                orientedHeight - 1);
            for (int x = 0; x < width; x++)
            {
                double sourceX = Math.Clamp(
                    (x + 0.5) * orientedWidth / width - 0.5,
                    0,
                    orientedWidth - 1);
                int x0 = (int)sourceX;
                int y0 = (int)sourceY;
                // At the last row or column the neighbour clamps to itself, so edge pixels repeat
                // instead of reading past the plane.
                int x1 = Math.Min(orientedWidth - 1, x0 + 1);
                int y1 = Math.Min(orientedHeight - 1, y0 + 1);
                float fx = (float)(sourceX - x0);
                float fy = (float)(sourceY - y0);
                var c00 = Sample(x0, y0);
                var c10 = Sample(x1, y0);
                var c01 = Sample(x0, y1);
                var c11 = Sample(x1, y1);
                int target = (y * width + x) * 3;
                tensor[target] = Lerp(c00.Red, c10.Red, c01.Red, c11.Red, fx, fy) / 255f;
                tensor[target + 1] = Lerp(c00.Green, c10.Green, c01.Green, c11.Green, fx, fy) / 255f;
                tensor[target + 2] = Lerp(c00.Blue, c10.Blue, c01.Blue, c11.Blue, fx, fy) / 255f;
            }
        }

        // a and b are the top pair and c and d the bottom pair, blended by x first and then by y.
        static float Lerp(float a, float b, float c, float d, float x, float y) =>
            (a + (b - a) * x) * (1 - y) + (c + (d - c) * x) * y;
    }

    public void Dispose()
    {
        // The nested finally blocks dispose the session even when ending profiling or disposing
        // the preprocessor throws.
        try
        {
            // A null ProfileFile means profiling has not ended yet, so the profile is written at
            // most once.
            if (profilingEnabled && ProfileFile is null)
                EndProfiling();
        }
        finally
        {
            try
            {
                gpuPreprocessor?.Dispose();
            }
            finally
            {
                session.Dispose();
            }
        }
    }

    /// <summary>
    /// ??= caches the path, so repeated calls return the first result without asking the session
    /// again.
    /// </summary>
    internal string EndProfiling() => ProfileFile ??= session.EndProfiling();
}
