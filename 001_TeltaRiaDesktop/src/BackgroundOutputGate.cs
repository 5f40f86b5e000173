/*
 * Decides, for each outgoing camera frame, whether background replacement can be shown. An
 * asynchronous mask pipeline segments submitted frames, and a composition uses a mask only if it
 * carries the current source and effect epochs and is at most 150 ms old; otherwise it briefly
 * repeats the last healthy composed scene, or composes without a mask. State is guarded by sync,
 * while compositionSync serializes whole compositions and configuration changes, and code taking
 * both takes compositionSync first. Every change of source, settings, view or lifecycle bumps an
 * epoch or generation counter, so work that snapshotted the old values is discarded when it
 * returns. With a nonzero buffer, QueueBufferedFrame queues and submits frames,
 * TryTakeDueBufferedFrame hands out the newest frame that has waited long enough, and
 * ComposeBufferedFrame or ComposeBufferedSafety composes it.
 */
using System.Drawing;

using TeltaRia.Video;

namespace TeltaRia.Desktop;

/// <summary>
/// Supplies the current background mask to the one final output composition.
/// Cancelled or retiring work can only touch private state, so its belated
/// completion cannot respawn the running worker.
/// </summary>
internal sealed class BackgroundOutputGate : IDisposable {
    /// <summary>Retained source, camera preview, and optional projection buffers.</summary>
    private sealed record PreviewComposition(
        DecodedVideoFrame Source,
        DecodedVideoFrame Camera,
        BackgroundMask? Mask,
        long? BridgeComposedAt,
        long SourceEpoch,
        long EffectEpoch,
        long ConfigurationEpoch,
        long PreviewGeneration,
        bool InputGapHold);

    /// <summary>Minimal currency material retained with a projection.</summary>
    private sealed record PreviewTicket(
        long? MaskDecodedAt,
        long? BridgeComposedAt,
        long SourceEpoch,
        long EffectEpoch,
        long ConfigurationEpoch,
        long PreviewGeneration,
        bool InputGapHold);

    /// <summary>
    /// A mask counts as fresh only when its age is between zero and 150 ms inclusive; the same
    /// bound decides which inputs may be submitted and when an input is old enough to start an
    /// input-gap hold.
    /// </summary>
    internal static readonly TimeSpan MaximumMaskAge = TimeSpan.FromMilliseconds(150);
    /// <summary>
    /// Longest age of the last healthy scene that may stand in for a stale mask without a hold, and
    /// the spacing between buffered inputs above which a gap is recorded.
    /// </summary>
    internal static readonly TimeSpan MaximumSceneBridgeAge = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Longest age of the last healthy scene while an input-gap hold is active.
    /// </summary>
    internal static readonly TimeSpan MaximumInputGapHoldAge = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Capacity of the buffered frame queue; the remembered mask list keeps one more entry, five in
    /// all.
    /// </summary>
    internal const int MaximumBufferedFrames = 4;
    /// <summary>
    /// Guards every mutable field below; worker callbacks and the status and diagnostic properties
    /// take only this lock.
    /// </summary>
    private readonly object sync = new();
    /// <summary>
    /// Held for a whole composition, wide-preview render or configuration change, so the compositor
    /// is never reconfigured in the middle of a Compose call.
    /// </summary>
    private readonly object compositionSync = new();
    private readonly BackgroundCompositor compositor = new();
    /// <summary>
    /// Frames waiting for their buffer delay, oldest first.
    /// </summary>
    private readonly Queue<BufferedBackgroundFrame> bufferedFrames = new();
    /// <summary>
    /// Recent masks, kept only while buffering, so a delayed frame can be matched with a mask
    /// computed for it or for an earlier frame.
    /// </summary>
    private readonly List<BackgroundMask> bufferedMasks = new(MaximumBufferedFrames + 1);
    private readonly IBackgroundClock clock;
    private readonly Func<IBackgroundSegmentationEngine> createEngine;
    private readonly Func<ProcessingDebugCapture>? readDebugCapture;
    /// <summary>
    /// Summary of the last output decision, rebuilt by RecordDebugOutput on every composition.
    /// </summary>
    private BackgroundOutputDiagnostic? lastOutputDiagnostic;
    /// <summary>
    /// The running segmentation worker, or null when stopped; retiringWorker holds the completion
    /// of the last stopped one, and StartWorker waits for it.
    /// </summary>
    private BackgroundMaskPipeline? pipeline;
    private Task? retiringWorker;
    /// <summary>
    /// Newest accepted mask; cleared on source invalidation, on failure and when it is found stale.
    /// </summary>
    private BackgroundMask? latest;
    /// <summary>
    /// Double buffer for the last healthy scene: a successful composition is copied into
    /// nextScenePixels and then swapped in, so a failed composition never overwrites the pixels
    /// lastHealthyScene points at.
    /// </summary>
    private byte[] scenePixels = [];
    private byte[] nextScenePixels = [];
    /// <summary>
    /// Last output composed with a fresh mask, its time, and whether it is currently being held
    /// across an input gap.
    /// </summary>
    private DecodedVideoFrame? lastHealthyScene;
    private long lastHealthyCompositionAt;
    private bool inputGapHoldActive;
    /// <summary>
    /// Newest (sequence, decode time) seen by the direct path, used to measure the gap to the next
    /// input.
    /// </summary>
    private (long Sequence, long DecodedAt)? lastObservedInput;
    /// <summary>
    /// sceneView is the view the healthy scene was composed with; previewView is the view of the
    /// latest composition, checked by wide previews.
    /// </summary>
    private (double Zoom, double FocusX, double FocusY)? sceneView;
    private (double Zoom, double FocusX, double FocusY)? previewView;
    /// <summary>
    /// Bumped on view changes, scene-bridge invalidation and the end of an input-gap hold; previews
    /// carry it and go stale once it moves.
    /// </summary>
    private long previewGeneration;
    private PreviewComposition? previewComposition;
    private string processingDescription = "";
    private BackgroundStatus status = new(BackgroundState.Off, "Background is off");
    /// <summary>
    /// demand and paused gate processing together with enabled; the chair, CPU, calibration and
    /// composition flags are read by the default engine factory each time a worker starts.
    /// </summary>
    private bool enabled, demand, paused, assetReady, disposed, keepChair, calibrateAcceleration, gpuComposition, forceCpu, automaticComposition, compositionCalibrationInvalidated;
    /// <summary>
    /// Zero disables the buffered path; QueueBufferedFrame then returns false for every frame.
    /// </summary>
    private int bufferMilliseconds;
    /// <summary>
    /// bufferGeneration is bumped by every buffer clear so frames taken earlier no longer pass
    /// BufferedFrameIsCurrentLocked; latestBufferedInputAt is the decode time of the newest
    /// buffered input.
    /// </summary>
    private long bufferGeneration, bufferedFrameDrops, latestBufferedInputAt;
    /// <summary>
    /// bufferedInputGap is set from decode times only, so its Sequence field carries the earlier
    /// input's decode timestamp, which ComposeBufferedFrame passes on as the interrupted input.
    /// </summary>
    private (long Sequence, long DecodedAt)? lastBufferedInput, bufferedInputGap;
    private (double Zoom, double FocusX, double FocusY)? bufferedView;
    /// <summary>
    /// Last buffered frame actually composed; ComposeBufferedSafety composes it again while it
    /// stays current.
    /// </summary>
    private BufferedBackgroundFrame? presentedBufferedFrame;
    private bool bufferedOutputInitialized;
    private BackgroundQuality quality = BackgroundQuality.Balanced;
    /// <summary>
    /// preparingAt starts the 10-second preparation deadline, failedAt times the restart backoff,
    /// and activeAt marks the latest switch to Active for resetting restartAttempts.
    /// </summary>
    private long sourceEpoch, effectEpoch, configurationEpoch, preparingAt, failedAt, activeAt;
    private int restartAttempts;
    /// <summary>
    /// Width, height, rotation and resolved colour of the current source; any difference on a new
    /// frame invalidates the source.
    /// </summary>
    private (int Width, int Height, int Rotation, VideoColorInfo Color)? sourceContract;
    internal int BufferMilliseconds { get { lock (sync) return bufferMilliseconds; } }
    internal int BufferedFrameCount { get { lock (sync) return bufferedFrames.Count; } }
    internal long BufferedFrameDrops { get { lock (sync) return bufferedFrameDrops; } }

