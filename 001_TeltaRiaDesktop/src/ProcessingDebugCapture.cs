/*
 * Records processing diagnostics into a JSON Lines file for a bounded time and size. Callers and a
 * once-a-second process sampler push samples through Record into a bounded single-reader channel.
 * A background writer started by the constructor drains that channel, writing a Start line, one
 * line per sample and an End line with the stop reason and dropped count. A stop can come from a
 * caller, the timer, the byte budget or a write failure; the first reason wins and completes the
 * channel. Completion ends after both helper tasks finish and the finished flag is set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;

namespace TeltaRia.Desktop;

internal sealed class ProcessingDebugCapture {
    internal static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(2);
    /// <summary>
    /// 8 MiB, the upper bound the constructor accepts for a capture's byte budget.
    /// </summary>
    internal const long MaximumBytes = 8_388_608;
    /// <summary>
    /// Null fields are omitted, so values that Number turns into null never appear in the file, and
    /// enums are written by name.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };
    /// <summary>
    /// Each sample is paired with its Stopwatch timestamp at Record time, so elapsed times reflect
    /// when a sample arrived, not when it was written.
    /// </summary>
    private readonly Channel<(long Timestamp, ProcessingDebugSample Sample)> records;
    private readonly CancellationTokenSource stopping = new();
    private readonly TimeSpan duration;
    private readonly long maximumBytes;
    private readonly Func<Stream>? openStream;
    private readonly Func<StreamMetrics?>? readMetrics;
    private readonly long startedAt = Stopwatch.GetTimestamp();
    private readonly DateTimeOffset startedUtc = DateTimeOffset.UtcNow;
    private long dropped;
    /// <summary>
    /// Zero means running; any nonzero value is the ProcessingDebugStop reason, set once through
    /// Stop.
    /// </summary>
    private int stopReason;
    private int finished;
    private int failed;
    internal string FilePath { get; }
    internal bool IsRunning => Volatile.Read(ref stopReason) == 0;
    internal bool IsFinished => Volatile.Read(ref finished) != 0;
    internal bool Failed => Volatile.Read(ref failed) != 0;
    /// <summary>
    /// Rounds up and clamps at zero: with 120 s scheduled and 0.5 s elapsed this gives 119.5, so
    /// 120; once past the duration it gives 0.
    /// </summary>
    internal int RemainingSeconds => Math.Max(0, (int)Math.Ceiling((this.duration -
        Stopwatch.GetElapsedTime(this.startedAt)).TotalSeconds));
    internal Task Completion { get; }

    internal ProcessingDebugCapture(
        string directory,
        Func<StreamMetrics?>? readMetrics = null,
        TimeSpan? duration = null,
        long maximumBytes = MaximumBytes,
        int capacity = 512,
        Func<Stream>? openStream = null)
    {
        this.duration = duration ?? MaximumDuration;
        // Accepts a duration only in the range (0, 2 min].
        if (this.duration <= TimeSpan.Zero || this.duration > MaximumDuration) {
            throw new ArgumentOutOfRangeException(nameof(duration));
        }
        // Accepts a budget only between 1024 bytes and 8 MiB.
        if (maximumBytes < 1024 || maximumBytes > MaximumBytes) {
            throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        }
        this.maximumBytes = maximumBytes;
        this.openStream = openStream;
        this.readMetrics = readMetrics;
        // The UTC timestamp has one-second resolution, and the GUID keeps names distinct for
        // captures started within the same second.
        FilePath = Path.Combine(directory,
            $"processing-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
        // With FullMode Wait, TryWrite returns false instead of blocking when 512 samples (by
        // default) are queued, so Record never stalls a caller and counts the sample as dropped.
        records = Channel.CreateBounded<(long, ProcessingDebugSample)>(
            new BoundedChannelOptions(capacity) {
                SingleReader = true,
                FullMode = BoundedChannelFullMode.Wait,
                AllowSynchronousContinuations = false
            });
        // The writer starts immediately, so the file is opened and its Start line written even if
        // Record is never called.
        Completion = Task.Run(RunAsync);
    }

    internal bool Record(ProcessingDebugSample sample) {
        if (!IsRunning) return false;
        // The time limit is also checked here, so a late sample is refused even before the timer
        // task has fired.
        if (Stopwatch.GetElapsedTime(startedAt) >= duration) {
            Stop(ProcessingDebugStop.Automatic);
            return false;
        }
        if (records.Writer.TryWrite((Stopwatch.GetTimestamp(), sample))) return true;
        Interlocked.Increment(ref dropped);
        return false;
    }

    internal void Stop(ProcessingDebugStop reason = ProcessingDebugStop.Manual) {
        // Only the first caller changes the reason from zero; later calls return at once, so the
        // channel is completed and the token cancelled exactly once.
        if (Interlocked.CompareExchange(ref stopReason, (int)reason, 0) != 0) return;
        records.Writer.TryComplete();
        stopping.Cancel();
    }

    private async Task RunAsync() {
        var automatic = StopAutomaticallyAsync();
        var sampling = SampleProcessAsync();
        try {
            // An injected stream replaces the file entirely, so no directory is created for it.
            if (openStream is null) Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // CreateNew fails if the file already exists; FileShare.Read lets other readers open
            // the file while it is being written.
            using var output = openStream?.Invoke() ?? new FileStream(
                FilePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read,
                16 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            long written = 0;
            // Each value becomes one UTF-8 JSON line ending in a newline byte (10), and written
            // counts the newline too.
            async Task WriteAsync<T>(T value) {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(value, Json);
                await output.WriteAsync(bytes).ConfigureAwait(false);
                await output.WriteAsync(new byte[] { 10 }).ConfigureAwait(false);
                written += bytes.Length + 1;
            }
            await WriteAsync(new {
                Kind = "Start",
                Version = 1,
                StartedAtUtc = startedUtc,
                App = typeof(ProcessingDebugCapture).Assembly.GetName().Version?.ToString(3),
                Windows = Environment.OSVersion.Version.ToString(),
                Cores = Environment.ProcessorCount,
                ScheduledSeconds = duration.TotalSeconds
            });
            await output.FlushAsync().ConfigureAwait(false);
            long lastFlushAt = Stopwatch.GetTimestamp();
            // The loop ends once the writer is completed and the queue is drained, so samples
            // accepted before Stop are still written.
            await foreach (var (timestamp, sample) in records.Reader.ReadAllAsync().ConfigureAwait(false)) {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new {
                    ElapsedMilliseconds = Number(Stopwatch.GetElapsedTime(startedAt, timestamp).TotalMilliseconds),
                    Record = sample
                }, Json);
                // 512 bytes are kept back for the End line. Example: with a 1024-byte budget and
                // 400 bytes written, a 100-byte line needs 400+100+1+512=1013 and is written; a
                // 200-byte line needs 1113 and ends the capture.
                if (written + bytes.Length + 1 + 512 > maximumBytes) {
                    Stop(ProcessingDebugStop.ByteLimit);
                    // The exchange overwrites any reason stored by an earlier stop, so the End
                    // line reports ByteLimit whenever this break is taken.
                    Interlocked.Exchange(ref stopReason, (int)ProcessingDebugStop.ByteLimit);
                    break;
                }
                await output.WriteAsync(bytes).ConfigureAwait(false);
                await output.WriteAsync(new byte[] { 10 }).ConfigureAwait(false);
                written += bytes.Length + 1;
                // Flush about once a second and at termination.
                if (Stopwatch.GetElapsedTime(lastFlushAt) >= TimeSpan.FromSeconds(1)) {
                    await output.FlushAsync().ConfigureAwait(false);
                    lastFlushAt = Stopwatch.GetTimestamp();
                }
            }
            await WriteAsync(new {
                Kind = "End",
                ElapsedMilliseconds = Number(Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds),
                Stop = (ProcessingDebugStop)Volatile.Read(ref stopReason),
                Dropped = Interlocked.Read(ref dropped)
            });
            await output.FlushAsync().ConfigureAwait(false);
        } catch (Exception) {
            // Durable analysis is optional; failing it must not end a camera.
            Volatile.Write(ref failed, 1);
            // Stop only applies WriteFailure if nothing has stopped the capture yet; Failed is set
            // regardless.
            Stop(ProcessingDebugStop.WriteFailure);
        } finally {
            // Stop() is a no-op if already stopped and otherwise records Manual. The helper tasks
            // are awaited before the token source is disposed because both still wait on its
            // token.
            Stop(); await Task.WhenAll(automatic, sampling).ConfigureAwait(false);
            stopping.Dispose(); Volatile.Write(ref finished, 1);
        }
    }

    private async Task StopAutomaticallyAsync() {
        try {
            var delay = this.duration - Stopwatch.GetElapsedTime(startedAt);
            // Cancellation by Stop throws OperationCanceledException, which is swallowed;
            // otherwise the elapsed delay triggers an Automatic stop.
            if (delay > TimeSpan.Zero) await Task.Delay(delay, stopping.Token).ConfigureAwait(false);
            Stop(ProcessingDebugStop.Automatic);
        } catch (OperationCanceledException) {
        }
    }

    private async Task SampleProcessAsync() {
        try {
            using var current = Process.GetCurrentProcess();
            // Baselines are taken before the first delay, so each sample reports the change over
            // the last interval, not totals since process start.
            var previousCpu = current.TotalProcessorTime;
            var previousTimestamp = Stopwatch.GetTimestamp();
            var previousCollections = GC.CollectionCount(2);
            var previousPause = GC.GetTotalPauseDuration();
            var previousAllocated = GC.GetTotalAllocatedBytes();
            while (IsRunning) {
                // Cancelling the token ends the loop through the OperationCanceledException
                // handler rather than through the IsRunning check.
                await Task.Delay(TimeSpan.FromSeconds(1), stopping.Token).ConfigureAwait(false);
                current.Refresh();
                var timestamp = Stopwatch.GetTimestamp();
                var cpu = current.TotalProcessorTime;
                var collections = GC.CollectionCount(2);
                var pause = GC.GetTotalPauseDuration();
                var allocated = GC.GetTotalAllocatedBytes();
                var metrics = readMetrics?.Invoke();
                Record(new ProcessingDebugSample(
                    ProcessingDebugKind.Process,
                    CpuPercent: Number((cpu - previousCpu).TotalSeconds /
                        Stopwatch.GetElapsedTime(previousTimestamp, timestamp).TotalSeconds /
                        Environment.ProcessorCount * 100),
                    WorkingSetBytes: current.WorkingSet64,
                    ReceivedFps: Number(metrics?.ReceivedFramesPerSecond),
                    Gen2Collections: collections - previousCollections,
                    GcPauseMs: Number((pause - previousPause).TotalMilliseconds),
                    AllocatedBytesPerSecond: Number((allocated - previousAllocated) /
                        Stopwatch.GetElapsedTime(previousTimestamp, timestamp).TotalSeconds),
                    DecodedFps: Number(metrics?.DecodedFramesPerSecond),
                    DecodeMs: Number(metrics?.DecodeMilliseconds),
                    MegabitsPerSecond: Number(metrics?.MegabitsPerSecond),
                    DroppedFrames: metrics?.DroppedFrames,
                    StreamPipeline: metrics?.Pipeline,
                    StreamMetricsAgeMs: metrics is { ReportedAt: > 0 }
                        ? Number(Math.Max(0, Stopwatch.GetElapsedTime(metrics.ReportedAt).TotalMilliseconds))
                        : null));
                previousCpu = cpu; previousTimestamp = timestamp; previousCollections = collections;
                previousPause = pause; previousAllocated = allocated;
            }
        } catch (OperationCanceledException) {
        } catch (Exception error) {
            // The failure is reported as a sample, so it reaches the file only while the capture
            // is still running.
            Record(new ProcessingDebugSample(
                ProcessingDebugKind.Failure,
                FailureStage: ProcessingDebugStage.ProcessSampling,
                Failure: Classify(error),
                FailureHResult: error.HResult));
        }
    }

    internal static double? Number(double? value) {
        // Null, NaN and infinities (for example from a zero-length interval) become null, and
        // other values are rounded to three decimals, e.g. 12.34567 becomes 12.346.
        return value is { } number && double.IsFinite(number) ? Math.Round(number, 3) : null;
    }

    internal static ProcessingDebugFailure Classify(Exception error) {
        return error switch {
            FileNotFoundException or DirectoryNotFoundException => ProcessingDebugFailure.MissingFile,
            DllNotFoundException or EntryPointNotFoundException => ProcessingDebugFailure.MissingNativeLibrary,
            InvalidDataException => ProcessingDebugFailure.InvalidData,
            UnauthorizedAccessException => ProcessingDebugFailure.Unauthorized,
            OperationCanceledException => ProcessingDebugFailure.Canceled,
            OnnxRuntimeException or System.Runtime.InteropServices.COMException or InvalidCastException
                => ProcessingDebugFailure.NativeRuntime,
            IOException => ProcessingDebugFailure.Io,
            _ => ProcessingDebugFailure.Unknown
        };
    }
}
