/*
 * Picks the ONNX Runtime execution device for a background model by timing it on the CPU and on up
 * to four DXGI adapters through DirectML, and caches the pick per model identity. Select goes
 * through GetOrAdd, which builds a key from the manifest and runs Calibrate only on a cache miss,
 * all under one lock. Calibrate feeds a synthetic input and measures the CPU first, because the
 * CPU output becomes the reference mask. It then measures each adapter from EnumerateAdapters and
 * compares that adapter's output with the reference. SelectBest turns every probe, including
 * recorded failures, into the final Selection.
 */
namespace TeltaRia.Desktop;

using System.Diagnostics;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

internal static class BackgroundDeviceCalibration
{
    private static readonly object sync = new();
    /// <summary>
    /// Keyed by model identity and tensor contract, so one process calibrates each distinct model
    /// at most once until ClearCache.
    /// </summary>
    private static readonly Dictionary<string, Selection> cache = new(StringComparer.Ordinal);

    internal static Selection Select(
        string modelPath,
        BackgroundModelManifest manifest,
        Func<SessionOptions> createOptions)
    {
        return GetOrAdd(
            manifest,
            () => Calibrate(modelPath, manifest, createOptions));
    }

    internal static Selection GetOrAdd(
        BackgroundModelManifest manifest,
        Func<Selection> calibrate)
    {
        // Example key: "<sha>:input:1x256x256x3:mask:1x256x256x1". The hash is lowercased so that
        // a differently cased digest of the same model still hits the cache.
        var key = $"{manifest.Sha256.ToLowerInvariant()}:{
            manifest.InputName}:{
            string.Join('x', manifest.InputShape)}:{
            manifest.OutputName}:{
            string.Join('x', manifest.OutputShape)}";
        // The lock is held while calibrate runs, so concurrent callers wait for the first
        // calibration instead of repeating it. If calibrate throws, nothing is added and the next
        // call tries again.
        lock (sync)
        {
            if (cache.TryGetValue(key, out var selection))
            {
                return selection;
            }
            selection = calibrate();
            cache.Add(key, selection);
            return selection;
        }
    }

    internal static void ClearCache()
    {
        lock (sync)
        {
            cache.Clear();
        }
    }

    private static Selection Calibrate(
        string modelPath,
        BackgroundModelManifest manifest,
        Func<SessionOptions> createOptions)
    {
        // The fill loops treat the shape as batch, height, width and 3 channels last, writing one
        // deterministic pattern so every device sees identical input.
        var input = new DenseTensor<float>(manifest.InputShape);
        var span = input.Buffer.Span;
        var width = manifest.InputShape[2];
        var height = manifest.InputShape[1];
        for (var row = 0; row < height; ++row)
        {
            for (var column = 0; column < width; ++column)
            {
                for (var channel = 0; channel < 3; ++channel)
                {
                    // The modulo is applied before the division, giving values from 0 to 1. For
                    // example, row 0, column 1, channel 2 gives (37 + 106) % 251 = 143, and 143 /
                    // 250 = 0.572.
                    span[((row * width) + column) * 3 + channel] =
                        ((column * 37) + (row * 17) + (channel * 53)) % 251 / 250f;
                }
            }
        }
        var inputs = new[]
        {
            NamedOnnxValue.CreateFromTensor(manifest.InputName, input),
        };
        var probes = new List<Probe>();
        // This stays empty until the CPU probe finishes. Adapter probes compare against it, so the
        // CPU must be measured first.
        var reference = Array.Empty<float>();

        // Builds a fresh session for one device. It runs one untimed warmup and then three timed
        // passes, and returns the median wall time and median CPU time.
        Probe Measure(
            int? deviceId,
            string name,
            out float[] warmup)
        {
            using var options = createOptions();
            // A null deviceId leaves the options as createOptions built them, which is the CPU
            // probe. Any other value is passed to DirectML as the adapter's DXGI enumeration
            // index.
            if (deviceId is { } selectedDevice)
            {
                options.AppendExecutionProvider_DML(selectedDevice);
            }
            using var session = new InferenceSession(modelPath, options);
            if (!session.InputMetadata.TryGetValue(
                    manifest.InputName,
                    out var actual)
                || !actual.Dimensions.SequenceEqual(manifest.InputShape))
            {
                throw new InvalidDataException(
                    "The calibrated model input does not match the selected shape.");
            }
            using var process = Process.GetCurrentProcess();

            float[] Run(out double elapsedMs, out double cpuMs)
            {
                // The process CPU time covers every thread in the process, so the CPU probe's own
                // compute is counted while a GPU probe mostly counts submission overhead.
                var cpuBefore = process.TotalProcessorTime;
                var stopwatch = Stopwatch.GetTimestamp();
                using var outputs = session.Run(
                    inputs,
                    [manifest.OutputName]);
                var tensor = outputs.Single().AsTensor<float>();
                if (!tensor.Dimensions.SequenceEqual(manifest.OutputShape))
                {
                    throw new InvalidDataException(
                        "The calibrated model returned a different mask shape.");
                }
                // The copy happens before the stopwatch is read, so the output transfer is part of
                // the elapsed time.
                var result = tensor.ToArray();
                elapsedMs = Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds;
                cpuMs = (process.TotalProcessorTime
                    - cpuBefore).TotalMilliseconds;
                if (result.Any(value => !float.IsFinite(value)))
                {
                    throw new InvalidDataException(
                        "The calibrated model returned non-finite mask values.");
                }
                return result;
            }

            warmup = Run(out _, out _);
            if (deviceId is not null)
            {
                // A GPU result must match the CPU reference from its first run. Otherwise a device
                // that computes wrong masks could still win on speed.
                ValidateOutput(warmup, reference);
            }
            var times = new double[3];
            var cpuTimes = new double[3];
            for (var pass = 0; pass < times.Length; ++pass)
            {
                ValidateOutput(
                    Run(out times[pass], out cpuTimes[pass]),
                    deviceId is null ? warmup : reference);
            }
            // The two arrays are sorted separately, so element 1 is each median on its own. The
            // wall and CPU medians can come from different passes. For example, times 4, 2, 3 sort
            // to 2, 3, 4, giving a median of 3.
            Array.Sort(times);
            Array.Sort(cpuTimes);
            return new(deviceId, name, times[1], cpuTimes[1]);
        }

        try
        {
            var result = Measure(null, "CPU", out var cpuWarmup);
            reference = cpuWarmup;
            probes.Add(result);
        }
        catch (Exception error)
        {
            // Without a CPU reference no adapter can be validated, so a CPU failure aborts
            // calibration rather than being recorded.
            throw new InvalidDataException(
                "Background calibration could not establish a valid CPU reference: "
                + error.Message,
                error);
        }

        foreach (var adapter in EnumerateAdapters(probes))
        {
            try
            {
                probes.Add(
                    Measure(adapter.Index, adapter.Name, out _));
            }
            catch (Exception error)
            {
                // Zero timings make Succeeded false, so a failed adapter stays in the report but
                // can never be chosen.
                probes.Add(new(adapter.Index, adapter.Name, 0, 0, error.Message));
            }
        }
        return SelectBest(probes);
    }

    internal static Selection SelectBest(
        IReadOnlyList<Probe> probes)
    {
        var valid = probes.Where(probe => probe.Succeeded).ToArray();
        if (valid.Length == 0)
        {
            throw new InvalidDataException(
                "No background calibration probe completed correctly. "
                + string.Join("; ", probes.Select(p => p.Name + ": " + p.Failure)));
        }
        // Any probe within 10% of the fastest counts as equally fast. Among those, the one with
        // the least CPU time wins. For example, a CPU at 10.5 ms wall and 40 ms CPU loses to a GPU
        // at 10 ms wall and 5 ms CPU.
        var fastest = valid.Min(probe => probe.MedianMs);
        var best = valid
            .Where(probe => probe.MedianMs <= fastest * 1.1)
            .OrderBy(probe => probe.CpuMs)
            .ThenBy(probe => probe.MedianMs)
            .ThenBy(probe => probe.DeviceId ?? -1)
            .First();
        // The Selection carries every probe, failures included, so the reasons for rejecting each
        // device remain available.
        return new(best.DeviceId, best.Name, best.MedianMs, best.CpuMs,
            Array.AsReadOnly(probes.ToArray()));
    }

    internal static void ValidateOutput(
        ReadOnlySpan<float> output, ReadOnlySpan<float> reference)
    {
        // An empty output is rejected because it would divide by zero when the mean is computed.
        if (output.Length != reference.Length || output.IsEmpty)
        {
            throw new InvalidDataException(
                "The calibrated model returned a different mask shape.");
        }
        double difference = 0;
        double maximum = 0;
        for (var index = 0; index < output.Length; ++index)
        {
            if (!float.IsFinite(output[index])
                || !float.IsFinite(reference[index]))
            {
                throw new InvalidDataException(
                    "The calibrated model returned non-finite mask values.");
            }
            var delta = Math.Abs(
                (double)output[index] - reference[index]);
            maximum = Math.Max(maximum, delta);
            difference += delta;
        }
        var mean = difference / output.Length;
        // Both limits must hold. For example, a single element off by 0.002 fails the maximum
        // limit even when the mean is tiny.
        if (maximum > .001 || mean > .0001)
        {
            throw new InvalidDataException(
                $"The calibrated output differs from CPU "
                + $"(maximum {maximum:G4}, mean {mean:G4}).");
        }
    }

    private static List<(int Index, string Name)> EnumerateAdapters(
        List<Probe> probes)
    {
        const uint basicRenderAdapter = 0x2;
        var result = new List<(int Index, string Name)>();
        try
        {
            using var factory = DirectN.DXGIFunctions.CreateDXGIFactory1();
            // At most 32 indices are scanned, and scanning stops once four usable adapters are
            // collected.
            for (uint index = 0; index < 32 && result.Count < 4; ++index)
            {
                DirectN.IDXGIAdapter1? rawAdapter = null;
                var status = factory.Object.EnumAdapters1(index, out rawAdapter);
                // This status ends enumeration normally, without recording a failure.
                if (status.UValue == 0x887A0002u)
                {
                    break;
                }
                if (status.IsError)
                {
                    probes.Add(new(
                        (int)index,
                        $"DXGI adapter {index}",
                        0,
                        0,
                        status.ToString()));
                    break;
                }
                using var adapter = new DirectN.ComObject<DirectN.IDXGIAdapter1>(rawAdapter!);
                try
                {
                    var description = default(DirectN.DXGI_ADAPTER_DESC1);
                    adapter.Object.GetDesc1(out description).ThrowOnError(true);
                    // Adapters carrying the basicRenderAdapter flag are skipped and are not
                    // reported as failures.
                    if ((description.Flags & basicRenderAdapter) != 0)
                    {
                        continue;
                    }
                    result.Add((
                        (int)index,
                        description.Description.Trim('\0', ' ')));
                }
                catch (Exception error)
                {
                    probes.Add(new(
                        (int)index,
                        $"DXGI adapter {index}",
                        0,
                        0,
                        error.Message));
                }
            }
        }
        catch (Exception error)
        {
            probes.Add(new(null, "DXGI adapter enumeration", 0, 0, error.Message));
        }
        return result;
    }

    internal sealed record Probe(
        int? DeviceId,
        string Name,
        double MedianMs,
        double CpuMs,
        string? Failure = null)
    {
        /// <summary>
        /// A probe counts as successful only with no failure message, a finite positive median wall
        /// time and a finite non-negative CPU time.
        /// </summary>
        internal bool Succeeded => this.Failure is null
            && double.IsFinite(this.MedianMs)
            && this.MedianMs > 0
            && double.IsFinite(this.CpuMs)
            && this.CpuMs >= 0;
    }

    internal sealed record Selection(
        int? DeviceId,
        string Name,
        double MedianMs,
        double CpuMs,
        IReadOnlyList<Probe> Probes);
}