    /// <summary>
    /// Changing the delay invalidates the source, emptying the queue and remembered masks, and
    /// restarts the preparation deadline while processing is wanted; an unchanged value does
    /// nothing.
    /// </summary>
    private void ConfigureBuffer(int milliseconds) {
        lock (compositionSync) lock (sync) {
            if (disposed || bufferMilliseconds == milliseconds) return;
            bufferMilliseconds = milliseconds;
            InvalidateSourceLocked();
            if (enabled && demand && !paused && status.State != BackgroundState.Failed) {
                preparingAt = clock.Timestamp;
                SetStatus(BackgroundState.Preparing, "Preparing background…");
            }
        }
    }

    /// <summary>
    /// Empties all buffered state; the generation bump rejects any frame already taken from the
    /// queue but not yet composed.
    /// </summary>
    private void ClearBufferedFramesLocked() {
        bufferGeneration++;
        bufferedFrames.Clear();
        bufferedMasks.Clear();
        lastBufferedInput = null;
        bufferedView = null;
        presentedBufferedFrame = null;
        bufferedInputGap = null;
        bufferedOutputInitialized = false;
        latestBufferedInputAt = 0;
    }

    /// <summary>
    /// Remembers masks only while buffering, dropping the oldest so at most five are kept.
    /// </summary>
    private void RememberBufferedMaskLocked(BackgroundMask mask) {
        if (bufferMilliseconds == 0) return;
        bufferedMasks.Add(mask);
        if (bufferedMasks.Count > MaximumBufferedFrames + 1) bufferedMasks.RemoveAt(0);
    }

    /// <summary>
    /// Picks the mask with matching epochs whose sequence and decode time are not later than the
    /// frame's, preferring the highest sequence, then the latest decode time. For a frame at
    /// sequence 10 with masks 8, 10 and 11, mask 11 is excluded and 10 wins. Freshness is measured
    /// against now, not against the frame's decode time, so a mask older than 150 ms at composition
    /// time is skipped even if it matches.
    /// </summary>
    private BackgroundMask? FindBufferedMaskLocked(BufferedBackgroundFrame frame, long now) {
        BackgroundMask? selected = null;
        foreach (var candidate in bufferedMasks) {
            if (candidate.SourceEpoch == frame.SourceEpoch && candidate.EffectEpoch == frame.EffectEpoch &&
                candidate.Sequence <= frame.Frame.Sequence && candidate.DecodedAt <= frame.DecodedAt &&
                MaskIsFresh(candidate, now) && (selected is null ||
                    candidate.Sequence > selected.Sequence || candidate.Sequence == selected.Sequence &&
                    candidate.DecodedAt > selected.DecodedAt))
                selected = candidate;
        }
        return selected;
    }

    /// <summary>
    /// Returns true when the buffer took charge of the frame (queued, an exact repeat, or dropped
    /// as out of order) and false when buffering is off or the frame cannot be used.
    /// initializeOutput is true until a buffered output has been produced, and also after a
    /// preparation failure.
    /// </summary>
    internal bool QueueBufferedFrame(DecodedVideoFrame frame, double zoom, double focusX, double focusY,
        long decodedAt, out bool initializeOutput) {
        lock (sync) {
            initializeOutput = false;
            if (bufferMilliseconds == 0 || disposed || !enabled || !demand || paused) return false;
            (int width, int height, int rotation, VideoColorInfo color) contract =
                (frame.Width, frame.Height, frame.RotationDegrees, frame.ColorInfo.Resolve());
            if (sourceContract is not { } previousContract || previousContract != contract) {
                InvalidateSourceLocked();
                sourceContract = contract;
                if (status.State == BackgroundState.Active) {
                    preparingAt = clock.Timestamp;
                    SetStatus(BackgroundState.Preparing, "Preparing background…");
                }
            }
            // A new view drops the held scene, because it was composed for the old zoom and focus;
            // both view changes bump previewGeneration.
            var view = (zoom, focusX, focusY);
            if (bufferedView != view) {
                bufferedView = view;
                previewGeneration++;
                ClearSceneBridgeLocked();
            }
            if (previewView != view) {
                previewView = view;
                previewGeneration++;
            }
            var now = clock.Timestamp;
            initializeOutput = !bufferedOutputInitialized;
            // Frames older than 150 ms or stamped in the future, a failed state, or no loaded
            // asset make the caller handle the frame itself.
            var mainAge = clock.Elapsed(decodedAt, now);
            if (mainAge < TimeSpan.Zero || mainAge > MaximumMaskAge || status.State == BackgroundState.Failed ||
                !assetReady) return false;
            // An input older than the last accepted one is counted as a drop but still reported as
            // handled.
            if (lastBufferedInput is { } previousRaw &&
                (frame.Sequence < previousRaw.Sequence || decodedAt < previousRaw.DecodedAt)) {
                bufferedFrameDrops++;
                return true;
            }
            latestBufferedInputAt = decodedAt;
            var raw = latest;
            // A latest mask that aged out moves Active to Recovering and restarts the deadline.
            if (raw is not null && !MaskIsFresh(raw, now)) MarkStaleLocked(raw, now);
            // No mask within 10 seconds of preparation, while not yet Active, fails the
            // background.
            if (latest is null && status.State != BackgroundState.Active &&
                clock.Elapsed(preparingAt, now) >= TimeSpan.FromSeconds(10)) {
                FailPreparationLocked();
                initializeOutput = true;
                return false;
            }
            // The same input offered twice is already queued, so it is neither submitted nor
            // queued again.
            if (lastBufferedInput is { } input && input.Sequence == frame.Sequence && input.DecodedAt == decodedAt)
                return true;
            // While Recovering, restarts wait 500 ms after the first failure and 2 s after later
            // ones; in other states a missing worker starts at once. StartWorker still declines
            // while the previous worker has not finished.
            if (pipeline is null) {
                var retry = restartAttempts == 1 ? TimeSpan.FromMilliseconds(500) : TimeSpan.FromSeconds(2);
                if (status.State != BackgroundState.Recovering || clock.Elapsed(failedAt, now) >= retry)
                    StartWorker();
            }
            // The worker is told the buffer length along with the frame and the epochs it must
            // echo back.
            pipeline?.Submit(new BackgroundInput(frame, sourceEpoch, effectEpoch, decodedAt, bufferMilliseconds));
            // Spacing above 100 ms between consecutive inputs records a gap, for example inputs
            // decoded 250 ms apart; the first unconsumed gap is kept until a frame after it is
            // composed.
            var previousDecodedAt = lastBufferedInput?.DecodedAt;
            if (previousDecodedAt is long previous && clock.Elapsed(previous, decodedAt) > MaximumSceneBridgeAge)
                bufferedInputGap ??= (previous, decodedAt);
            lastBufferedInput = (frame.Sequence, decodedAt);
            // A full queue drops its oldest frame to stay at four.
            if (bufferedFrames.Count == MaximumBufferedFrames) {
                bufferedFrames.Dequeue();
                bufferedFrameDrops++;
            }
            // The frame keeps the epochs and generation of this moment so it can be rejected later
            // if any of them move.
            bufferedFrames.Enqueue(new BufferedBackgroundFrame(frame, decodedAt, sourceEpoch, effectEpoch,
                configurationEpoch, bufferGeneration, 0, previousDecodedAt));
            return true;
        }
    }

