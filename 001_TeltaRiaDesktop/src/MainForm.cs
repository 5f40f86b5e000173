using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text.Json;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

internal sealed partial class MainForm : Form
{
    private System.Threading.Timer? bufferedBackgroundTimer;
    /// <summary>
    /// Set to 1 while a buffered publication runs, 0 otherwise.
    /// </summary>
    private int bufferedBackgroundPublicationActive;
    /// <summary>
    /// Advanced by StopBackgroundSafetyTimer. Timer callbacks carrying an older value do nothing.
    /// </summary>
    private long backgroundTimerGeneration;
    private BackgroundSettings backgroundSettings = BackgroundSettings.Default;
    private BackgroundSettings committedBackgroundSettings = BackgroundSettings.Default;
    /// <summary>
    /// Settings waiting to be committed after a freeze ends. Null when nothing is waiting.
    /// </summary>
    private BackgroundSettings? pendingBackgroundSettings;
    private BackgroundOutputGate? backgroundGate;
    private Func<IBackgroundSegmentationEngine> createBackgroundEngine;
    private IBackgroundClock backgroundClock;
    private int backgroundPreparationGeneration;
    private long backgroundDecodedAt;
    private long bitmapSequence;
    private long previewEpoch;
    private long pendingPreviewEpoch;
    private bool pendingPreviewProcessed;
    private DecodedVideoFrame? lastBackgroundOutput;
    private (double Zoom, double FocusX, double FocusY)? lastBackgroundOutputView;
    private DecodedVideoFrame? heldBackgroundOutput;
    private double heldBackgroundZoom = 1;
    private double heldBackgroundFocusX = 0.5;
    private double heldBackgroundFocusY = 0.5;
    private int heldBackgroundRotation;
    private byte[] heldBackgroundCrop = [];
    private System.Threading.Timer? backgroundSafetyTimer;
    private readonly SemaphoreSlim backgroundAssetPreparationGate = new(1, 1);
    private BackgroundStatus? pendingBackgroundStatus;
    private int backgroundStatusUpdateScheduled;
    private readonly ToolStripMenuItem trayBackgroundItem;
    private BackgroundAssetStore? backgroundAssetStore;
    private CameraFormatMode cameraFormatMode;
    private CompatibilityAppMonitor? compatibilityMonitor;
    private bool? offeredCompatibility;
    private volatile bool cameraFormatWriteFailed;
    private bool cameraSetupBusy;
    private WindowTitleBar windowTitleBar = null!;
    private int pressedCaptionButton;
    private bool nativeWindowWasMaximized;

