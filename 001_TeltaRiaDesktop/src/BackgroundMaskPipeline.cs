/*
 * Runs background segmentation on one worker task that only ever processes the newest submitted
 * frame. Submit stores the input in a single pending slot under a lock and signals a semaphore,
 * and the worker loop waits on it, paces its start times, takes the slot, segments, checks,
 * refines and temporally blends the mask, then passes it to the completed callback. The engine is
 * created and disposed on the worker thread. Failures outside shutdown go to the failed callback,
 * and Dispose stops input, cancels the loop and frees the semaphore and token source once the
 * worker ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace TeltaRia.Desktop;

internal sealed class BackgroundMaskPipeline : IDisposable
{
    private readonly object sync = new();
    /// <summary>
    /// Its maximum count is one, so any number of Submit calls before the worker wakes collapse
    /// into a single wakeup.
    /// </summary>
    private readonly SemaphoreSlim available = new(0, 1);
    private readonly CancellationTokenSource cancellation = new();
    private readonly Func<IBackgroundSegmentationEngine> createEngine;
    private readonly IBackgroundClock clock;
    private readonly Action<BackgroundMask, bool> completed;
    private readonly Action<Exception> failed;
    private readonly Func<ProcessingDebugCapture?>? readDebugCapture;
    private BackgroundInput? pending;
    private bool stopped;
    /// <summary>
    /// Counts inputs overwritten before the worker took them, i.e. dropped frames; it is changed
    /// and read under sync.
    /// </summary>
    internal long ReplacedInputs { get; private set; }
    internal long Inferences { get; private set; }
    internal string ProcessingDescription { get; private set; } = "";
    internal double LastRefinementMs { get; private set; }
    private readonly Task worker;

    public BackgroundMaskPipeline(Func<IBackgroundSegmentationEngine> createEngine,
        IBackgroundClock clock, Action<BackgroundMask, bool> completed, Action<Exception> failed,
        Func<ProcessingDebugCapture?>? readDebugCapture = null)
    {
        this.createEngine = createEngine;
        this.clock = clock;
        this.completed = completed;
        this.failed = failed;
        this.readDebugCapture = readDebugCapture;
        worker = Task.Run(RunAsync);
    }

    /// <summary>
    /// Overwrites rather than queues: an untaken input is dropped and counted. After Dispose the
    /// call does nothing.
    /// </summary>
    public void Submit(BackgroundInput input)
    {
        lock (sync)
        {
            if (stopped)
                return;
            if (pending is not null)
                ReplacedInputs++;
            pending = input;
            // Releasing past the maximum of one would throw SemaphoreFullException. Only Submit
            // releases, and always under sync, so this check and the Release cannot interleave
            // with another release.
            if (available.CurrentCount == 0)
                available.Release();
        }
    }

    /// <summary>
    /// The semaphore may stay signaled, so the worker can still wake, find no input and loop again.
    /// </summary>
    internal void ClearPending()
    {
        lock (sync)
            pending = null;
    }

    private async Task RunAsync()
    {
        IBackgroundSegmentationEngine? engine = null;
        BackgroundMask? previous = null;
        var refiner = new BackgroundMaskRefiner();
        // Records which phase was running so a failure can be reported with its stage.
        ProcessingDebugStage stage = ProcessingDebugStage.EngineSetup;
        try
        {
            try
            {
                engine = createEngine();
                ProcessingDescription = engine.ProcessingDescription;
                long lastStarted = 0;
                while (!cancellation.IsCancellationRequested)
                {
                    await available.WaitAsync(cancellation.Token).ConfigureAwait(false);
                    // Paces inference starts to about 66.7 ms apart when the engine is optimized
                    // and 33.3 ms otherwise, measured from the previous start. For example, if 20
                    // ms passed with a 33.3 ms target, it waits about 13.3 ms. The input is taken
                    // after the wait, so a frame submitted meanwhile replaces the older one.
                    if (lastStarted != 0)
                    {
                        var target = TimeSpan.FromMilliseconds(engine.Optimized ? 1000d / 15 : 1000d / 30);
                        var delay = target - clock.Elapsed(lastStarted, clock.Timestamp);
                        if (delay > TimeSpan.Zero)
                            await Task.Delay(delay, cancellation.Token).ConfigureAwait(false);
                    }
                    BackgroundInput? input;
                    lock (sync)
                    {
                        input = pending;
                        pending = null;
                    }
                    if (input is null)
                        continue;
                    lastStarted = clock.Timestamp;
                    stage = ProcessingDebugStage.Inference;
                    var mask = engine.Segment(input.Frame, cancellation.Token);
                    ProcessingDescription = engine.ProcessingDescription;
                    // Stops a result that finished after cancellation from being delivered; the
                    // throw lands in the cancellation catch below.
                    cancellation.Token.ThrowIfCancellationRequested();
                    // The checked product throws OverflowException for dimensions too large to
                    // multiply, and that exception is reported through failed like a size
                    // mismatch.
                    if (mask.Length != checked(engine.MaskWidth * engine.MaskHeight))
                        throw new InvalidDataException("Background inference returned an invalid mask.");
                    BackgroundAlpha.Normalize(mask);
                    var candidateDebug = readDebugCapture?.Invoke();
                    var debug = candidateDebug is { IsRunning: true } ? candidateDebug : null;
                    // Counted before refinement so the debug sample can compare raw and refined
                    // coverage.
                    int debugActivePixels = 0;
                    if (debug is not null)
                    {
                        for (int i = 0; i < mask.Length; i++)
                            if (mask[i] >= 0.5f)
                                debugActivePixels++;
                    }
                    var segmentation = new BackgroundMask(mask, engine.MaskWidth, engine.MaskHeight,
                        input.SourceEpoch, input.EffectEpoch, input.Frame.Sequence,
                        input.DecodedAt, clock.Timestamp);
                    var refinementStarted = Stopwatch.GetTimestamp();
                    stage = ProcessingDebugStage.Refinement;
                    refiner.Refine(mask, engine.MaskWidth, engine.MaskHeight, input.Frame, cancellation.Token);
                    // Blending with the previous mask happens only when both share source and
                    // effect epochs and size, so a source or effect change starts fresh.
                    if (previous is not null && previous.SourceEpoch == segmentation.SourceEpoch
                        && previous.EffectEpoch == segmentation.EffectEpoch && previous.Alpha.Length == mask.Length)
                    {
                        for (int i = 0; i < mask.Length; i++)
                        {
                            float current = float.Clamp(mask[i], 0f, 1f);
                            float delta = float.Abs(current - previous.Alpha[i]);
                            // Clamped values are always written back. Only partial values near an
                            // edge (below .15 or above .85) that moved less than 0.08 are mixed
                            // 80% current and 20% previous. For example, current 0.9 and previous
                            // 0.95 give delta 0.05 and 0.72 + 0.19 = 0.91.
                            mask[i] = current > 0f && current < 1f && delta < 0.08f && (current < .15f || current > .85f)
                                ? current * .8f + previous.Alpha[i] * .2f : current;
                        }
                    }
                    BackgroundAlpha.Normalize(mask);
                    LastRefinementMs = Stopwatch.GetElapsedTime(refinementStarted).TotalMilliseconds;
                    // Restamped after refinement, so the reported frame age includes refinement
                    // time.
                    segmentation = segmentation with { CompletedAt = clock.Timestamp };
                    previous = segmentation;
                    Inferences++;
                    if (debug is not null)
                    {
                        int active = 0;
                        double sum = 0;
                        float peak = 0;
                        for (int i = 0; i < mask.Length; i++)
                        {
                            if (mask[i] >= 0.5f) active++;
                            sum += mask[i];
                            peak = Math.Max(peak, mask[i]);
                        }
                        long markDrop;
                        // Submit increments ReplacedInputs under sync, so it is read under the
                        // same lock.
                        lock (sync) markDrop = ReplacedInputs;
                        BackgroundEngineDebugMetrics inferenceMetrics = engine.DebugMetrics;
                        debug.Record(new ProcessingDebugSample(ProcessingDebugKind.Inference,
                            Processing: BackgroundProcessing.Computer, Width: engine.MaskWidth,
                            Height: engine.MaskHeight,
                            FrameAgeMs: ProcessingDebugCapture.Number(clock.Elapsed(input.DecodedAt, segmentation.CompletedAt).TotalMilliseconds),
                            ForegroundCoverage: ProcessingDebugCapture.Number((double)active / mask.Length),
                            RawForegroundCoverage: ProcessingDebugCapture.Number((double)debugActivePixels / mask.Length),
                            MeanAlpha: ProcessingDebugCapture.Number(sum / mask.Length), MaximumAlpha: ProcessingDebugCapture.Number(peak),
                            SourceWidth: input.Frame.Width, SourceHeight: input.Frame.Height,
                            RotationDegrees: input.Frame.RotationDegrees,
                            ColorMatrix: input.Frame.ColorInfo.Resolve().Matrix,
                            ColorRange: input.Frame.ColorInfo.Resolve().NominalRange,
                            BufferMilliseconds: input.BufferMilliseconds,
                            PreprocessingMs: ProcessingDebugCapture.Number(inferenceMetrics.PreprocessingMs),
                            InferenceMs: ProcessingDebugCapture.Number(inferenceMetrics.InferenceMs),
                            RefinementMs: ProcessingDebugCapture.Number(LastRefinementMs),
                            ChairPreprocessingMs: ProcessingDebugCapture.Number(inferenceMetrics.ChairPreprocessingMs),
                            ChairInferenceMs: ProcessingDebugCapture.Number(inferenceMetrics.ChairInferenceMs),
                            ChairProvider: inferenceMetrics.ChairProvider,
                            Provider: inferenceMetrics.Provider,
                            InputProvider: inferenceMetrics.InputProvider,
                            DeviceIndex: inferenceMetrics.DeviceIndex,
                            InferenceFallback: inferenceMetrics.InferenceFallback,
                            InputFallback: inferenceMetrics.InputFallback,
                            Inferences: Inferences, ReplacedInputs: markDrop,
                            Failure: inferenceMetrics.FallbackFailure,
                            FailureHResult: inferenceMetrics.FallbackHResult));
                    }
                    // Runs on the worker thread, and the next input is not taken until this
                    // callback returns.
                    completed(segmentation, engine.Optimized);
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
            catch (Exception exception)
            {
                // After Dispose, errors are dropped without reporting.
                if (!cancellation.IsCancellationRequested)
                {
                    if (readDebugCapture?.Invoke() is { } failureDebug)
                    {
                        failureDebug.Record(new ProcessingDebugSample(ProcessingDebugKind.Anomaly,
                            Processing: BackgroundProcessing.Computer, FailureStage: stage,
                            Failure: ProcessingDebugCapture.Classify(exception), FailureHResult: exception.HResult));
                    }
                    // The loop has ended at this point, so no further masks are produced, although
                    // Submit still stores inputs because stopped is not set.
                    failed(exception);
                }
            }
        }
        finally
        {
            // Runs however the loop ends, including when createEngine itself fails and engine is
            // still null.
            engine?.Dispose();
        }
    }

    /// <summary>
    /// Exceptions from the loop are caught inside RunAsync, so cancellation ends this task
    /// normally.
    /// </summary>
    internal Task Completion => worker;

    /// <summary>
    /// Repeated calls return early. It does not wait for the worker: the semaphore and token source
    /// are disposed in a continuation after the worker ends, because the worker still waits on both
    /// until it sees the cancellation.
    /// </summary>
    public void Dispose()
    {
        lock (sync)
        {
            if (stopped)
                return;
            stopped = true;
            pending = null;
        }
        cancellation.Cancel();
        _ = worker.ContinueWith(_ =>
        {
            available.Dispose();
            cancellation.Dispose();
        }, TaskScheduler.Default);
    }
}