    /// <summary>
    /// Time until the head of the queue becomes due, clamped at zero, or null when the queue is
    /// empty; with a 200 ms buffer and a head decoded 150 ms ago it is 50 ms.
    /// </summary>
    internal TimeSpan? BufferedFrameDelay {
        get {
            lock (sync) return bufferedFrames.TryPeek(out var next)
                ? TimeSpan.FromMilliseconds(Math.Max(0,
                    bufferMilliseconds - clock.Elapsed(next.DecodedAt, clock.Timestamp).TotalMilliseconds))
                : null;
        }
    }

    /// <summary>
    /// The out frame can be set even when the result is false because the state moved on; only a
    /// true result means it may be composed.
    /// </summary>
    internal bool TryTakeDueBufferedFrame(out BufferedBackgroundFrame? frame) {
        lock (sync) {
            frame = null;
            var now = clock.Timestamp;
            // Take only the newest due frame; discard older due frames once so a
            // temporarily slow output tick catches up instead of replaying old video.
            while (bufferedFrames.TryPeek(out var next) &&
                   clock.Elapsed(next.DecodedAt, now).TotalMilliseconds >= bufferMilliseconds) {
                bufferedFrames.Dequeue();
                // Each due frame replaced by a newer due one counts as a drop: three due frames
                // give two drops and the newest is returned.
                if (frame is not null) bufferedFrameDrops++;
                // SelectedAt records when the frame left the queue, from which the diagnostics
                // derive its queue wait.
                frame = next with { SelectedAt = now };
            }
            return frame is not null && BufferedFrameIsCurrentLocked(frame);
        }
    }

    /// <summary>
    /// A buffered frame may be used only while buffering and processing are on and every epoch and
    /// the buffer generation it captured still match.
    /// </summary>
    private bool BufferedFrameIsCurrentLocked(BufferedBackgroundFrame frame) =>
        bufferMilliseconds > 0 && enabled && !disposed && demand && !paused && assetReady &&
        status.State != BackgroundState.Failed && frame.SourceEpoch == sourceEpoch &&
        frame.EffectEpoch == effectEpoch && frame.ConfigurationEpoch == configurationEpoch &&
        frame.Generation == bufferGeneration;

    /// <summary>
    /// Returns null when the frame stopped being current, either before composing or by the time
    /// composition finished, or when the view changed meanwhile; only an accepted output updates
    /// presentedBufferedFrame.
    /// </summary>
    internal DecodedVideoFrame? ComposeBufferedFrame(BufferedBackgroundFrame frame) {
        lock (compositionSync) {
            (double Zoom, double FocusX, double FocusY) sceneView;
            long? interruptedInputDecodedAt = null;
            lock (sync) {
                if (!BufferedFrameIsCurrentLocked(frame) || bufferedView is not { } view)
                    return null;
                sceneView = view;
                // A frame decoded at or after the end of the recorded gap consumes it and passes
                // its start on as the interrupted input.
                if (bufferedInputGap is { } gap && frame.DecodedAt >= gap.DecodedAt) {
                    interruptedInputDecodedAt = gap.Sequence;
                    bufferedInputGap = null;
                }
            }
            var output = ComposeCore(frame.Frame, sceneView.Zoom, sceneView.FocusX, sceneView.FocusY,
                frame.DecodedAt, frame, previousInputDecodedAt: frame.PreviousInputDecodedAt,
                interruptedInputDecodedAt: interruptedInputDecodedAt);
            lock (sync) {
                // The recheck catches invalidations made by sync-only callers such as SetDemand
                // while the composition ran.
                if (!BufferedFrameIsCurrentLocked(frame) || bufferedView is not { } currentView ||
                    currentView != sceneView) return null;
                presentedBufferedFrame = frame;
                bufferedOutputInitialized = true;
            }
            return output;
        }
    }

    /// <summary>
    /// Used when no buffered frame is due: recomposes the last presented frame if still current,
    /// otherwise composes the newest frame without a mask. source reports which frame was used, and
    /// the output counts as initialized either way.
    /// </summary>
    internal DecodedVideoFrame ComposeBufferedSafety(DecodedVideoFrame newest, double zoom,
        double focusX, double focusY, long decodedAt, out DecodedVideoFrame source) {
        lock (compositionSync) {
            BufferedBackgroundFrame? buffered;
            lock (sync) { var presented = presentedBufferedFrame; buffered = presented is not null && BufferedFrameIsCurrentLocked(presented) ? presented : null; }
            source = buffered?.Frame ?? newest;
            var output = buffered is null ? ComposeCore(newest, zoom, focusX, focusY, decodedAt, null, safeOnly: true) :
                ComposeCore(buffered.Frame, zoom, focusX, focusY, buffered.DecodedAt, buffered);
            lock (sync) bufferedOutputInitialized = true;
            return output;
        }
    }

    /// <summary>
    /// Reports the snapshot of a state transition together with the transition,
    /// so observers can reason about the lifecycle rather than one replaceable
    /// state record.
    /// </summary>
    internal event Action<BackgroundStatus>? StatusChanged;