    private readonly Ipv4AddressInput addressInput;
    private readonly TextBox portInput;
    private readonly MaskedTextBox codeInput;
    private readonly ComboBox resolutionInput;
    private readonly ComboBox frameRateInput;
    private readonly ComboBox cameraInput;
    private readonly Dictionary<CaptureMode, RadioButton> captureModeButtons;
    private readonly Label captureModeHint;
    private readonly Button advancedCaptureButton;
    private readonly Button applyCaptureButton;
    private bool updatingCaptureMode;
    private bool applyingCaptureSettings;
    private bool captureApplyRequested;
    private bool captureApplyScheduled;
    private bool updatingCameraFromPhone;
    private bool changingCamera;
    private bool phoneChangingCamera;
    private long cameraRevision;
    private readonly Button connectButton;
    private readonly Button freezeButton;
    private readonly Label statusLabel;
    private readonly Label deviceLabel;
    private readonly Label performanceLabel;
    private readonly Label bitrateLabel;
    private readonly ToolTip deviceToolTip;
    private readonly Button previewToggleButton;
    private readonly Button rotateButton;
    private int rotationDegrees;
    private readonly TrackBar zoomInput;
    private readonly Label zoomLabel;
    private double zoom = 1;
    private double focusX = 0.5;
    private double focusY = 0.5;
    private Point panStart;
    private bool panning;
    private readonly object cropFrameGate = new();
    private DecodedVideoFrame? cropSourceFrame;
    private Bitmap? cropSourceBitmap;
    private byte[]? cropPixels;
    private long lastFrameReceivedAt;
    private readonly TeltaRiaPreviewBox preview;
    private readonly StreamReadout connectionRail;
    private readonly NotifyIcon trayIcon;
    private readonly Panel liveDot;
    private readonly Label liveTextLabel;
    private readonly ToolStripMenuItem trayConnectItem;
    private readonly ToolStripMenuItem trayDisconnectItem;
    private readonly ToolStripMenuItem trayFreezeItem;
    private readonly ToolStripMenuItem trayBackCameraItem;
    private readonly ToolStripMenuItem trayFrontCameraItem;
    private MjpegStreamClient? client;
    private SharedFrameBuffer? frameBuffer;
    private IDisposable? streamingPowerPolicy;
    private Bitmap? pendingPreview;
    private bool pendingPreviewCropApplied;
    private RectangleF? pendingPreviewNormalizedCrop;
    private long? pendingPreviewCropViewGeneration;
    private Func<bool>? pendingPreviewValidation;
    private long cropViewGeneration;
    private int previewUpdateScheduled;
    private int previewConversionInFlight;
    private bool exitRequested;
    private volatile bool isConnected;
    private volatile bool hasReceivedLiveFrame;
    private volatile bool isFrozen;
    private volatile bool previewHidden;
    private volatile bool previewSuspended;
    private bool disconnecting;
    private Task? disconnectTask;
    private readonly bool enablePlatformIntegration;
    private readonly string? settingsFilePath;
    private readonly Func<MjpegStreamClient> createStreamClient = null!;
    private readonly string frameBufferPath;
    private readonly string cameraFormatFilePath;
    private int receivedFrameCount;
    private long fpsWindowStarted;
    private long lastPreviewAt;
    private readonly CheckBox webcamInput;
    private readonly CheckBox microphoneInput;
    private readonly CheckBox speakerInput;
    private bool deviceControlsEnabled;
    private bool updatingDevices;
    private bool changingDevices;
    private volatile bool webcamSharing;
    private int speakerVolume;
    private ProcessingDebugCapture processingDebugCapture = ProcessingDebugCapture.Off;
    private StreamMetrics processingDebugMetrics = new();
    private CameraCapturePlan? phoneCapturePlan;
    private readonly Button scanButton;
    private readonly Func<CancellationToken, Task<IReadOnlyList<DiscoveredPhone>>> discoverPhones;
    private CancellationTokenSource? discoveryCancellation;
    private bool autoDiscovery;
    private readonly Button feedbackButton;
    private FreezeSettings freezeSettings;
    private GlobalFreezeHotkey? freezeHotkey;
    private LoopingPauseVideo? pauseVideo;
    private Bitmap? pauseImage;
    private PauseMediaCache? pauseCache;
    private Exception? pauseCacheError;
    private readonly SemaphoreSlim pauseCacheLoadGate = new(1, 1);
    private int pauseCacheGeneration;
    private Size pauseCacheSize;
    private readonly Button freezeSettingsButton;
    private readonly Button mirrorButton;
    private bool mirrored;
    private byte[] mirrorPixels = [];
    private Bitmap? mirroredBitmap;
    private Bitmap? pauseMirrorSource;
    private Bitmap? heldMirrorBitmap;
    private Bitmap? heldRotatedBitmap;
    private Bitmap? heldBitmapOutput;
    private int heldBitmapRotation;
    private PhoneBackgroundOutputGate phoneBackgroundGate = null!;
    private PhoneBackgroundState phoneBackgroundCapability = PhoneBackgroundState.Unknown;
    private PhoneBackgroundController? phoneBackgroundController;
    private MjpegStreamClient? phoneBackgroundClient;
    private readonly Guid phoneBackgroundSession = Guid.NewGuid();
    private bool phoneBackgroundStopping;
    private bool phoneBackgroundNeedsDisable;
    private bool phoneBackgroundReclaimPending;
    private string? phoneBackgroundAssetId;
    private string? phoneBackgroundUploadHash;
    private byte[]? phoneBackgroundUpload;
    private DecodedVideoFrame? phoneBackgroundSafeSource;
    private Func<MjpegStreamClient, AppSettings, IPhoneBackgroundTransport> createPhoneBackgroundTransport = null!;
    private CameraControlsState phoneCameraControls = new();
    private readonly SemaphoreSlim phoneCameraControlGate = new(1, 1);
    private bool phoneZoomSourceTransition;
    private bool awaitingPhoneZoomFrame;
    private long phoneCameraViewGeneration;
    private CancellationTokenSource? recoveryCancellation;
    private bool autoIpRecovery;
    private string? phoneDeviceId;
    private string? identityAddress;
    private int identityPort;
    private volatile bool recoveryOutputActive;
    private volatile bool automaticRecoveryPause;
    private readonly Func<bool> askShowPauseOnConnectFailure = static () => false;
    private Exception? recoveryAttemptError;
    private TaskCompletionSource<bool>? recoveryLiveFrame;
    private TaskCompletionSource<Exception>? recoveryConnectionFailed;
    private bool recoveryCancelledByUser;
    private bool recoveryStreamStarted;
    private Form? activeSettingsDialog;
    private DesktopPalette palette = DesktopPalette.Light;
    private AppAppearance appearance;
    private AppAppearance? appearanceBeforePreview;
    private readonly Func<AppAppearance> systemAppearance = () => NativeWindow.SystemDarkMode() ? AppAppearance.Dark : AppAppearance.Light;
    private readonly List<Action<DesktopPalette>> themeBindings = [];
    private readonly Dictionary<CameraLens, RadioButton> cameraButtons;
    private bool updatingCameraButtons;
    private AppSettings connectionSettings;
    private bool startWithWindows;
    private bool statusIsError;
    private bool? cameraSetupSucceeded;
    private Control? streamTelemetry;
    private readonly RadioButton cropZoomMode;
    private readonly RadioButton phoneZoomMode;
    private ZoomMode zoomMode = ZoomMode.Crop;
    private bool updatingMainZoom;
    private CameraControlsState mainZoomState = new();
    private LatestZoomRequest<PhoneZoomTarget> mainZoomRequests = new();
    private double mainRequestedZoom = 1;
    private long mainZoomEdit;

