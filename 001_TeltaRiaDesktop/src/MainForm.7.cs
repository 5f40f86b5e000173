/*
 * Runs the phone-side background feature, the phone camera focus and zoom controls, and the
 * recovery that follows a dropped connection. Background settings are committed either to a phone
 * gate, which composes output from frames the phone processed, or to a disable request. A
 * controller tied to one client sends those requests, and its Confirmed and Failed callbacks are
 * applied only while that client, controller and version are still current. Most shared crop and
 * gate state is changed under the cropFrameGate lock. Camera control changes are serialized
 * through a semaphore, and zoom changes are wrapped in a source transition that fences stale
 * frames. Connection failures decide whether to pause the output and reconnect.
 */
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.Json;
using TeltaRia.Video;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using DR = System.Drawing.Rectangle;

namespace TeltaRia.Desktop;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// False when the phone gate has not been created yet, so a missing gate counts as off.
    /// </summary>
    private bool PhoneOwnsOutput => phoneBackgroundGate?.Enabled == true;
    /// <summary>
    /// Either gate being enabled means background processing, not the raw camera, owns the output.
    /// </summary>
    private bool BackgroundOwnsOutput => PhoneOwnsOutput || backgroundGate?.Enabled == true;

    /// <summary>
    /// Built anew on each read from the current zoom, focus and rotation, so every request carries
    /// the view as it stands at that moment.
    /// </summary>
    private PhoneBackgroundView DesiredPhoneBackgroundView => new(zoom, focusX, focusY, rotationDegrees);

    /// <summary>
    /// Creates the phone gate once and reuses it. The status handler may fire on any thread, so the
    /// status is swapped into a field and only the latest value is shown by the scheduled UI
    /// update.
    /// </summary>
    private PhoneBackgroundOutputGate GetPhoneBackgroundGate()
    {
        if (phoneBackgroundGate is not null) return phoneBackgroundGate;
        phoneBackgroundGate = new PhoneBackgroundOutputGate(backgroundClock, ReadProcessingDebugCapture);
        phoneBackgroundGate.StatusChanged += status =>
        {
            Interlocked.Exchange(ref pendingBackgroundStatus, status);
            ScheduleBackgroundStatusUpdate();
        };
        return phoneBackgroundGate;
    }

    /// <summary>
    /// Returns true when the phone path keeps the settings. Phone-enabled settings turn the local
    /// gate off, enable the phone gate and upload the image. Otherwise a disable request goes out
    /// while the phone may still hold a background. False means the phone path holds nothing for
    /// these settings.
    /// </summary>
    private bool CommitPhoneBackgroundSettings(BackgroundSettings? settings, int generation)
    {
        if (settings?.Enabled == true && settings.Processing == BackgroundProcessing.Phone)
        {
            lock (cropFrameGate)
            {
                // Only one gate may own output, and clearing the stopping flag cancels a disable
                // that was in progress.
                backgroundGate?.TurnOff();
                phoneBackgroundStopping = false;
                var gateToUse = GetPhoneBackgroundGate();
                // On first enable, stale crop input is cleared so old camera frames are not
                // composed. An already enabled gate only takes the new pending view.
                if (!gateToUse.Enabled)
                {
                    ClearPhoneInput();
                    gateToUse.Enable(DesiredPhoneBackgroundView);
                }
                else
                    gateToUse.SetPending(DesiredPhoneBackgroundView);
                InvalidateBackgroundPreview(true);
                PublishCropOutput();
                // With no connection or camera sharing there is nobody to upload to. The gate is
                // left waiting and the settings count as committed.
                if (client is null || connectionSettings is null || !webcamSharing || disconnecting)
                {
                    gateToUse.Waiting(); committedBackgroundSettings = settings; return true;
                }
            }
            // InvokeAsync below needs a window handle, so the commit is retried when the handle
            // appears. The handler removes itself first, so it runs once.
            if (!IsHandleCreated) { EventHandler? start = null; start = (_, _) => { HandleCreated -= start!; CommitPhoneBackgroundSettings(settings, generation); }; HandleCreated += start; return true; }
            // The same asset is already encoded and cached, so the request is re-sent with the
            // stored bytes and no re-encoding.
            if (phoneBackgroundAssetId == settings.AssetId && phoneBackgroundUpload is not null)
            {
                committedBackgroundSettings = settings;
                QueuePhoneBackgroundRequest(true);
                return true;
            }
            // RunContinuationsAsynchronously keeps code awaiting BackgroundPreparation from
            // running inline inside the UI callback that completes the task.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            BackgroundPreparation = completion.Task;
            // Loading and JPEG encoding run on the thread pool, off the UI thread.
            _ = Task.Run(async () =>
            {
                byte[] bytes;
                try
                {
                    if (settings.AssetId is null)
                        throw new FileNotFoundException("Background image missing", settings.DisplayName);
                    using var image = BackgroundAssets.LoadImage(settings.AssetId);
                    bytes = EncodePhoneBackgroundImage(image);
                }
                catch
                {
                    // A missing asset, load failure or oversize encode cancels the preparation
                    // task and the pending image for this generation.
                    completion.TrySetCanceled(); CancelPendingBackgroundImage(generation); return;
                }
                try
                {
                    // A lowercase hex SHA-256 of the exact JPEG bytes, sent with the upload.
                    string hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                    await ((Control)this).InvokeAsync(() =>
                    {
                        // Stale result: a newer generation, a replaced settings object (compared
                        // by reference) or settings no longer set to phone. The work is dropped,
                        // but the task still completes normally.
                        if (backgroundPreparationGeneration != generation || backgroundSettings != settings || !settings.Enabled ||
                            settings.Processing != BackgroundProcessing.Phone)
                        {
                            completion.TrySetResult(); return;
                        }
                        committedBackgroundSettings = settings;
                        // The connection went away during encoding. The settings are committed,
                        // but the bytes are not cached for a later upload.
                        if (client is null || connectionSettings is null || !webcamSharing)
                        {
                            PublishCropOutput(); completion.TrySetResult(); return;
                        }
                        phoneBackgroundUpload = bytes;
                        phoneBackgroundUploadHash = hash;
                        phoneBackgroundAssetId = settings.AssetId;
                        phoneBackgroundReclaimPending = false;
                        QueuePhoneBackgroundRequest(true);
                        completion.TrySetResult();
                    });
                }
                catch { completion.TrySetCanceled(); }
            });
            return true;
        }
        // The disable path runs only if the phone owns output, a stop is under way, or the phone
        // may still hold a claimed background.
        if (!PhoneOwnsOutput && !phoneBackgroundStopping && !phoneBackgroundNeedsDisable) return false;
        lock (cropFrameGate)
        {
            // Without a connection, no phone can be told, so everything is torn down locally.
            if (client is null || connectionSettings is null || disconnecting)
            {
                StopLocalPhoneBackground(); return false;
            }
            // A disable that is owed is checked first, so the client reset is skipped then. If the
            // controller never claimed and the reset succeeds, no phone request is needed.
            if (!phoneBackgroundNeedsDisable && phoneBackgroundController?.HasClaimed != true &&
                client.ResetPhoneBackgroundExpectationForExplicitOff())
            {
                StopLocalPhoneBackground(); return false;
            }
            // The phone gate stays enabled in stopping mode, so output stays composed until the
            // Confirmed handler sees the phone report the background off.
            backgroundGate?.TurnOff(); phoneBackgroundStopping = true;
            GetPhoneBackgroundGate().Enable(DesiredPhoneBackgroundView);
            InvalidateBackgroundPreview(true); PublishCropOutput();
            QueuePhoneBackgroundRequest(false);
        }
        return true;
    }

    /// <summary>
    /// Fits the longest side into 2048 pixels and never upscales. For example, 4000x3000 gives a
    /// scale of 0.512 and an output of 2048x1536. Math.Max(1, …) keeps a very thin image from
    /// rounding a side down to 0: 1x5000 scales to width 0.4096, which becomes 1.
    /// </summary>
    internal static byte[] EncodePhoneBackgroundImage(Bitmap source)
    {
        const long MaxUpload = 20L * 1024 * 1024;
        double select = Math.Min(1, 2048.0 / Math.Max(source.Width, source.Height));
        int width = Math.Max(1, (int)Math.Round(source.Width * select));
        int height = Math.Max(1, (int)Math.Round(source.Height * select));
        // The 24bpp target has no alpha, so transparent areas come out as whatever DrawImage
        // leaves on the raster.
        using var raster = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(raster))
        { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(source, new Rectangle(Point.Empty, raster.Size)); }
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(Encoder.Quality, 90L);
        using var stream = new MemoryStream();
        // Single throws if the system has no JPEG encoder or more than one.
        raster.Save(stream, ImageCodecInfo.GetImageEncoders().Single(codec => codec.FormatID == ImageFormat.Jpeg.Guid), parameters);
        // Empty output, or output over 20 MiB, is rejected. The caller treats this like any other
        // encoding failure.
        if (stream.Length is <= 0 or > MaxUpload)
            throw new InvalidDataException("The phone background image exceeds the upload limit.");
        return stream.ToArray();
    }

    /// <summary>
    /// Returns null, despite the non-nullable type, when there is no client or settings, the camera
    /// is required but not shared, or a disconnect is under way. Callers test for null. The
    /// controller is reused while it is bound to the same client; otherwise the old one is disposed
    /// and a new one built, with an optional injected transport factory.
    /// </summary>
    private PhoneBackgroundController EnsurePhoneBackgroundController(bool requireCamera)
    {
        if (client is null || connectionSettings is null || (requireCamera && !webcamSharing) || disconnecting) return null!;
        if (phoneBackgroundController is not null && phoneBackgroundClient == client) return phoneBackgroundController;
        phoneBackgroundController?.Dispose();
        phoneBackgroundClient = client;
        // The client and controller are captured so the callbacks can ignore events that belong to
        // a replaced session.
        var active = client;
        var controller = new PhoneBackgroundController(createPhoneBackgroundTransport?.Invoke(active, connectionSettings) ??
            new PhoneBackgroundTransport(active, connectionSettings), phoneBackgroundSession);
        phoneBackgroundController = controller;
        controller.Confirmed += (version, state) => SafeUi(() =>
        {
            lock (cropFrameGate)
            {
                // Late events are ignored: another client, a replaced controller, an older request
                // version, or frozen video.
                if (client != active || phoneBackgroundController != controller || controller.Version != version || isFrozen) return;
                // The phone confirmed off during a stop, so nothing is owed anymore. Local state
                // is torn down but the controller is kept, then the background settings are
                // committed again so another mode can take over.
                if (!state.Enabled && phoneBackgroundStopping)
                {
                    phoneBackgroundNeedsDisable = false; StopLocalPhoneBackground(true);
                    CommitBackgroundSettings(backgroundSettings);
                }
                else if (!state.Enabled)
                {
                    backgroundGate?.InvalidateSource(); ClearPhoneInput();
                    InvalidateBackgroundPreview(true);
                }
                else
                {
                    // The phone now holds a background, so an explicit disable will be owed later
                    // even after a reconnect.
                    phoneBackgroundNeedsDisable = true;
                    InvalidateBackgroundPreview(true); phoneBackgroundGate?.Confirm(state); PublishCropOutput();
                }
            }
        });
        controller.Failed += (version, error) => SafeUi(() =>
        {
            lock (cropFrameGate)
            {
                if (client != active || phoneBackgroundController != controller || controller.Version != version || isFrozen) return;
                // Failures are shown only while the phone gate still owns output.
                if (!PhoneOwnsOutput) return;
                RecordProcessingDebugFailure(error, ProcessingDebugStage.PhoneCapability);
                phoneBackgroundGate?.Fail("Phone background is unavailable: " + error.Message + " Retry or turn it off.");
                InvalidateBackgroundPreview(true); PublishCropOutput();
            }
        });
        return controller;
    }

    /// <summary>
    /// Skipped while frozen, during a zoom source transition, or when enabling with no encoded
    /// image. A disable passes requireCamera false, so it can go out after camera sharing stopped.
    /// </summary>
    private void QueuePhoneBackgroundRequest(bool enabled)
    {
        if (isFrozen || phoneZoomSourceTransition || (enabled && phoneBackgroundUpload is null)) return;
        var controller = EnsurePhoneBackgroundController(enabled);
        if (controller is null)
        {
            // With no usable controller, the gate only shows a waiting status.
            phoneBackgroundGate?.Waiting();
            return;
        }
        phoneBackgroundGate?.SetPending(DesiredPhoneBackgroundView);
        InvalidateBackgroundPreview(true);
        PublishCropOutput();
        // The hash and bytes are sent only for enable. The reclaim flag is passed once and then
        // cleared.
        PhoneBackgroundControl = controller.QueueAsync(
            enabled,
            enabled ? phoneBackgroundUploadHash : null,
            enabled ? phoneBackgroundUpload : null,
            DesiredPhoneBackgroundView,
            phoneBackgroundReclaimPending);
        phoneBackgroundReclaimPending = false;
        // Reads the exception so a faulted request does not go unobserved. Errors are not handled
        // here.
        PhoneBackgroundControl.ContinueWith(static task => _ = task.Exception, TaskScheduler.Default);
    }

    /// <summary>
    /// A view change re-sends the current request: enable normally, or disable while stopping.
    /// </summary>
    private void PhoneBackgroundViewChanged()
    {
        if (!PhoneOwnsOutput || isFrozen) return;
        QueuePhoneBackgroundRequest(!phoneBackgroundStopping);
    }

    private void RefreshPhoneBackgroundConnection()
    {
        // Commits again whenever phone settings are active or a disable is still owed.
        if (backgroundSettings is { Enabled: true, Processing: BackgroundProcessing.Phone } || phoneBackgroundNeedsDisable)
            CommitBackgroundSettings(backgroundSettings);
    }

    private void ClearPhoneInput()
    {
        // Only the bitmap is disposed here; the other cached frames and outputs are just dropped.
        cropSourceFrame = null;
        cropSourceBitmap?.Dispose();
        cropSourceBitmap = null;
        lastBackgroundOutput = null;
        phoneBackgroundSafeSource = null;
        lastBackgroundOutputView = null;
    }

    /// <summary>
    /// The Confirmed handler passes true so the controller stays alive for later requests on the
    /// same client.
    /// </summary>
    private void StopLocalPhoneBackground(bool keepDisabledController = false)
    {
        if (!keepDisabledController)
        {
            phoneBackgroundController?.Dispose(); phoneBackgroundController = null; phoneBackgroundClient = null;
        }
        phoneBackgroundStopping = false;
        phoneBackgroundGate?.TurnOff();
        phoneBackgroundUpload = null;
        phoneBackgroundUploadHash = phoneBackgroundAssetId = null;
        ClearPhoneInput();
        InvalidateBackgroundPreview(true);
    }

    private void DisconnectPhoneBackground()
    {
        // The owed-disable flag is only ever set here, never cleared, so an earlier owed disable
        // survives.
        phoneBackgroundNeedsDisable |= phoneBackgroundController?.HasClaimed == true;
        phoneBackgroundController?.Dispose(); phoneBackgroundController = null; phoneBackgroundClient = null;
        phoneBackgroundGate?.Waiting();
    }

    /// <summary>
    /// Returns false only when the phone does not own output. True means the phone path handled the
    /// frame, even if composing failed.
    /// </summary>
    private bool PublishPhoneBackgroundOutput()
    {
        if (!PhoneOwnsOutput) return false;
        try
        {
            var source = cropSourceFrame;
            // A pending bitmap is converted to a frame once and then disposed. Later calls reuse
            // cropSourceFrame.
            if (source is null && cropSourceBitmap is { } image)
            {
                source = cropSourceFrame = BackgroundCompositor.FromBitmap(image, bitmapSequence, 0, default);
                image.Dispose(); cropSourceBitmap = null;
            }
            // With no input, a blank buffer of NV12 size (width*height*3/2) is used. For 1280x720
            // that is 1,382,400 bytes. It is created once and reused through ??=.
            if (source is null)
            {
                var resolution = StreamResolutionExtensions.Dimensions(connectionSettings?.Resolution ?? SelectedResolution);
                source = phoneBackgroundSafeSource ??= new DecodedVideoFrame(
                    new byte[resolution.Width * resolution.Height * 3 / 2], resolution.Width, resolution.Height, 0, 0, 0, default, null, 0, 0, true);
            }
            var output = phoneBackgroundGate!.Compose(source, backgroundDecodedAt, out var camera, out var view);
            frameBuffer?.WriteNv12(MirrorOutput(output));
            lastBackgroundOutput = output;
            // The view cache is cleared because this output belongs to the phone gate, not to a
            // local crop view.
            lastBackgroundOutputView = null;
            if (!isFrozen)
            {
                EnsureBackgroundSafetyTimer();
                SchedulePhoneBackgroundPreview(source, output, camera, view);
            }
        }
        catch (Exception error)
        {
            RecordProcessingDebugFailure(error, ProcessingDebugStage.Output);
            frameBuffer?.Dispose(); frameBuffer = null;
            ClearPhoneInput();
            phoneBackgroundGate!.Fail("Phone camera output is unavailable: " + error.Message + " Retry the connection or turn off background.");
            StopBackgroundSafetyTimer(); InvalidateBackgroundPreview(true);
        }
        return true;
    }

    /// <summary>
    /// Throttled to one preview per 50 ms and one conversion at a time. The flag is taken with
    /// CompareExchange and released in finally.
    /// </summary>
    private void SchedulePhoneBackgroundPreview(DecodedVideoFrame source, DecodedVideoFrame camera, DecodedVideoFrame wide, PhoneBackgroundView view)
    {
        if (previewHidden || previewSuspended || isFrozen) return;
        long now = Stopwatch.GetTimestamp();
        if (Stopwatch.GetElapsedTime(lastPreviewAt, now) < TimeSpan.FromMilliseconds(50)) return;
        if (Interlocked.CompareExchange(ref previewConversionInFlight, 1, 0) != 0) return;
        // The timestamp advances only after the flag is won, so a rejected attempt does not reset
        // the throttle.
        lastPreviewAt = now;
        var gate = phoneBackgroundGate!;
        // These values are captured now so the validation checks can reject a preview that
        // finishes after the gate, epoch, crop geometry or expected state has changed.
        long epoch = previewEpoch, geometryGeneration = cropViewGeneration, decodedAt = backgroundDecodedAt;
        var expected = gate.Expected;
        BackgroundWidePreview? preview = null;
        try
        {
            // With a wide frame, the preview shows the crop computed from the view. The queued
            // check needs the same gate, the same expected state and CanPublish for this source.
            if (wide is not null)
            {
                preview = BackgroundWidePreviewRenderer.RenderSource(
                    wide, BackgroundGeometry.Crop(wide, view.CropZoom, view.FocusX, view.FocusY), mirrored);
                QueueWideProcessedPreview(preview.Image, epoch, preview.NormalizedCrop, geometryGeneration,
                    () => ReferenceEquals(gate, phoneBackgroundGate) && gate.Expected == expected && gate.CanPublish(source, decodedAt));
            }
            else
            {
                // Otherwise the whole camera frame is shown. A held scene must still be the
                // current held scene when the preview is published.
                var held = gate.IsHeldScene(camera);
                preview = BackgroundWidePreviewRenderer.RenderSource(camera, new BackgroundGeometry(0, 0, camera.Width, camera.Height), mirrored);
                QueuePreviewCore(preview.Image, epoch, true, true, null, geometryGeneration, () =>
                    ReferenceEquals(gate, phoneBackgroundGate) && gate.Enabled && gate.Expected == expected &&
                    (!held || gate.IsHeldSceneCurrent(camera)));
            }
        }
        catch { preview?.Image.Dispose(); ClearFailedWidePreview(epoch); }
        finally { Interlocked.Exchange(ref previewConversionInFlight, 0); }
    }

    private (MjpegStreamClient, CameraLens)? ReadPhoneCameraSession()
    {
        var active = client;
        var settings = connectionSettings;
        // Returns the client and lens only when camera controls are currently readable.
        if (active is null || settings is null || ReadCameraControls() is null) return null;
        return (active, settings.Camera);
    }

    private CameraControlsState? ReadCameraControls()
    {
        // Null during a connection gap, with sharing off, or while a camera or capture-settings
        // change is applying. Otherwise it is the last reported state, which may itself be null.
        if (!isConnected || !webcamSharing || phoneChangingCamera || changingCamera || applyingCaptureSettings) return null;
        return phoneCameraControls;
    }

    private string CameraControlsUnavailableReason()
    {
        if (!isConnected) return "Connect your phone to adjust its camera.";
        if (!webcamSharing) return "Turn Camera on to adjust focus and camera zoom.";
        if (phoneChangingCamera || changingCamera || applyingCaptureSettings) return "Waiting for the camera to finish changing…";
        // The checks follow ReadCameraControls in order. This fallback covers the case where they
        // all pass but no control state was ever reported.
        return "Update the Android app to use focus and camera zoom controls.";
    }

    private double ReadCropZoom() => zoom;

    private void SetCropZoom(double value)
    {
        // Non-finite values are rejected before the view lock is checked.
        if (!double.IsFinite(value)) throw new ArgumentOutOfRangeException(nameof(value));
        if (!CanAdjustView) throw new InvalidOperationException("Resume the camera to adjust crop zoom.");
        SetZoom(value, true);
    }

    private async Task SetPhoneFocusAsync(string mode, bool refocus)
    {
        var controls = ReadCameraControls() ?? throw new InvalidOperationException(CameraControlsUnavailableReason());
        // Refocus overrides the mode. Locking needs lock support unless only a refocus is asked.
        // The mode name is validated after the capability checks.
        if (!controls.FocusSupported || (!refocus && mode == "locked" && !controls.FocusLockSupported))
            throw new InvalidOperationException("This phone camera does not support that focus control.");
        if (mode is not ("auto" or "locked")) throw new ArgumentException("Choose Auto or Lock focus.", nameof(mode));
        await ChangePhoneCameraControlsAsync(focus: refocus ? "refocus" : mode);
    }

    private PhoneZoomTarget CapturePhoneZoomTarget(double value)
    {
        var controls = ReadCameraControls() ?? throw new InvalidOperationException(CameraControlsUnavailableReason());
        if (!ZoomSlider.IsAvailable(controls) || !double.IsFinite(value) || value < controls.MinZoom || value > controls.MaxZoom)
            throw new ArgumentOutOfRangeException(nameof(value), "Choose a zoom within this camera's range.");
        // Records the client and lens at request time, so the change is rejected if either is
        // replaced before it runs.
        return new(client!, connectionSettings!.Camera, value);
    }

    private Task SetPhoneZoomAsync(double value) => SetPhoneZoomTargetAsync(CapturePhoneZoomTarget(value));

    private Task SetPhoneZoomTargetAsync(PhoneZoomTarget target) => ChangePhoneCameraControlsAsync(zoom: target.Value, expectedClient: target.Client, expectedCamera: target.Camera);

    /// <summary>
    /// The semaphore lets one control request run at a time. The steps are: recheck on the UI
    /// thread and start a zoom transition, send the request, check on the UI thread that the
    /// session is unchanged, then store the state and refresh the controls.
    /// </summary>
    private async Task ChangePhoneCameraControlsAsync(string? focus = null, double? zoom = null,
        MjpegStreamClient? expectedClient = null, CameraLens? expectedCamera = null)
    {
        // Captured before any await so the reply can be matched against the session that sent it.
        var active = client;
        var settings = connectionSettings;
        if (active is null || settings is null || ReadCameraControls() is null)
            throw new InvalidOperationException(CameraControlsUnavailableReason());
        await phoneCameraControlGate.WaitAsync();
        bool zoomTransitionStarted = false;
        try
        {
            await ((Control)this).InvokeAsync(() =>
            {
                if (ReadCameraControls() is null) throw new InvalidOperationException(CameraControlsUnavailableReason());
                if (zoom is not null)
                {
                    // A zoom change needs its captured client and lens to still be current before
                    // the transition begins.
                    if (client != expectedClient || connectionSettings?.Camera != expectedCamera)
                        throw new InvalidOperationException("The camera changed before the zoom transition could start.");
                    BeginPhoneZoomSourceTransition();
                    zoomTransitionStarted = true;
                }
            });
            var state = await active.SetPhoneCameraControlsAsync(settings, focus, zoom);
            await ((Control)this).InvokeAsync(() =>
            {
                // Reference checks reject a reply that belongs to a session replaced by a
                // reconnect while the phone answered.
                if (!ReferenceEquals(client, active) || !ReferenceEquals(connectionSettings, settings) ||
                    (zoom is not null && (expectedClient is null || !ReferenceEquals(expectedClient, active) ||
                    (expectedCamera is not null && !settings.Camera.Equals(expectedCamera)))))
                {
                    throw new InvalidOperationException("The camera changed while the phone was answering its previous focus or zoom request.");
                }
                phoneCameraControls = state;
                UpdateFocusControls(); RefreshMainZoomControls(); (activeSettingsDialog as SettingsDialog)?.RefreshCameraControls();
            });
        }
        finally
        {
            // The nested finally releases the semaphore even if ending the transition throws.
            try
            {
                if (zoomTransitionStarted && !((Control)this).IsDisposed)
                    await ((Control)this).InvokeAsync(EndPhoneZoomSourceTransition);
            }
            finally
            {
                phoneCameraControlGate.Release();
                if (!((Control)this).IsDisposed)
                    await ((Control)this).InvokeAsync(RefreshCameraSettings);
            }
        }
    }

    private void BeginPhoneZoomSourceTransition()
    {
        lock (cropFrameGate)
        {
            // The flag blocks background requests during the zoom. Fencing invalidates frames
            // captured before the change.
            phoneZoomSourceTransition = true;
            FencePhoneCameraView();
        }
    }

    private void EndPhoneZoomSourceTransition()
    {
        lock (cropFrameGate)
        {
            // Fencing again invalidates frames captured while the zoom was changing.
            phoneZoomSourceTransition = false;
            FencePhoneCameraView();
        }
    }

    private void FencePhoneCameraView()
    {
        // Raising the generation marks earlier frames as stale and flags that a fresh frame is
        // awaited. Background demand stops until the source is rebuilt.
        Interlocked.Increment(ref phoneCameraViewGeneration);
        awaitingPhoneZoomFrame = true;
        backgroundGate?.SetDemand(false);
        InvalidateBackgroundSource(false);
        PublishCropOutput();
    }

    private void RefreshCameraSettings()
    {
        if (IsDisposed || Disposing) return;
        RefreshMainZoomControls();
        if (activeSettingsDialog is SettingsDialog settings) settings.RefreshCameraControls();
    }

    internal bool RecoveryOutputActive => recoveryOutputActive;
    internal bool RecoveryWaitingForFrame => recoveryStreamStarted &&
        recoveryLiveFrame is { Task: { IsCompleted: false } } && client is not null;
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    [System.ComponentModel.Browsable(false)]
    internal TimeSpan RecoveryTimeout { get; set; } = RecoveryTimeoutValue;

    /// <summary>
    /// The device id is returned only while the address and port fields still match the remembered
    /// identity. Editing either field hides it.
    /// </summary>
    private string? CurrentPhoneDeviceId =>
        identityAddress == addressInput.Text.Trim() && int.TryParse(portInput.Text, out var port) && port == identityPort ? phoneDeviceId : null;

    private void RememberPhoneIdentity(string address, int port, string identity)
    {
        identityAddress = address.Trim();
        identityPort = port;
        // A GUID is stored in hyphenated "D" form; any other value stores null.
        phoneDeviceId = Guid.TryParse(identity, out var id) ? id.ToString("D") : null;
    }

    private void CancelRecovery()
    {
        // The flag is set even if no recovery is running. HandleConnectionFailureAsync clears it
        // on a new failure and checks it before reconnecting.
        recoveryCancellation?.Cancel();
        recoveryCancelledByUser = true;
    }

    private RecoveryPauseSnapshot CaptureRecoveryPause()
    {
        lock (cropFrameGate)
            return new RecoveryPauseSnapshot(cropSourceFrame, (Bitmap?)cropSourceBitmap?.Clone(), isFrozen && !automaticRecoveryPause);
    }

    private void RestoreRecoveryPause(RecoveryPauseSnapshot paused)
    {
        lock (cropFrameGate)
        {
            // Forces a frozen state. The bitmap is cloned again so the caller can dispose the
            // snapshot.
            isFrozen = true;
            PauseBackground();
            automaticRecoveryPause = !paused.ManualPause;
            cropSourceFrame = paused.Frame;
            cropSourceBitmap?.Dispose();
            cropSourceBitmap = (Bitmap?)paused.Image?.Clone();
        }
        if (pauseVideo is null && pauseImage is null)
            StartPauseContent();
        freezeButton.Text = "Resume video";
        freezeButton.Enabled = true;
        freezeButton.BackColor = Color.FromArgb(46, 83, 88);
        liveDot.BackColor = Amber;
        liveTextLabel.Text = "Paused";
        UpdatePauseControls();
    }

    /// <summary>
    /// Returns true when the video is already live. Returns false for a manual pause, or when there
    /// is no client, a disconnect, or an exit. The UI update is skipped if the client changed or
    /// the video froze again.
    /// </summary>
    private bool TryResumeRecoveryPause()
    {
        lock (cropFrameGate)
        {
            if (!isFrozen) return true;
            if (!automaticRecoveryPause) return false;
            if (client is null || disconnecting || exitRequested) return false;
            StopPauseVideo();
            automaticRecoveryPause = false;
            recoveryOutputActive = false;
            isFrozen = false;
            ResumeBackground();
        }

        var expected = client;
        SafeUi(() =>
        {
            if (client is null || !ReferenceEquals(client, expected) || isFrozen) return;
            freezeButton.Text = "Freeze video";
            freezeButton.BackColor = Graphite;
            liveTextLabel.Text = "Online";
            liveDot.BackColor = Teal;
            UpdateZoomLabel();
            UpdatePauseControls();
            UpdateTrayActions();
            SetStatus("Live video restored.", false);
        });
        return true;
    }

    private void NotifyRecoveryFrameReceived()
    {
        if (!webcamSharing || client is null || disconnecting || exitRequested) return;
        hasReceivedLiveFrame = true;
        isConnected = true;
        // TrySetResult succeeds only for the first frame after the wait task was created, so later
        // frames stop here.
        if (recoveryLiveFrame?.TrySetResult(true) != true) return;
        bool manualPause = isFrozen && !automaticRecoveryPause;
        // A manual pause outlives the reconnect, so recovery output no longer drives the display.
        if (manualPause) recoveryOutputActive = false;
        var expected = client;
        SafeUi(() =>
        {
            if (client is null || !ReferenceEquals(client, expected)) return;
            connectButton.Text = "Disconnect";
            connectButton.Enabled = true;
            if (manualPause && isFrozen)
            {
                freezeButton.Text = "Resume video";
                freezeButton.Enabled = true;
                liveTextLabel.Text = "Paused";
                SetStatus("Reconnected · video remains manually paused.", false);
            }
            UpdateTrayActions();
        });
    }

    private bool CachedPauseContentAvailable =>
        freezeSettings.Content is not FreezeContent.Video && pauseCache is not null;

    private void BeginRecoveryOutput(RecoveryPauseSnapshot paused)
    {
        // Recovery output needs camera sharing and a frame buffer; otherwise nothing is restored.
        recoveryOutputActive = webcamSharing && frameBuffer is not null;
        if (!recoveryOutputActive) return;
        RestoreRecoveryPause(paused);
        freezeButton.Enabled = false;
        liveTextLabel.Text = "Reconnecting";
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so an HttpRequestException counts only when it has no
    /// status code. Socket, timeout, cancellation and end-of-stream errors also count.
    /// </summary>
    internal static bool IsRecoverableConnectionError(Exception error) =>
        error is HttpRequestException request && request.StatusCode is null ||
        error is System.Net.Sockets.SocketException or TimeoutException or OperationCanceledException or EndOfStreamException ||
        error is IOException { InnerException: System.Net.Sockets.SocketException };

    private async Task HandleConnectionFailureAsync(MjpegStreamClient? expected, AppSettings settings, Exception error, bool allowRecovery)
    {
        // Failures from a client that has already been replaced are ignored.
        if (expected is not null && !ReferenceEquals(client, expected)) return;
        // During a recovery attempt, the failure is reported to the waiting recovery instead of
        // starting another one.
        if (recoveryCancellation is not null)
        {
            if (IsRecoverableConnectionError(error) && hasReceivedLiveFrame && settings.WebcamEnabled)
            {
                using var snapshot = CaptureRecoveryPause();
                if (snapshot is not null) BeginRecoveryOutput(snapshot);
            }
            recoveryAttemptError = error;
            await DisconnectAsync(keepStatus: true, preserveOutput: recoveryOutputActive);
            recoveryConnectionFailed?.TrySetResult(error);
            return;
        }
        recoveryCancelledByUser = false;
        bool recoverable = allowRecovery && IsRecoverableConnectionError(error);
        // A live frame means recovery output is active, a frame was received with the webcam on,
        // or, with the webcam off, just a connection.
        bool hasLiveFrame = recoveryOutputActive || (settings.WebcamEnabled ? hasReceivedLiveFrame : isConnected);
        bool manualCandidate = false;
        // The user is asked only when nothing live was shown yet and cached pause content exists.
        if (recoverable && !hasLiveFrame && settings.WebcamEnabled && CachedPauseContentAvailable)
            manualCandidate = askShowPauseOnConnectFailure();
        // Recovery needs a recoverable error plus a live frame, the user's consent, or automatic
        // IP recovery with a stored device GUID.
        bool recover = recoverable && (hasLiveFrame || manualCandidate ||
            (autoIpRecovery && Guid.TryParse(settings.PhoneDeviceId, out _)));
        bool resumeWithCurrentSettings = captureApplyRequested && HasPendingCaptureSettings;
        // A pending capture-settings apply reconnects with the selected resolution and frame rate.
        if (recover && resumeWithCurrentSettings)
            settings = settings with { Resolution = SelectedResolution, FrameRate = SelectedFrameRate };
        // && binds first, so a snapshot is taken when recovering with a live frame or for a manual
        // candidate.
        using var paused = recover && hasLiveFrame || manualCandidate ? CaptureRecoveryPause() : null;
        if (paused is not null && (hasLiveFrame || manualCandidate)) BeginRecoveryOutput(paused);
        SetStatus(FriendlyConnectionError(error), true);
        await DisconnectAsync(keepStatus: true, preserveOutput: recoveryOutputActive);
        // Recovery starts only if the user did not cancel during the disconnect, the form still
        // exists, no exit is requested and no new client connected meanwhile.
        if (recover && !recoveryCancelledByUser && !IsDisposed && !exitRequested && client is null)
            await RecoverPhoneAsync(settings, paused);
    }
}