    /// <summary>
    /// Each property reads one field under sync, so values are consistent individually but not with
    /// each other.
    /// </summary>
    public BackgroundStatus Status { get { lock (sync) return status; } }
    public long ConfigurationEpoch { get { lock (sync) return configurationEpoch; } }
    public bool Enabled { get { lock (sync) return enabled; } }
    internal long SourceEpoch { get { lock (sync) return sourceEpoch; } }
    internal long EffectEpoch { get { lock (sync) return effectEpoch; } }
    internal int RecoveryAttempts { get { lock (sync) return restartAttempts; } }
    internal BackgroundMask? LatestMask { get { lock (sync) return latest; } }
    internal BackgroundOutputDiagnostic? LastOutputDiagnostic { get { lock (sync) return lastOutputDiagnostic; } }
    /// <summary>
    /// Completes when the running worker, or else the retiring one, finishes; already complete when
    /// neither exists.
    /// </summary>
    internal Task WorkerCompletion { get { lock (sync) return pipeline?.Completion ?? retiringWorker ?? Task.CompletedTask; } }
    internal Action? BeforeCompositionForTest { get; set; }
    internal Action? BeforeWidePreviewForTest { get; set; }

    /// <param name="createEngine">
    /// The segmentation engine factory. By default it creates the chair-aware
    /// engine for the current processing settings.
    /// </param>
    /// <param name="readDebugCapture">
    /// The lifecycle debug capture, when one is running. Output decisions are
    /// recorded into it while it runs.
    /// </param>
    public BackgroundOutputGate(Func<IBackgroundSegmentationEngine>? createEngine = null,
        IBackgroundClock? clock = null, Func<ProcessingDebugCapture>? readDebugCapture = null) {
        // The default factory reads the fields when it is invoked, so each worker start picks up
        // the current chair, CPU, quality, calibration and composition settings.
        this.createEngine = createEngine ?? (() => ChairBackgroundSegmentationEngine.Create(keepChair, forceCpu, quality, calibrateAcceleration, gpuComposition));
        this.clock = clock ?? new BackgroundClock();
        this.readDebugCapture = readDebugCapture;
    }

    /// <summary>
    /// Applies processor options first and the buffer length second, each under its own lock
    /// acquisition.
    /// </summary>
    internal void ConfigureProcessing(BackgroundSettings settings) {
        settings = settings.Normalize();
        var retained = settings.ProcessorOptions;
        ConfigureProcessing(settings.Quality, retained.GpuComposition, retained.Calibrate,
            retained.ForceCpu, settings.EffectiveProcessor == BackgroundProcessor.Automatic);
        ConfigureBuffer(settings.BufferMilliseconds);
    }

    /// <summary>
    /// Keeps forced CPU and automatic composition selection off.
    /// </summary>
    internal void ConfigureProcessing(BackgroundQuality value, bool useGpu, bool calibrate) =>
        ConfigureProcessing(value, useGpu, calibrate, false);

    /// <summary>
    /// Does nothing when every value is unchanged; otherwise resets compositor calibration, bumps
    /// the configuration epoch and restarts the effect epoch, which stops the worker and
    /// invalidates the source.
    /// </summary>
    private void ConfigureProcessing(BackgroundQuality value, bool useGpu, bool calibrate,
        bool useCpu, bool selectComposition = false) {
        lock (compositionSync) lock (sync) {
            if (disposed || quality == value && calibrateAcceleration == calibrate &&
                gpuComposition == useGpu && forceCpu == useCpu && automaticComposition == selectComposition) return;
            compositor.SetGpuComposition(useGpu, selectComposition);
            compositor.ResetCompositionCalibration();
            quality = value;
            calibrateAcceleration = calibrate;
            gpuComposition = useGpu;
            forceCpu = useCpu;
            automaticComposition = selectComposition;
            processingDescription = "";
            configurationEpoch++;
            RestartEpoch();
            if (enabled) SetStatus(demand ? BackgroundState.Preparing : BackgroundState.WaitingForStream,
                demand ? "Preparing background…" : "Background starts when the camera connects");
        }
    }

    /// <summary>
    /// The chair setting changes what the engine segments, so the effect epoch restarts and older
    /// masks are rejected.
    /// </summary>
    public void SetKeepChair(bool value) {
        lock (compositionSync) lock (sync) {
            if (keepChair == value || disposed) return;
            keepChair = value;
            configurationEpoch++;
            RestartEpoch();
            compositor.ResetCompositionCalibration();
            if (enabled) SetStatus(demand ? BackgroundState.Preparing : BackgroundState.WaitingForStream,
                demand ? "Preparing background…" : "Background starts when the camera connects");
        }
    }

    /// <summary>Enables the requested background before any source image is loaded.</summary>
    public void Enable() {
        // assetReady stays false until SetImage supplies a picture, so no mask is used before
        // then.
        lock (compositionSync) lock (sync) {
            if (disposed) return;
            enabled = true;
            assetReady = false;
            configurationEpoch++;
            RestartEpoch();
            compositor.SetImage(null);
            SetStatus(demand ? BackgroundState.Preparing : BackgroundState.WaitingForStream,
                demand ? "Preparing background…" : "Background starts when the camera connects");
        }
    }
    /// <summary>
    /// Takes ownership of the bitmap and disposes it when the gate is disposed or disabled. Masks
    /// are matched by source and effect epoch, which stay the same here, so the worker and latest
    /// mask survive an image change.
    /// </summary>
    public void SetImage(Bitmap? ownedImage) {
        lock (compositionSync) lock (sync) {
            if (disposed || !enabled) { ownedImage?.Dispose(); return; }
            compositor.SetImage(ownedImage);
            assetReady = true;
            configurationEpoch++;
            ClearBufferedFramesLocked();
            ClearSceneBridgeLocked();
            // A selected asset is new user intent. An older automatic recovery
            // failure must not keep Background disabled or replace that asset.
            if (status.State == BackgroundState.Failed) RestartEpoch();
            // The new asset's preparation gets its own 10-second deadline.
            preparingAt = clock.Timestamp;
            SetStatus(demand ? BackgroundState.Preparing : BackgroundState.WaitingForStream,
                demand ? "Preparing background…" : "Background starts when the camera connects");
        }
    }
    /// <summary>
    /// Takes only sync; the Failed state alone makes every currency check fail, without bumping
    /// epochs.
    /// </summary>
    public void FailAsset(string message) {
        lock (sync) { assetReady = false; StopWorker(); latest = null; ClearBufferedFramesLocked(); ClearSceneBridgeLocked(); SetStatus(BackgroundState.Failed, message); }
    }