    // Applies a changed device toggle; the microphone toggle is always turned back off.
    private async Task DeviceToggledAsync(CheckBox toggle)
    {
        // Changes made by code, or made while devices are being applied, are ignored.
        if (updatingDevices || changingDevices)
            return;
        if (ReferenceEquals(toggle, microphoneInput))
        {
            // The flag suppresses the toggle event raised by unchecking the microphone.
            updatingDevices = true;
            microphoneInput.Checked = false;
            updatingDevices = false;
            return;
        }
        await ApplyDevicesAsync();
    }

    // Explains how PC sound reaches the phone.
    private static string AudioSetupDescription() =>
        "Turn on Speaker above the preview to mirror sound from your current Windows output to your phone. Your PC speakers keep playing. No audio driver or output change is needed. Turn Speaker off to stop sending sound to your phone.";

    // Arms the buffered-frame timer for the next due background frame, or parks it.
    private void ScheduleBufferedBackgroundPublication()
    {
        lock (cropFrameGate)
        {
            TimeSpan? delay = backgroundGate?.BufferedFrameDelay;
            // Any of these conditions parks the timer. PublishBufferedBackgroundFrame re-checks
            // them under the lock before it writes.
            if (isFrozen || !webcamSharing || client is null || disconnecting || frameBuffer is null
                || !BackgroundOwnsOutput || PhoneOwnsOutput || exitRequested || IsDisposed || Disposing)
                delay = null;
            System.Threading.Timer? timer = bufferedBackgroundTimer;
            try
            {
                if (delay is null)
                {
                    // The timer is parked rather than disposed so it can be rearmed later.
                    // Disposal belongs to StopBackgroundSafetyTimer.
                    timer?.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }
                if (timer is null)
                {
                    // The timer captures the generation current when it is created. A timer built
                    // after StopBackgroundSafetyTimer therefore carries the new generation.
                    long generation = backgroundTimerGeneration;
                    timer = new System.Threading.Timer(_ => PublishBufferedBackgroundFrame(generation), null, Timeout.Infinite, Timeout.Infinite);
                }
                bufferedBackgroundTimer = timer;
                // An overdue frame gives a negative delay, which Timer.Change rejects. Zero or
                // less fires after 1 ms instead. The period is infinite, so each publication
                // rearms the timer itself.
                timer.Change(delay.Value <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : delay.Value, Timeout.InfiniteTimeSpan);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    // Publishes one due buffered frame from the timer thread and rearms the timer.
    private void PublishBufferedBackgroundFrame(long generation)
    {
        // A callback from a timer retired by StopBackgroundSafetyTimer carries an older generation
        // and does nothing.
        if (generation != Volatile.Read(ref backgroundTimerGeneration))
            return;
        // Only one buffered publication runs at a time. A tick that overlaps a running one is
        // dropped, and the running one rearms the timer when it finishes.
        if (Interlocked.CompareExchange(ref bufferedBackgroundPublicationActive, 1, 0) != 0)
            return;
        // Blocking on the lock here would hold a thread-pool thread while the UI thread or another
        // publisher works. When the lock is busy, the flag is released and the timer retries in 1
        // ms.
        if (!Monitor.TryEnter(cropFrameGate))
        {
            // The flag is cleared before rearming so the 1 ms retry is not rejected as an overlap.
            Interlocked.Exchange(ref bufferedBackgroundPublicationActive, 0);
            System.Threading.Timer? timer = Volatile.Read(ref bufferedBackgroundTimer);
            if (generation == Volatile.Read(ref backgroundTimerGeneration))
            {
                try { timer?.Change(1, Timeout.Infinite); }
                catch (ObjectDisposedException) { }
            }
            return;
        }
        try
        {
            // The generation is checked again under the lock, because StopBackgroundSafetyTimer
            // advances it while holding the same lock.
            if (generation != backgroundTimerGeneration || isFrozen || !webcamSharing || client is null || disconnecting
                || frameBuffer is null || !BackgroundOwnsOutput || PhoneOwnsOutput || exitRequested || IsDisposed || Disposing
                || backgroundGate?.BufferMilliseconds is not > 0)
                return;
            if (backgroundGate.TryTakeDueBufferedFrame(out var buffered) && buffered is not null)
            {
                DecodedVideoFrame? composed = backgroundGate.ComposeBufferedFrame(buffered);
                if (composed is not null)
                    PublishComposedBackgroundOutput(buffered.Frame, composed);
            }
        }
        catch (Exception exception)
        {
            FailBackgroundPublication(exception);
        }
        finally
        {
            // The flag is cleared before rescheduling so the next tick is accepted. The inner
            // finally releases the lock even if rearming throws.
            Interlocked.Exchange(ref bufferedBackgroundPublicationActive, 0);
            try
            {
                // Only the current generation rearms, so a retired timer never revives itself.
                if (generation == backgroundTimerGeneration)
                    ScheduleBufferedBackgroundPublication();
            }
            finally
            {
                Monitor.Exit(cropFrameGate);
            }
        }
    }

    // Writes one composed frame to the camera output and refreshes the wide preview.
    private void PublishComposedBackgroundOutput(DecodedVideoFrame source, DecodedVideoFrame composed)
    {
        frameBuffer?.WriteNv12(MirrorOutput(composed));
        lastBackgroundOutput = composed;
        lastBackgroundOutputView = (zoom, focusX, focusY);
        if (!isFrozen)
        {
            EnsureBackgroundSafetyTimer();
            ScheduleBackgroundWidePreview(source, composed, previewEpoch);
        }
    }

    // Closes the camera output after a failed background frame and reports the failure.
    private void FailBackgroundPublication(Exception error)
    {
        RecordProcessingDebugFailure(error, ProcessingDebugStage.Output);
        // With the buffer gone, later writes are skipped until CommitBackgroundSettings recreates
        // it.
        frameBuffer?.Dispose();
        frameBuffer = null;
        cropSourceFrame = null;
        cropSourceBitmap?.Dispose();
        cropSourceBitmap = null;
        // Turning background off rebuilds the frame buffer, as the message suggests.
        backgroundGate?.FailOutput("Camera output is unavailable: " + error.Message + " Retry the connection or turn off background.");
        lastBackgroundOutput = null;
        lastBackgroundOutputView = null;
        StopBackgroundSafetyTimer();
        InvalidateBackgroundPreview(true);
    }

    internal BackgroundSettings CurrentBackgroundSettings => backgroundSettings;

    internal bool BackgroundChangesPending => pendingBackgroundSettings is not null;

    /// <summary>
    /// When the phone owns the output, its status replaces the local gate's status.
    /// </summary>
    internal BackgroundStatus BackgroundStatus => PhoneOwnsOutput
        ? phoneBackgroundGate.Status
        : backgroundGate?.Status ?? new BackgroundStatus(BackgroundState.Off, "Background is off", false);

    internal Task? BackgroundPreparation { get; private set; }

    internal event Action<BackgroundStatus>? BackgroundStatusChanged;

    // Creates the local background gate on first use and forwards its status changes.
    private BackgroundOutputGate GetBackgroundGate()
    {
        if (backgroundGate is not null)
            return backgroundGate;
        backgroundGate = new BackgroundOutputGate(createBackgroundEngine, backgroundClock, ReadProcessingDebugCapture);
        backgroundGate.StatusChanged += status =>
        {
            // StatusChanged may fire off the UI thread. Only the latest status is kept and
            // delivered on the UI thread.
            Interlocked.Exchange(ref pendingBackgroundStatus, status);
            ScheduleBackgroundStatusUpdate();
        };
        return backgroundGate;
    }

    // Stores new background settings and applies them now, or after resuming when frozen.
    internal void ApplyBackgroundSettings(BackgroundSettings settings)
    {
        settings = settings.Normalize();
        // Equal settings are re-applied while a change is pending, so a pending change is never
        // left stranded.
        if (backgroundSettings == settings && pendingBackgroundSettings is null)
            return;
        backgroundSettings = settings;
        RecordProcessingDebugSettings();
        // While frozen, CurrentBackgroundSettings already reports the new value, but the commit
        // waits for ResumeBackground.
        if (isFrozen)
        {
            pendingBackgroundSettings = settings;
            BackgroundStatusChanged?.Invoke(this.BackgroundStatus with { Message = "Applies when resumed" });
            return;
        }
        CommitBackgroundSettings(settings);
    }

    // Turns background processing off or configures it and starts its preparation.
    private void CommitBackgroundSettings(BackgroundSettings settings)
    {
        // Each commit takes a new preparation generation. PauseBackground also advances it, so any
        // preparation started earlier carries a stale number.
        int generation = Interlocked.Increment(ref backgroundPreparationGeneration);
        pendingBackgroundSettings = null;
        // When the phone side takes these settings, the local gate is left untouched.
        if (CommitPhoneBackgroundSettings(settings, generation))
            return;
        if (!settings.Enabled)
        {
            lock (cropFrameGate)
            {
                InvalidateBackgroundPreview(true);
                backgroundGate?.TurnOff();
                StopBackgroundSafetyTimer();
                lastBackgroundOutput = heldBackgroundOutput = null;
                lastBackgroundOutputView = null;
                heldBackgroundCrop = [];
                preview.ProcessedPreview = false;
                committedBackgroundSettings = settings;
                // A failed publication disposes the frame buffer. Turning background off rebuilds
                // it so the plain crop output can resume.
                if (frameBuffer is null && webcamSharing && client is not null
                    && connectionSettings is { } connection && !disconnecting && !exitRequested && !IsDisposed && !Disposing)
                {
                    try
                    {
                        frameBuffer = new SharedFrameBuffer(connection.Resolution, connection.FrameRate, frameBufferPath);
                    }
                    catch (Exception exception)
                    {
                        SetStatus("Camera output could not be restored: " + exception.Message + " Retry the connection.", true);
                        BackgroundStatusChanged?.Invoke(new BackgroundStatus(BackgroundState.Off, "Background is off", false));
                        // On failure, the Off status has already been raised inside the lock, and
                        // no crop output is published.
                        return;
                    }
                }
                PublishCropOutput();
            }
            BackgroundStatusChanged?.Invoke(new BackgroundStatus(BackgroundState.Off, "Background is off", false));
            return;
        }
        BackgroundOutputGate gate = GetBackgroundGate();
        lock (cropFrameGate)
        {
            gate.SetKeepChair(settings.KeepChair);
            gate.ConfigureProcessing(settings);
            // The gate is enabled only once. Enabling it clears previews built from plain crop
            // output so they are not shown as processed.
            if (!gate.Enabled)
            {
                gate.Enable();
                InvalidateBackgroundPreview(true);
                PublishCropOutput();
            }
        }
        // Without a window handle, preparation waits for HandleCreated. The handler receives its
        // own delegate along with the gate, settings and generation captured now.
        if (!IsHandleCreated)
        {
            EventHandler? start = null;
            start = (_, _) => BackgroundHandleCreated(start!, gate, settings, generation);
            HandleCreated += start;
            return;
        }
        // Continuations run asynchronously, so code awaiting BackgroundPreparation does not resume
        // on the thread that completes it.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        BackgroundPreparation = completion.Task;
        _ = Task.Run(() => PrepareBackgroundAsync(gate, settings, generation, completion));
    }

    // Retries background processing now, or after resuming when frozen.
    internal void RetryBackground()
    {
        if (isFrozen)
        {
            pendingBackgroundSettings = backgroundSettings;
            BackgroundStatusChanged?.Invoke(this.BackgroundStatus with { Message = "Applies when resumed" });
            return;
        }
        lock (cropFrameGate)
        {
            if (PhoneOwnsOutput)
                phoneBackgroundReclaimPending = true;
            else
                backgroundGate?.Retry();
            InvalidateBackgroundPreview(true);
        }
        CommitBackgroundSettings(backgroundSettings);
    }

    // Drops queued and optionally displayed previews so stale scenes are not shown.
    private void InvalidateBackgroundPreview(bool clearDisplayed = true)
    {
        backgroundGate?.InvalidateSceneBridge();
        phoneBackgroundGate?.ClearScene();
        // Queued previews carry the epoch they were built under. Bumping it marks every queued
        // preview as stale.
        previewEpoch++;
        DiscardPendingPreview();
        // The displayed image is touched only on the UI thread. Other threads drop only the queued
        // preview.
        if (clearDisplayed && !InvokeRequired)
        {
            // The image is detached before disposal so the control never paints a disposed bitmap.
            Image? displayed = preview.Image;
            preview.Image = null;
            displayed?.Dispose();
            preview.ProcessedPreview = BackgroundOwnsOutput;
        }
    }

    // Publishes the current frame through the background gate; returns false when it is off.
    private bool PublishBackgroundOutput()
    {
        if (PublishPhoneBackgroundOutput())
            return true;
        if (backgroundGate?.Enabled != true)
            return false;
        try
        {
            // A frozen default-content freeze shows the held processed scene, captured in
            // PauseBackground under the same condition.
            if (heldBackgroundOutput is not null && isFrozen && freezeSettings.Content == default)
            {
                DecodedVideoFrame held = HeldBackgroundView();
                frameBuffer?.WriteNv12(MirrorOutput(held));
                lastBackgroundOutput = held;
                // The held view is re-framed on every call, so no live zoom or focus is recorded
                // for it.
                lastBackgroundOutputView = null;
                if (!previewHidden && !previewSuspended)
                    RefreshFrozenPreview();
                return true;
            }
            DecodedVideoFrame? source = cropSourceFrame;
            // A bitmap-only source is converted once into a frame, and the bitmap is released.
            if (source is null && cropSourceBitmap is not null)
            {
                source = cropSourceFrame = BackgroundCompositor.FromBitmap(cropSourceBitmap, bitmapSequence, 0, default(VideoColorInfo));
                cropSourceBitmap.Dispose();
                cropSourceBitmap = null;
            }
            // With no frame yet, nothing is written, but the background path still reports that it
            // handled the output.
            if (source is null)
                return true;
            // Demand is off while disconnecting or while a phone zoom change swaps the source.
            // During that swap the gate is not asked for new output.
            backgroundGate.SetDemand(webcamSharing && client is not null && !disconnecting && !phoneZoomSourceTransition && !awaitingPhoneZoomFrame);
            DecodedVideoFrame composed;
            if (backgroundGate.BufferMilliseconds > 0)
            {
                bool publishSafety;
                bool queued = backgroundGate.QueueBufferedFrame(source, zoom, focusX, focusY, backgroundDecodedAt, out publishSafety);
                EnsureBackgroundSafetyTimer();
                ScheduleBufferedBackgroundPublication();
                // A queued frame is published later by the buffered timer. A safety frame is
                // composed now only when the frame was not queued or the gate asks for one. The
                // out argument replaces source with the frame that matches the safety composition.
                if (queued && !publishSafety)
                    return true;
                composed = backgroundGate.ComposeBufferedSafety(source, zoom, focusX, focusY, backgroundDecodedAt, out source);
            }
            else
            {
                composed = backgroundGate.Compose(source, zoom, focusX, focusY, backgroundDecodedAt);
            }
            PublishComposedBackgroundOutput(source, composed);
        }
        catch (Exception exception)
        {
            // A failure closes the camera output, yet true is still returned, so the background
            // path keeps reporting that it handled the frame.
            FailBackgroundPublication(exception);
        }
        return true;
    }

    // Builds a throttled wide preview of the processed output off the UI thread.
    private void ScheduleBackgroundWidePreview(DecodedVideoFrame source, DecodedVideoFrame camera, long epoch)
    {
        if (previewHidden || previewSuspended || isFrozen)
            return;
        long now = Stopwatch.GetTimestamp();
        // At most one wide preview every 50 ms, roughly 20 per second.
        if (Stopwatch.GetElapsedTime(lastPreviewAt, now) < TimeSpan.FromMilliseconds(50))
            return;
        if (Interlocked.CompareExchange(ref previewConversionInFlight, 1, 0) != 0)
            return;
        // The timestamp advances only when this call wins the conversion slot.
        lastPreviewAt = now;
        // The client is captured so that a reconnect during the conversion discards the result.
        MjpegStreamClient? owner = client;
        long viewGeneration = Volatile.Read(ref cropViewGeneration);
        BackgroundOutputGate? gate = backgroundGate;
        BackgroundWidePreview? wide = null;
        try
        {
            wide = gate?.CreateWidePreview(source, camera, zoom, focusX, focusY, mirrored);
            if (wide is null)
                return;
            if (!ReferenceEquals(client, owner))
            {
                wide.Image.Dispose();
                return;
            }
            // The check runs later, on the UI side, so a preview the gate has since replaced is
            // not shown.
            QueueWideProcessedPreview(wide.Image, epoch, wide.NormalizedCrop, viewGeneration, () => gate!.IsWidePreviewCurrent(wide));
        }
        catch
        {
            wide?.Image.Dispose();
            ClearFailedWidePreview(epoch);
        }
        finally
        {
            Interlocked.Exchange(ref previewConversionInFlight, 0);
        }
    }

    // Discards the queued preview and clears the failed one on the UI thread.
    private void ClearFailedWidePreview(long epoch)
    {
        DiscardPendingPreview();
        SafeUi(() => ClearFailedWidePreviewImage(epoch), null);
    }

    // Holds the processed scene and stops background work while frozen.
    private void PauseBackground()
    {
        if (freezeSettings.Content == default)
            CaptureHeldScene();
        backgroundGate?.SetPaused(true);
        phoneBackgroundGate?.Invalidate();
        StopBackgroundSafetyTimer();
        // Retires any background preparation still running, so its result is ignored after the
        // freeze.
        Interlocked.Increment(ref backgroundPreparationGeneration);
        // Settings changed but not yet committed become pending, so ResumeBackground commits them.
        if (backgroundSettings != committedBackgroundSettings)
            pendingBackgroundSettings = backgroundSettings;
        InvalidateBackgroundPreview(true);
    }

    // Releases the held scene and applies settings changed while frozen.
    private void ResumeBackground()
    {
        ReleaseHeldMirrorScene();
        heldBackgroundOutput = null;
        heldBackgroundCrop = [];
        backgroundGate?.SetPaused(false);
        // The pre-freeze source is forgotten so composition restarts from fresh frames.
        backgroundGate?.InvalidateSource();
        InvalidateBackgroundPreview(true);
        BackgroundSettings? pending = pendingBackgroundSettings;
        if (pending is not null)
            CommitBackgroundSettings(pending);
        else
            PhoneBackgroundViewChanged();
        // The output is republished at once so the camera does not keep showing the held scene
        // until the next frame.
        if (BackgroundOwnsOutput)
            PublishCropOutput();
    }

    // Re-frames the held processed scene for the current rotation, zoom and focus.
    private DecodedVideoFrame HeldBackgroundView()
    {
        DecodedVideoFrame held = heldBackgroundOutput!;
        // Rotation change since the scene was held, in 0..359. For example, held at 270 and now at
        // 90 gives (90 - 270 + 360) % 360 = 180. The held focus is turned by the same amount into
        // the held frame's axes.
        int turn = (rotationDegrees - heldBackgroundRotation + 360) % 360;
        (double heldX, double heldY) = turn switch
        {
            90 => (1 - heldBackgroundFocusY, heldBackgroundFocusX),
            180 => (1 - heldBackgroundFocusX, 1 - heldBackgroundFocusY),
            270 => (heldBackgroundFocusY, 1 - heldBackgroundFocusX),
            _ => (heldBackgroundFocusX, heldBackgroundFocusY),
        };
        // Zoom is relative to the held frame. Held at 2x and now at 3x gives 1.5x. Zooming out
        // below the held zoom stays at 1, because the held frame holds nothing wider. The focus
        // offset is scaled by the held zoom: focusX 0.6 against a held 0.5 at 2x gives 0.5 + 0.1 *
        // 2 = 0.7.
        return DigitalZoom.Apply(
            held with { RotationDegrees = (held.RotationDegrees + turn) % 360 },
            Math.Max(1, zoom / heldBackgroundZoom),
            0.5 + (focusX - heldX) * heldBackgroundZoom,
            0.5 + (focusY - heldY) * heldBackgroundZoom,
            ref heldBackgroundCrop);
    }

    // Forgets the current background source, and on disconnect stops background output.
    private void InvalidateBackgroundSource(bool disconnected = false)
    {
        lock (cropFrameGate)
        {
            backgroundGate?.InvalidateSource();
            phoneBackgroundGate?.Invalidate();
            if (disconnected)
                DisconnectPhoneBackground();
            else if (PhoneOwnsOutput && !phoneZoomSourceTransition && !isFrozen)
                PhoneBackgroundViewChanged();
            if (disconnected)
                backgroundGate?.SetDemand(false);
            if (disconnected)
                StopBackgroundSafetyTimer();
            // While frozen, the displayed held image stays on screen.
            InvalidateBackgroundPreview(!isFrozen);
        }
    }

    // Starts the periodic timer that keeps the camera output fed when masks go stale.
    private void EnsureBackgroundSafetyTimer()
    {
        lock (cropFrameGate)
        {
            if (backgroundSafetyTimer is not null)
                return;
            long generation = backgroundTimerGeneration;
            // Fires every 50 ms with the generation captured now.
            backgroundSafetyTimer = new System.Threading.Timer(_ => PublishBackgroundSafetyFrame(generation), null, 50, 50);
        }
    }

    // Publishes the plain crop output when the mask is too old or processing is recovering.
    private void PublishBackgroundSafetyFrame(long generation)
    {
        // A busy lock skips this tick; the next one follows in 50 ms.
        if (generation != Volatile.Read(ref backgroundTimerGeneration) || !Monitor.TryEnter(cropFrameGate))
            return;
        try
        {
            if (generation != backgroundTimerGeneration || isFrozen || !webcamSharing || client is null || frameBuffer is null
                || disconnecting || !BackgroundOwnsOutput || exitRequested || IsDisposed || Disposing)
                return;
            // The plain crop is published while the mask is older than MaximumMaskAge or the gate
            // is recovering, so the camera never stalls on stale processing.
            if (backgroundClock.Elapsed(backgroundDecodedAt, backgroundClock.Timestamp) > BackgroundOutputGate.MaximumMaskAge
                || this.BackgroundStatus.State == BackgroundState.Recovering)
                PublishCropOutput();
        }
        catch (Exception exception)
        {
            FailBackgroundPublication(exception);
        }
        finally
        {
            Monitor.Exit(cropFrameGate);
        }
    }

    // Stops both background timers and retires their pending callbacks.
    private void StopBackgroundSafetyTimer()
    {
        lock (cropFrameGate)
        {
            // The generation is advanced before disposing because a callback already queued still
            // runs after Dispose. It then sees the new generation and returns. Callbacks that are
            // already running hold this lock, so they finish first.
            Interlocked.Increment(ref backgroundTimerGeneration);
            backgroundSafetyTimer?.Dispose();
            backgroundSafetyTimer = null;
            bufferedBackgroundTimer?.Dispose();
            bufferedBackgroundTimer = null;
        }
    }

    // Delivers the latest background status on the UI thread, coalescing bursts.
    private void ScheduleBackgroundStatusUpdate()
    {
        // At most one UI post is outstanding. Statuses arriving meanwhile overwrite
        // pendingBackgroundStatus, so only the latest one is delivered.
        if (Interlocked.CompareExchange(ref backgroundStatusUpdateScheduled, 1, 0) != 0)
            return;
        SafeUi(() =>
        {
            BackgroundStatus? status = Interlocked.Exchange(ref pendingBackgroundStatus, null);
            if (status is not null)
                BackgroundStatusChanged?.Invoke(status);
            // The flag is cleared before the re-check. A status stored between delivery and this
            // line is then picked up by a new post instead of being lost.
            Interlocked.Exchange(ref backgroundStatusUpdateScheduled, 0);
            if (Volatile.Read(ref pendingBackgroundStatus) is not null)
                ScheduleBackgroundStatusUpdate();
        }, () =>
        {
            // When the UI cannot be reached, the status is dropped and the flag cleared so a later
            // status can schedule again.
            Interlocked.Exchange(ref pendingBackgroundStatus, null);
            Interlocked.Exchange(ref backgroundStatusUpdateScheduled, 0);
        });
    }

    // Opens the background image store beside the settings file, or in a temporary folder for tests.
    private BackgroundAssetStore BackgroundAssets => backgroundAssetStore ??= new BackgroundAssetStore(
        settingsFilePath is not null
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(settingsFilePath))!, "Backgrounds")
            : enablePlatformIntegration
                ? null
                : Path.Combine(Path.GetTempPath(), "TeltaRia-background-tests", Guid.NewGuid().ToString("N")));
}