    /// <summary>
    /// Disables compositing after a destination or lifecycle failure while
    /// retaining the selected asset, so re-enabling is one click rather than a
    /// new dropdown selection.
    /// </summary>
    public void FailOutput(string message) {
        lock (sync) { StopWorker(); latest = null; ClearBufferedFramesLocked(); ClearSceneBridgeLocked(); SetStatus(BackgroundState.Failed, message); }
    }
    public void TurnOff() {
        // Disposes the compositor and empties both scene buffers; the bumped epochs reject any
        // composition still running.
        lock (compositionSync) lock (sync) { enabled = false; assetReady = false; configurationEpoch++; RestartEpoch(); compositor.Dispose(); scenePixels = nextScenePixels = []; SetStatus(BackgroundState.Off, "Background is off"); }
    }
    /// <summary>
    /// Any change invalidates the source. Losing demand stops the worker and waits for the camera;
    /// regaining it restarts the preparation deadline, unless the state is Failed.
    /// </summary>
    public void SetDemand(bool value) {
        lock (sync) {
            if (demand == value) return;
            demand = value;
            InvalidateSourceLocked();
            if (!value) { StopWorker(); if (enabled && status.State != BackgroundState.Failed) SetStatus(BackgroundState.WaitingForStream, "Background starts when the camera connects"); }
            else if (enabled && status.State != BackgroundState.Failed) { preparingAt = clock.Timestamp; SetStatus(BackgroundState.Preparing, "Preparing background…"); }
        }
    }
    /// <summary>
    /// Pausing stops the worker; resuming restarts the preparation deadline unless the state is
    /// Failed.
    /// </summary>
    public void SetPaused(bool value) {
        lock (sync) {
            if (paused == value) return;
            paused = value;
            InvalidateSourceLocked();
            if (value) StopWorker();
            else if (enabled && status.State != BackgroundState.Failed) { preparingAt = clock.Timestamp; SetStatus(BackgroundState.Preparing, "Preparing background…"); }
        }
    }
    public void InvalidateSource() {
        lock (sync) { InvalidateSourceLocked(); if (enabled && demand && !paused && status.State != BackgroundState.Failed) { preparingAt = clock.Timestamp; SetStatus(BackgroundState.Preparing, "Preparing background…"); } }
    }
    /// <summary>
    /// A new source epoch makes masks from earlier frames unacceptable and clears inputs still
    /// pending in the worker. Callers such as SetDemand hold only sync, so the calibration reset is
    /// left to ComposeCore, which runs under compositionSync.
    /// </summary>
    private void InvalidateSourceLocked() {
        sourceEpoch++;
        latest = null;
        sourceContract = null;
        configurationEpoch++;
        ClearBufferedFramesLocked();
        ClearSceneBridgeLocked();
        compositionCalibrationInvalidated = true;
        pipeline?.ClearPending();
    }

    /// <summary>
    /// Forgets the held scene, the hold, the recorded preview decision, the last observed input and
    /// any pending gap.
    /// </summary>
    private void ClearSceneBridgeLocked() {
        lastHealthyScene = null;
        sceneView = null;
        previewComposition = null;
        inputGapHoldActive = false;
        lastObservedInput = null;
        bufferedInputGap = null;
    }

    internal void InvalidateSceneBridge() {
        lock (sync) {
            previewGeneration++;
            ClearBufferedFramesLocked();
            ClearSceneBridgeLocked();
        }
    }
    /// <summary>
    /// A new effect epoch makes the stopped worker's late mask and error callbacks return early;
    /// restart attempts and the deadline start over.
    /// </summary>
    private void RestartEpoch() { effectEpoch++; StopWorker(); InvalidateSourceLocked(); restartAttempts = 0; preparingAt = clock.Timestamp; }

    /// <summary>
    /// Does nothing while disabled; otherwise starts fresh even from Failed.
    /// </summary>
    public void Retry() { lock (sync) { if (enabled) { RestartEpoch(); SetStatus(demand ? BackgroundState.Preparing : BackgroundState.WaitingForStream, demand ? "Preparing background…" : "Background starts when the camera connects"); } } }

    /// <summary>
    /// Unbuffered path: composes the newest frame with the latest mask.
    /// </summary>
    public DecodedVideoFrame Compose(DecodedVideoFrame frame, double zoom, double focusX, double focusY, long decodedAt)
        => ComposeCore(frame, zoom, focusX, focusY, decodedAt);

    /// <summary>
    /// Runs in three steps: under sync it checks the source, picks a mask, drives the deadline and
    /// worker and snapshots the epochs; it composes outside sync; under sync again it keeps the
    /// result only if nothing changed. A stale or missing mask leads to the held scene or a
    /// composition without a mask.
    /// </summary>
    private DecodedVideoFrame ComposeCore(DecodedVideoFrame frame, double zoom, double focusX, double focusY,
        long decodedAt, BufferedBackgroundFrame? buffered = null, bool safeOnly = false,
        long? previousInputDecodedAt = null, long? interruptedInputDecodedAt = null) {
        lock (compositionSync) {
            BackgroundMask? mask = null;
            double? maskAgeMs = null;
            var viewKey = (zoom, focusX, focusY);
            long source, effect, configuration;
            lock (sync) {
                // Callers must check Enabled first; composing a disabled or disposed gate throws.
                if (!enabled || disposed) throw new InvalidOperationException("The background gate is off.");
                var contract = (frame.Width, frame.Height, frame.RotationDegrees, frame.ColorInfo.Resolve());
                if (sourceContract is not { } previousContract || previousContract != contract) {
                    InvalidateSourceLocked();
                    sourceContract = contract;
                    if (status.State == BackgroundState.Active) { preparingAt = clock.Timestamp; SetStatus(BackgroundState.Preparing, "Preparing background…"); }
                }
                // Applies a calibration reset requested by a source invalidation.
                if (compositionCalibrationInvalidated) { compositor.ResetCompositionCalibration(); compositionCalibrationInvalidated = false; }
                // Previews recorded under another view go stale.
                if (previewView != viewKey) { previewView = viewKey; previewGeneration++; }
                // Scene-to-scene hold memory is one live output timeline only. Discard
                // it before any path (including a buffered-frame fallback whose due
                // frames were drained) can reuse it with a different zoom or focus.
                if (sceneView != viewKey) ClearSceneBridgeLocked();
                // Direct path only: the previous input's decode time feeds the gap measurement.
                // After (5, t) and then (6, t+180 ms), the gap is 180 ms; an input with a lower
                // sequence or earlier time leaves the observation unchanged.
                if (buffered is null && !safeOnly) {
                    var thisInput = (frame.Sequence, decodedAt);
                    if (lastObservedInput is { } previousObserved && previousObserved != thisInput &&
                        frame.Sequence >= previousObserved.Sequence && decodedAt >= previousObserved.DecodedAt)
                        previousInputDecodedAt = previousObserved.DecodedAt;
                    // An out-of-order input keeps the newest observation.
                    if (lastObservedInput is not { } previousAccepted ||
                        frame.Sequence >= previousAccepted.Sequence && decodedAt >= previousAccepted.DecodedAt)
                        lastObservedInput = thisInput;
                }
                var now = clock.Timestamp;
                // The latest mask's age is kept for diagnostics even when that mask is not used.
                if (latest is { } latestMask) maskAgeMs = clock.Elapsed(latestMask.DecodedAt, now).TotalMilliseconds;
                var candidate = buffered is null ? latest : FindBufferedMaskLocked(buffered, now);
                // A candidate is used only if processing is wanted and its epochs match; a stale
                // candidate drops latest and moves Active to Recovering.
                if (!safeOnly && demand && !paused && assetReady && status.State != BackgroundState.Failed &&
                    candidate is { SourceEpoch: var candidateSource, EffectEpoch: var candidateEffect } &&
                    candidateSource == sourceEpoch && candidateEffect == effectEpoch) {
                    if (MaskIsFresh(candidate, now)) {
                        mask = candidate;
                    } else MarkStaleLocked(candidate, now);
                }
                // Only the direct path drives the deadline and the worker here; QueueBufferedFrame
                // does it for buffered input.
                if (buffered is null && !safeOnly && demand && !paused && assetReady && status.State != BackgroundState.Failed) {
                    if (mask is null && clock.Elapsed(preparingAt, now) >= TimeSpan.FromSeconds(10) && status.State != BackgroundState.Active) {
                        FailPreparationLocked();
                    } else {
                        if (status.State == BackgroundState.Recovering && pipeline is null) {
                            var retry = restartAttempts == 1 ? TimeSpan.FromMilliseconds(500) : TimeSpan.FromSeconds(2);
                            if (clock.Elapsed(failedAt, now) >= retry) StartWorker();
                        } else if (pipeline is null) StartWorker();
                        // Submit only inputs that are still within the mask age window.
                        var contemporaneous = clock.Elapsed(decodedAt, now);
                        if (contemporaneous >= TimeSpan.Zero && contemporaneous <= MaximumMaskAge)
                            pipeline?.Submit(new BackgroundInput(frame, sourceEpoch, effectEpoch, decodedAt, 0));
                    }
                }
                // Snapshot compared after composing to detect changes made meanwhile.
                source = sourceEpoch;
                effect = effectEpoch;
                configuration = configurationEpoch;
            }

            // A spacing above 100 ms from the previous input marks that input as the interruption,
            // unless the caller already supplied one; inputs 250 ms apart give a 250 ms gap.
            double? previousGapMs = previousInputDecodedAt is long previousInput
                ? clock.Elapsed(previousInput, decodedAt).TotalMilliseconds : null;
            if (previousGapMs is > 100 && interruptedInputDecodedAt is null)
                interruptedInputDecodedAt = previousInputDecodedAt;

            BeforeCompositionForTest?.Invoke();
            // Runs outside sync, so sync-only calls and worker callbacks can proceed; a null mask
            // composes without replacement.
            var output = compositor.Compose(frame, zoom, focusX, focusY, mask);
            double outputCompositionMs = compositor.LastCompositionMs;
            double outputAlphaSamplingMs = compositor.LastAlphaSamplingMs;
            bool outputUsedGpu = compositor.LastUsedGpu;
            // The pixels are copied into the spare buffer before taking sync so the success path
            // only has to swap arrays.
            if (mask is not null) {
                if (nextScenePixels.Length != output.Nv12.Length) nextScenePixels = new byte[output.Nv12.Length];
                output.Nv12.CopyTo(nextScenePixels, 0);
            }
            lock (sync) {
                var now = clock.Timestamp;
                if (mask is not null) maskAgeMs = clock.Elapsed(mask.DecodedAt, now).TotalMilliseconds;
                // Processing must still be wanted and all three epochs unchanged for the result to
                // count.
                bool current = enabled && !disposed && demand && !paused && assetReady && status.State != BackgroundState.Failed &&
                    source == sourceEpoch && effect == effectEpoch && configuration == configurationEpoch;
                // A mask still fresh after composing makes this output the new healthy scene and
                // the status Active.
                if (current && mask is not null && MaskIsFresh(mask, now)) {
                    var swap = nextScenePixels; nextScenePixels = scenePixels; scenePixels = swap;
                    lastHealthyScene = output with { Nv12 = scenePixels };
                    // The next accepted abnormal interval is a lifetime-distinct episode.
                    if (inputGapHoldActive) previewGeneration++;
                    lastHealthyCompositionAt = now;
                    sceneView = viewKey;
                    inputGapHoldActive = false;
                    // restartAttempts resets only after 5 seconds of Active since the latest
                    // switch to it.
                    if (status.State != BackgroundState.Active) activeAt = now;
                    else if (restartAttempts > 0 && clock.Elapsed(activeAt, now) >= TimeSpan.FromSeconds(5)) restartAttempts = 0;
                    // SetStatus drops repeats, so an unchanged message does not raise
                    // StatusChanged on every frame.
                    var qualityText = quality == BackgroundQuality.High ? "High quality" : "Balanced";
                    SetStatus(BackgroundState.Active, $"Background active · {qualityText}" +
                        $"{(processingDescription.Length == 0 ? "" : $" · {processingDescription}")}" +
                        $"{(compositor.GpuStatus.Length == 0 ? "" : $" · {compositor.GpuStatus}")}",
                        status.Optimized);
                    RecordPreviewLocked(frame, output, mask);
                    RecordDebugOutput(ProcessingDebugDecision.FreshMask, ProcessingDebugReason.MaskHealthy,
                        clock.Elapsed(mask.DecodedAt, now).TotalMilliseconds, null, outputCompositionMs,
                        outputAlphaSamplingMs, outputUsedGpu, decodedAt, frame.Sequence, buffered, mask, previousGapMs);
                    return output;
                }
                // Current but without a usable mask: fail past the deadline, or try to repeat the
                // healthy scene.
                if (current && !safeOnly) {
                    if (mask is not null) MarkStaleLocked(mask, now);
                    if (status.State != BackgroundState.Active && clock.Elapsed(preparingAt, now) >= TimeSpan.FromSeconds(10)) {
                        FailPreparationLocked();
                    } else {
                        var sceneAge = clock.Elapsed(lastHealthyCompositionAt, now);
                        var scene = lastHealthyScene;
                        // The scene is repeated only for the view it was composed with.
                        if (scene is not null && sceneView == viewKey && sceneAge >= TimeSpan.Zero) {
                            // A hold starts or continues while the scene is at most 1 s old and
                            // either a hold is already on, the interruption is over 150 ms old, or
                            // the input is over 150 ms old. With a 300 ms old scene and an input
                            // decoded 200 ms ago the scene is held; without a gap it is reused
                            // only up to 100 ms.
                            inputGapHoldActive = sceneAge <= MaximumInputGapHoldAge &&
                                (inputGapHoldActive || interruptedInputDecodedAt is { } interruptedAt &&
                                    clock.Elapsed(interruptedAt, now) > MaximumMaskAge ||
                                    clock.Elapsed(buffered is null ? decodedAt : latestBufferedInputAt, now) > MaximumMaskAge);
                            if (inputGapHoldActive || sceneAge <= MaximumSceneBridgeAge) {
                                RecordPreviewLocked(frame, scene, null, lastHealthyCompositionAt, inputGapHoldActive);
                                RecordDebugOutput(inputGapHoldActive ? ProcessingDebugDecision.InputGapHold : ProcessingDebugDecision.SceneBridge,
                                    inputGapHoldActive ? ProcessingDebugReason.InputGapHold : ProcessingDebugReason.MaskStale,
                                    maskAgeMs, sceneAge.TotalMilliseconds, outputCompositionMs, outputAlphaSamplingMs,
                                    outputUsedGpu, decodedAt, frame.Sequence, buffered, null, previousGapMs);
                                return scene;
                            }
                        }
                    }
                } else ClearSceneBridgeLocked();
            }
            // Without a mask the first output already has no replacement; otherwise a second
            // composition without the mask is made and its time added.
            var fallback = mask is null ? output : compositor.Compose(frame, zoom, focusX, focusY, null);
            if (mask is not null) outputCompositionMs += compositor.LastCompositionMs;
            lock (sync) {
                // The fallback is recorded for previews only if the snapshotted epochs still
                // match.
                if (enabled && !disposed && !paused && source == sourceEpoch && effect == effectEpoch && configuration == configurationEpoch)
                    RecordPreviewLocked(frame, fallback, null);
                // Picks the first matching reason in order: interrupted, paused, no demand, no
                // asset, failed, old input, stale mask, preparing, else missing. A null mask age
                // compares false, so it never counts as stale.
                var reason = source != sourceEpoch || effect != effectEpoch || configuration != configurationEpoch || disposed || !enabled
                    ? ProcessingDebugReason.Interrupted
                    : paused
                        ? ProcessingDebugReason.Paused
                        : !demand
                            ? ProcessingDebugReason.ModeNeedsCamera
                            : !assetReady
                                ? ProcessingDebugReason.NoBackgroundSelected
                                : status.State == BackgroundState.Failed
                                    ? ProcessingDebugReason.UnavailableSafety
                                    : (buffered is null ? clock.Elapsed(decodedAt, clock.Timestamp) : clock.Elapsed(latestBufferedInputAt, clock.Timestamp)) > MaximumMaskAge
                                        ? ProcessingDebugReason.InputGapHold
                                        : maskAgeMs > MaximumMaskAge.TotalMilliseconds || mask is not null
                                            ? ProcessingDebugReason.MaskStale
                                            : status.State == BackgroundState.Preparing
                                                ? ProcessingDebugReason.PreparingSafety
                                                : ProcessingDebugReason.MaskMissing;
                RecordDebugOutput(ProcessingDebugDecision.Safety, reason,
                    mask is null ? maskAgeMs : clock.Elapsed(mask.DecodedAt, clock.Timestamp).TotalMilliseconds,
                    null, outputCompositionMs, outputAlphaSamplingMs, outputUsedGpu,
                    decodedAt, frame.Sequence, buffered, null, previousGapMs);
            }
            return fallback;
        }
    }

    /// <summary>
    /// Always called with sync held. fresh is true only when the mask came from this exact input,
    /// same sequence and decode time.
    /// </summary>
    private void RecordDebugOutput(ProcessingDebugDecision decision, ProcessingDebugReason reason, double? maskAgeMs,
        double? sceneAgeMs, double compositionMs, double alphaSamplingMs, bool usedGpu,
        long decodedAt, long sequence, BufferedBackgroundFrame? buffered = null, BackgroundMask? actualMask = null,
        double? inputGapMs = null) {
        // Queue wait is the time from decode to selection, zero on the direct path.
        var queueMs = buffered is null ? 0.0 : clock.Elapsed(decodedAt, buffered.SelectedAt).TotalMilliseconds;
        var fresh = actualMask?.Sequence == sequence && actualMask.DecodedAt == decodedAt;
        lastOutputDiagnostic = new BackgroundOutputDiagnostic(decision, reason, maskAgeMs,
            sceneAgeMs, compositionMs, alphaSamplingMs, usedGpu, bufferMilliseconds, queueMs, fresh,
            bufferedFrameDrops, inputGapMs);
        // A debug sample is added only while a capture is running.
        var capture = readDebugCapture?.Invoke();
        if (capture is { IsRunning: true }) capture.Record(new ProcessingDebugSample(
            ProcessingDebugKind.ManualOutput, BackgroundProcessing.Computer, quality, status.State,
            SourceWidth: sourceContract?.Width, SourceHeight: sourceContract?.Height, GpuRequested: gpuComposition,
            Decision: decision, Reason: reason, MaskAgeMs: ProcessingDebugCapture.Number(maskAgeMs),
            FrameAgeMs: ProcessingDebugCapture.Number(
                clock.Elapsed(decodedAt, clock.Timestamp).TotalMilliseconds),
            SceneAgeMs: ProcessingDebugCapture.Number(sceneAgeMs),
            CompositionMs: ProcessingDebugCapture.Number(compositionMs),
            AlphaSamplingMs: ProcessingDebugCapture.Number(alphaSamplingMs),
            CompositionProvider: usedGpu ? ProcessingDebugProvider.Gpu : ProcessingDebugProvider.Cpu,
            CompositionFallback: compositor.GpuFallback && decision == ProcessingDebugDecision.FreshMask,
            RecoveryAttempts: restartAttempts, BufferMilliseconds: bufferMilliseconds,
            BufferWaitMs: ProcessingDebugCapture.Number(queueMs), MaskMatched: fresh,
            BufferedFrameDrops: bufferedFrameDrops,
            LatestInputAgeMs: buffered is null ? null : ProcessingDebugCapture.Number(
                clock.Elapsed(latestBufferedInputAt, clock.Timestamp).TotalMilliseconds),
            InputGapMs: ProcessingDebugCapture.Number(inputGapMs)));
    }

    /// <summary>
    /// Stamps the decision with the current epochs and generation for later currency checks.
    /// </summary>
    private void RecordPreviewLocked(DecodedVideoFrame source, DecodedVideoFrame camera, BackgroundMask? mask,
        long? bridgeAt = null, bool inputGapHold = false)
        => previewComposition = new PreviewComposition(source, camera, mask, bridgeAt, sourceEpoch, effectEpoch,
            configurationEpoch, previewGeneration, inputGapHold);

    /// <summary>Call on the UI thread immediately after a frame is displayed.</summary>
    internal BackgroundWidePreview? CreateWidePreview(DecodedVideoFrame source, DecodedVideoFrame camera,
        double zoom, double focusX, double focusY, bool mirror) {
        // Renders only for the exact source and camera objects last recorded, in the same view,
        // while still current; the render runs outside sync and is disposed if the state moved on
        // meanwhile.
        lock (compositionSync) {
            PreviewComposition decision;
            lock (sync) {
                if (previewComposition is not { } recorded || !ReferenceEquals(recorded.Source, source) ||
                    !ReferenceEquals(recorded.Camera, camera) || (previewView is not { } current ? true : current != (zoom, focusX, focusY)) ||
                    !PreviewIsCurrentLocked(recorded)) return null;
                decision = recorded;
            }
            BeforeWidePreviewForTest?.Invoke();
            // The ticket lets IsWidePreviewCurrent recheck the decision later from epochs and
            // timestamps alone.
            var ticket = new PreviewTicket(decision.Mask?.DecodedAt, decision.BridgeComposedAt, decision.SourceEpoch,
                decision.EffectEpoch, decision.ConfigurationEpoch,
                decision.PreviewGeneration, decision.InputGapHold);
            var preview = BackgroundWidePreviewRenderer.Render(source, camera,
                compositor.PreparedBackground(camera), decision.Mask,
                BackgroundGeometry.Crop(source, zoom, focusX, focusY), mirror) with { DecisionToken = ticket };
            lock (sync) if (PreviewIsCurrentLocked(decision)) return preview;
            preview.Image.Dispose();
            return null;
        }
    }

    /// <summary>
    /// A preview without a ticket of this type is never current.
    /// </summary>
    internal bool IsWidePreviewCurrent(BackgroundWidePreview preview) {
        lock (sync)
            return preview.DecisionToken is PreviewTicket recorded &&
                PreviewIsCurrentLocked(recorded.SourceEpoch, recorded.EffectEpoch, recorded.ConfigurationEpoch,
                    recorded.PreviewGeneration, recorded.MaskDecodedAt, recorded.BridgeComposedAt, recorded.InputGapHold);
    }

    private bool PreviewIsCurrentLocked(PreviewComposition decision) => PreviewIsCurrentLocked(
        decision.SourceEpoch, decision.EffectEpoch, decision.ConfigurationEpoch,
        decision.PreviewGeneration, decision.Mask?.DecodedAt, decision.BridgeComposedAt, decision.InputGapHold);

    /// <summary>
    /// Epochs and generation must match. A mask-based preview stays current up to a mask age of 150
    /// ms; a held scene up to 1 s and only while the hold lasts; a bridged scene up to 100 ms. A
    /// preview with neither mask nor bridge time depends on the epochs alone, so a bridge checked
    /// 120 ms later without a hold is stale.
    /// </summary>
    private bool PreviewIsCurrentLocked(long source, long effect, long configuration, long generation,
        long? decodedAt, long? bridgeAt, bool inputGapHold)
        => enabled && !disposed && !paused && source == sourceEpoch && effect == effectEpoch &&
            configuration == configurationEpoch && generation == previewGeneration &&
            (decodedAt is long recorded ? demand && assetReady && status.State != BackgroundState.Failed &&
                clock.Elapsed(recorded, clock.Timestamp) is var age && age >= TimeSpan.Zero && age <= MaximumMaskAge
            : bridgeAt is not long bridge || (demand && assetReady && status.State != BackgroundState.Failed &&
                (!inputGapHold || inputGapHoldActive) && clock.Elapsed(bridge, clock.Timestamp) is var bridgeAge &&
                bridgeAge >= TimeSpan.Zero && bridgeAge <= (inputGapHold ? MaximumInputGapHoldAge : MaximumSceneBridgeAge)));

    /// <summary>
    /// Negative ages, from a mask stamped after now, are rejected.
    /// </summary>
    private bool MaskIsFresh(BackgroundMask mask, long now)
    {
        var age = clock.Elapsed(mask.DecodedAt, now);
        return age >= TimeSpan.Zero && age <= MaximumMaskAge;
    }

    /// <summary>
    /// The message depends on whether recovery or first preparation timed out, and on the quality
    /// setting.
    /// </summary>
    private void FailPreparationLocked()
    {
        StopWorker();
        latest = null;
        ClearBufferedFramesLocked();
        ClearSceneBridgeLocked();
        SetStatus(BackgroundState.Failed, status.State == BackgroundState.Recovering
            ? "Background processing timed out. Retry or turn off background."
            : quality == BackgroundQuality.High ? "High background quality could not keep up. Choose Balanced, try automatic processor selection, or turn off background."
            : "Background preparation timed out. Retry or choose another image.");
    }

    /// <summary>
    /// Drops latest only if it is this same mask. Active moves to Recovering with a fresh deadline,
    /// so without a fresh mask it fails 10 seconds later.
    /// </summary>
    private void MarkStaleLocked(BackgroundMask candidate, long now) {
        if (ReferenceEquals(latest, candidate)) latest = null;
        if (status.State != BackgroundState.Active) return;
        preparingAt = now;
        SetStatus(BackgroundState.Recovering, "Background is catching up…", status.Optimized);
    }

    private void StartWorker()
    {
        // The previous worker must finish first, so an old and a new worker never run together.
        if (retiringWorker is { IsCompleted: false }) return;
        retiringWorker = null;
        // Captured so the callbacks below ignore results once the effect epoch has moved on.
        var epoch = effectEpoch;
        pipeline = new BackgroundMaskPipeline(createEngine, clock,
            (mask, optimized) => { lock (sync) { if (disposed || !enabled || paused || !demand || status.State == BackgroundState.Failed || epoch != effectEpoch || mask.SourceEpoch != sourceEpoch) return; latest = mask; RememberBufferedMaskLocked(mask); processingDescription = pipeline?.ProcessingDescription ?? ""; status = status with { Optimized = optimized }; } },
            error => { lock (sync) {
                if (disposed || !enabled || paused || !demand || epoch != effectEpoch) return;
                var wasActive = status.State == BackgroundState.Active;
                StopWorker();
                latest = null;
                ClearBufferedFramesLocked();
                ClearSceneBridgeLocked();
                effectEpoch++;
                restartAttempts++;
                failedAt = clock.Timestamp;
                // The deadline restarts only on the first failure or from Active, so repeated
                // failures share one 10-second window.
                if (wasActive || restartAttempts == 1) preparingAt = failedAt;
                bool terminal = error is InvalidDataException or FileNotFoundException or DirectoryNotFoundException or DllNotFoundException;
                SetStatus(terminal || restartAttempts > 2 ? BackgroundState.Failed : BackgroundState.Recovering,
                    terminal || restartAttempts > 2 ? $"Background is unavailable: {error.Message} Retry or repair the installation." : "Recovering background processing…", status.Optimized);
            } }, readDebugCapture);
    }

    /// <summary>
    /// The stopped pipeline's completion is kept so StartWorker and WorkerCompletion can wait on
    /// it.
    /// </summary>
    private void StopWorker() { var retiring = pipeline; pipeline = null; if (retiring is not null) { retiring.Dispose(); retiringWorker = retiring.Completion; } }
    /// <summary>
    /// StatusChanged handlers run while the caller still holds sync.
    /// </summary>
    private void SetStatus(BackgroundState state, string message, bool optimized = false) {
        var next = new BackgroundStatus(state, message, optimized);
        if (status == next) return;   // Suppress no-op repeats.
        status = next;
        StatusChanged?.Invoke(next);
    }
    /// <summary>
    /// Rejects masks for old epochs or when processing is off, and masks with empty sizes, an alpha
    /// length that differs from width times height, or non-finite values; the checked product
    /// throws OverflowException on overflow.
    /// </summary>
    internal bool TryAcceptMask(BackgroundMask mask) {
        lock (sync) {
            if (mask.SourceEpoch != sourceEpoch || mask.EffectEpoch != effectEpoch || !enabled || !demand || paused || status.State == BackgroundState.Failed) return false;
            if (mask.Width < 1 || mask.Height < 1 || mask.Alpha.Length != checked(mask.Width * mask.Height) || mask.Alpha.Any(value => !float.IsFinite(value))) return false;   // Defence in depth for any observer of BackgroundOutputGate.LatestMask.
            latest = mask; RememberBufferedMaskLocked(mask); return true;
        }
    }
    public void Dispose() {
        // disposed makes late worker callbacks and every currency check fail; the scene buffers
        // are emptied.
        lock (compositionSync) lock (sync) { disposed = true; enabled = false; StopWorker(); compositor.Dispose(); latest = null; ClearBufferedFramesLocked(); ClearSceneBridgeLocked(); scenePixels = nextScenePixels = []; }
    }

}
