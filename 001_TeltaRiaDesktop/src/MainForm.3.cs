/*
 * Manages the capture controls, turns incoming phone frames into crop-source state and preview
 * images, shows stream metrics, and handles lens switching, preview visibility and zoom. Capture
 * edits are applied while connected by disconnecting and reconnecting with the new resolution and
 * frame rate. Frame callbacks store the newest frame as the crop source under cropFrameGate and
 * may queue a preview bitmap into a single pending slot; SchedulePreviewUpdate then posts at most
 * one DrainPreview through SafeUi, which moves the bitmap into the preview control. previewEpoch,
 * cropViewGeneration, phoneCameraViewGeneration and captured client references let late work from
 * an older session or view be dropped instead of shown.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using TeltaRia.Video;


namespace TeltaRia.Desktop;

internal sealed partial class MainForm
{
    /// <summary>
    /// Syncs the preset buttons with the selected resolution and frame rate, then rewrites the hint
    /// text. updatingCaptureMode makes any nested call during the button loop return at once.
    /// </summary>
    private void UpdateCaptureMode()
    {
        if (updatingCaptureMode)
        {
            return;
        }

        updatingCaptureMode = true;
        var presetMode = SelectedCaptureMode;
        // When SelectedCaptureMode matches a preset, only its button is checked. When it is null
        // (a manual combination), every button is cleared.
        foreach (var (mode, button) in captureModeButtons)
        {
            button.Checked = presetMode == mode;
        }

        updatingCaptureMode = false;
        UpdateCaptureActions();
        // CaptureModes.Summary may return null for a preset, and then the manual description is
        // shown instead. It is written after the capture actions, which set their own hint.
        captureModeHint.Text = (presetMode is { } preset
            ? CaptureModes.Summary(preset)
            : null) ?? $"Manual: {SelectedResolution.Label()} / {SelectedFrameRate.Label()} target.";
    }

    /// <summary>
    /// Editing is allowed only while webcam sharing is on and no disconnect, apply, camera switch,
    /// recovery or exit is in progress. With no client, edits are allowed. With a client, it must
    /// already be connected.
    /// </summary>
    private bool CanEditCaptureSettings =>
        webcamInput.Checked && !recoveryOutputActive && !changingDevices && !exitRequested && !disconnecting
        && !applyingCaptureSettings && !changingCamera && !phoneChangingCamera && recoveryCancellation == null
        && (client == null || isConnected);

    /// <summary>
    /// Only resolution and frame rate count as pending; lens changes go through CameraChanged.
    /// Nothing is pending without an active connection, because connectionSettings is then null.
    /// </summary>
    private bool HasPendingCaptureSettings =>
        connectionSettings != null
        && (SelectedResolution != connectionSettings.Resolution
            || SelectedFrameRate != connectionSettings.FrameRate);

    /// <summary>
    /// Refreshes enabled states, the hint and its tooltip. It also starts the automatic apply. This
    /// method is called on every metrics update, so a requested change is retried until it can be
    /// applied. The apply button is always kept hidden.
    /// </summary>
    private void UpdateCaptureActions()
    {
        var canEdit = CanEditCaptureSettings;
        resolutionInput.Enabled = canEdit;
        frameRateInput.Enabled = canEdit;
        foreach (var button in captureModeButtons.Values)
        {
            button.Enabled = canEdit;
        }

        advancedCaptureButton.Enabled = canEdit;
        cameraInput.Enabled = canEdit;
        foreach (var button in cameraButtons.Values)
        {
            button.Enabled = canEdit;
        }
        // The tray's Camera items follow the lens tabs.
        trayBackCameraItem.Enabled = trayFrontCameraItem.Enabled = canEdit;
        applyCaptureButton.Visible = false;
        applyCaptureButton.Enabled = false;

        var requested = $"{SelectedResolution.Label()} / {SelectedFrameRate.Label()} target";
        // Priority of the hint text: an apply in progress, then an unapplied request, then the
        // phone's capture plan, and last the requested target with the background quality.
        captureModeHint.Text = applyingCaptureSettings
            ? $"Applying {requested}…"
            : HasPendingCaptureSettings
                ? $"Requested: {requested} · applies automatically"
                : phoneCapturePlan is { } plan
                    ? $"{plan.Width}×{plan.Height} · {plan.SelectedFps} fps selected ({(int)SelectedFrameRate} target)"
                    : $"{requested} · {CurrentBackgroundSettings.Quality} background";
        deviceToolTip.SetToolTip(
            captureModeHint,
            phoneCapturePlan is { } activePlan
                ? $"Capture target: {requested}. Phone selected {activePlan.Width}×{activePlan.Height} at {activePlan.SelectedFps} fps; this is the camera plan, not measured delivery."
                : connectionSettings is { } activeSettings && HasPendingCaptureSettings
                    ? $"Active request: {activeSettings.Resolution.Label()} / {activeSettings.FrameRate.Label()}. New request: {requested}. Applying automatically."
                    : "Capture changes apply automatically while connected. The phone may use a lower supported resolution or frame rate.");
        // captureApplyScheduled allows only one posted apply at a time, even though this method
        // runs often. The client is captured so the posted work does nothing if the session is
        // replaced before it runs.
        if (captureApplyRequested && canEdit && isConnected && HasPendingCaptureSettings && !captureApplyScheduled)
        {
            captureApplyScheduled = true;
            var expectedClient = client;
            SafeUi(async () =>
            {
                // The flag is cleared before the checks, so a request made during the await below
                // can schedule a new apply. The second SafeUi callback also clears it if the
                // posted work never runs.
                captureApplyScheduled = false;
                if (!captureApplyRequested || client != expectedClient || IsDisposed || Disposing || exitRequested)
                {
                    return;
                }
                await ApplyCaptureSettingsAsync();
            }, () => captureApplyScheduled = false);
        }
    }

    /// <summary>
    /// Applies the pending resolution and frame rate by fully disconnecting and then reconnecting.
    /// The entry conditions are checked again because the scheduled call can run after the state
    /// has changed.
    /// </summary>
    private async Task ApplyCaptureSettingsAsync()
    {
        if (!CanEditCaptureSettings || !isConnected || !HasPendingCaptureSettings)
        {
            return;
        }

        // The explicit action always supersedes an earlier control-change request.
        captureApplyRequested = false;

        // Validation happens before disconnecting, so invalid input reports an error and leaves
        // the current session running.
        var candidate = ReadSettings();
        var error = candidate.Validate();
        if (error != null)
        {
            SetStatus(error, true);
            return;
        }

        // Setting applyingCaptureSettings before UpdateCaptureActions makes CanEditCaptureSettings
        // false. This disables the controls, makes the hint read "Applying…", and makes
        // ToggleConnectionAsync ignore clicks until the finally block.
        applyingCaptureSettings = true;
        connectButton.Enabled = false;
        UpdateCaptureActions();
        UpdateTrayActions();
        try
        {
            SetStatus("Applying capture settings…", false);
            await DisconnectAsync(keepStatus: true);
            if (exitRequested || IsDisposed)
            {
                return;
            }

            // The other fields are read again after the disconnect, but the resolution, frame rate
            // and lens validated above are kept. This way the reconnect uses the requested capture
            // settings even if the inputs changed during the await. The re-read values are not
            // validated again.
            candidate = ReadSettings() with
            {
                Resolution = candidate.Resolution,
                FrameRate = candidate.FrameRate,
                Camera = candidate.Camera
            };
            await ConnectAsync(candidate);
        }
        catch (Exception ex)
        {
            // Failures are reported only while the form is still alive and not exiting.
            if (!IsDisposed && !Disposing && !exitRequested)
            {
                SetStatus(FriendlyConnectionError(ex), true);
            }
        }
        finally
        {
            // SetInputsEnabled(client == null) re-enables the connection fields only when no
            // session came back. It also calls UpdateCaptureActions.
            applyingCaptureSettings = false;
            if (!IsDisposed && !Disposing && !exitRequested)
            {
                connectButton.Enabled = !disconnecting && !exitRequested;
                SetInputsEnabled(client == null);
                UpdateTrayActions();
            }
        }
    }

    /// <summary>
    /// While connected, the saved resolution, frame rate and lens are those of the active session,
    /// not edits that have not been applied yet. Without a connection, the form's current values
    /// are saved.
    /// </summary>
    private AppSettings ReadSettingsForSave()
    {
        var active = connectionSettings;
        return active == null
            ? ReadSettings()
            : ReadSettings() with
            {
                Resolution = active.Resolution,
                FrameRate = active.FrameRate,
                Camera = active.Camera
            };
    }

    /// <summary>
    /// Pause state is reloaded every time. Everything after that runs only with platform
    /// integration. Setup checks and discovery are started without awaiting. With "--tray"
    /// (case-insensitive), discovery is skipped and hiding is posted with BeginInvoke so it runs
    /// after Shown handling finishes.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ReloadPauseCache();
        if (!enablePlatformIntegration)
        {
            return;
        }
        var startHidden = Environment.GetCommandLineArgs()
            .Contains("--tray", StringComparer.OrdinalIgnoreCase);
        CheckCameraSetupAsync(automatic: true, startInTray: startHidden);
        if (!startHidden)
        {
            AutoDiscoverAsync();
        }
        if (startHidden)
        {
            BeginInvoke(HideToTray);
        }
    }

    /// <summary>
    /// Builds settings from the inputs. A port that does not parse becomes 0. An empty resolution,
    /// frame-rate or camera selection falls back to Hd720, Fps30 and Back. The same defaults are
    /// used by SelectedResolution and SelectedFrameRate.
    /// </summary>
    private AppSettings ReadSettings()
    {
        var host = addressInput.Text.Trim();
        var port = int.TryParse(portInput.Text.Trim(), out var parsedPort) ? parsedPort : 0;
        return new AppSettings(
            host,
            port,
            codeInput.Text,
            resolutionInput.SelectedItem is ResolutionChoice resolution ? resolution.Value : StreamResolution.Hd720,
            frameRateInput.SelectedItem is FrameRateChoice frameRate ? frameRate.Value : StreamFrameRate.Fps30,
            cameraInput.SelectedItem is CameraChoice camera ? camera.Value : CameraLens.Back,
            startWithWindows,
            appearanceBeforePreview ?? appearance,
            Volatile.Read(ref rotationDegrees),
            webcamInput.Checked,
            false,
            speakerInput.Checked,
            speakerVolume,
            cameraFormatMode,
            zoom,
            focusX,
            focusY,
            freezeSettings,
            autoDiscovery,
            CurrentPhoneDeviceId,
            autoIpRecovery,
            zoomMode,
            CurrentBackgroundSettings,
            mirrored);
    }

    internal StreamResolution SelectedResolution =>
        resolutionInput.SelectedItem is ResolutionChoice choice ? choice.Value : StreamResolution.Hd720;

    internal StreamFrameRate SelectedFrameRate =>
        frameRateInput.SelectedItem is FrameRateChoice choice ? choice.Value : StreamFrameRate.Fps30;

    /// <summary>
    /// A single connect button with several outcomes. It cancels an automatic reconnection, ignores
    /// clicks during disconnect, exit or apply, disconnects a live or pending session, resumes an
    /// offline recovery output, or opens a new connection.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        if (recoveryCancellation != null)
        {
            CancelRecovery();
            await DisconnectAsync(keepStatus: true);
            if (IsDisposed || exitRequested)
            {
                return;
            }

            SetStatus("Automatic reconnection cancelled. Connect when you're ready.", false);
            return;
        }

        if (disconnecting || exitRequested || applyingCaptureSettings)
        {
            return;
        }
        if (isConnected || client != null)
        {
            await DisconnectAsync();
            return;
        }
        // recoveryOutputActive with no client means output is held offline. Recovery starts from a
        // pause snapshot, and the using statement disposes it once RecoverPhoneAsync finishes.
        if (recoveryOutputActive)
        {
            recoveryCancelledByUser = false;
            using var pausedSnapshot = CaptureRecoveryPause();
            await RecoverPhoneAsync(ReadSettings(), pausedSnapshot);
        }
        else
        {
            await ConnectAsync(ReadSettings());
        }
    }

    /// <summary>
    /// Handles a bitmap frame. This method owns the bitmap: each path disposes it, passes it to
    /// QueuePreview, or disposes it and rethrows.
    /// </summary>
    private void OnFrame(Bitmap bitmap)
    {
        // The view generation is read before any work. If FencePhoneCameraView bumps it before the
        // lock is taken, this frame belongs to the old view and is dropped.
        var captureGeneration = Volatile.Read(ref phoneCameraViewGeneration);
        try
        {
            NotifyRecoveryFrameReceived();
            if (!webcamSharing || !TryResumeRecoveryPause())
            {
                bitmap.Dispose();
                return;
            }

            // OnMetrics reads this timestamp to detect a stall after more than 2 seconds without a
            // frame.
            Interlocked.Exchange(ref lastFrameReceivedAt, Stopwatch.GetTimestamp());

            bool mirrored;
            long epoch;
            lock (cropFrameGate)
            {
                if (isFrozen || !webcamSharing || client == null || captureGeneration != phoneCameraViewGeneration)
                {
                    bitmap.Dispose();
                    return;
                }

                if (!phoneZoomSourceTransition)
                {
                    awaitingPhoneZoomFrame = false;
                }
                // The previous crop source is disposed before being replaced, and bitmapSequence
                // counts accepted frames.
                cropSourceBitmap?.Dispose();
                backgroundDecodedAt = backgroundClock.Timestamp;
                bitmapSequence++;
                // On the background path, rotation is kept as frame metadata, and is 0 when the
                // phone owns the output. Otherwise the bitmap is rotated in place, the cached
                // background output is cleared, and a clone becomes the crop source so the
                // original can still go to the preview.
                if (BackgroundOwnsOutput)
                {
                    cropSourceBitmap = null;
                    cropSourceFrame = BackgroundCompositor.FromBitmap(
                        bitmap, bitmapSequence, 0, default) with
                    {
                        RotationDegrees = PhoneOwnsOutput ? 0 : Volatile.Read(ref rotationDegrees)
                    };
                }
                else
                {
                    bitmap.RotateFlip(RotationTransform(Volatile.Read(ref rotationDegrees)));
                    cropSourceFrame = null;
                    lastBackgroundOutput = null;
                    lastBackgroundOutputView = null;
                    cropSourceBitmap = (Bitmap)bitmap.Clone();
                }
                PublishCropOutput();
                // The raw frame is not queued as a preview when the background compositor owns the
                // output or mirrored is set, so it is disposed here.
                mirrored = BackgroundOwnsOutput || this.mirrored;
                epoch = previewEpoch;
            }

            isConnected = true;
            UpdateReceivedFrameRate();
            if (mirrored)
            {
                bitmap.Dispose();
                return;
            }
            QueuePreview(bitmap, epoch);
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Handles a decoded NV12 frame. Nothing here is disposed, and the same generation, freeze and
    /// client checks as OnFrame apply.
    /// </summary>
    private void OnVideoFrame(DecodedVideoFrame frame)
    {
        var captureGeneration = Volatile.Read(ref phoneCameraViewGeneration);
        NotifyRecoveryFrameReceived();
        if (!webcamSharing || !TryResumeRecoveryPause())
        {
            return;
        }

        Interlocked.Exchange(ref lastFrameReceivedAt, Stopwatch.GetTimestamp());

        bool mirrored;
        long epoch;
        lock (cropFrameGate)
        {
            if (isFrozen || !webcamSharing || client == null || captureGeneration != phoneCameraViewGeneration)
            {
                return;
            }
            // Unless the phone owns the output, frames that report a phone-side background as
            // enabled or composed are dropped.
            if (!PhoneOwnsOutput && ((frame.PhoneBackground is { Enabled: true }) || frame.PhoneBackground is { Composed: true }))
            {
                return;
            }
            // The user's rotation is added to the frame's own rotation, modulo 360. For example,
            // 90 + 270 gives 0.
            if (!PhoneOwnsOutput)
            {
                frame = frame with
                {
                    RotationDegrees = (frame.RotationDegrees + Volatile.Read(ref rotationDegrees)) % 360
                };
            }
            if (!phoneZoomSourceTransition)
            {
                awaitingPhoneZoomFrame = false;
            }
            // The NV12 frame replaces any bitmap crop source.
            cropSourceBitmap?.Dispose();
            cropSourceBitmap = null;
            // Static frozen/paused renderers must run again when
            // the NV12 surface changes.
            if (backgroundGate?.Enabled == true
                && cropSourceFrame is { } previous
                && (previous.Width != frame.Width
                    || previous.Height != frame.Height
                    || previous.RotationDegrees != frame.RotationDegrees
                    || previous.ColorInfo.Resolve() != frame.ColorInfo.Resolve()))
            {
                InvalidateBackgroundPreview(true);
            }
            cropSourceFrame = frame;
            // A DecodedAt of 0 or less falls back to the background clock's current time.
            backgroundDecodedAt = frame.DecodedAt > 0 ? frame.DecodedAt : backgroundClock.Timestamp;
            PublishCropOutput();
            epoch = previewEpoch;
            mirrored = BackgroundOwnsOutput || this.mirrored;
        }

        isConnected = true;
        if (mirrored)
        {
            return;
        }
        // Convert the frame only for visible, non-paused previews, and
        // never more than once every 50 ms.
        if (previewHidden || previewSuspended)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        // This throttle allows at most one preview conversion per 50 ms, which is about 20 per
        // second.
        if (System.Diagnostics.Stopwatch.GetElapsedTime(lastPreviewAt, now) < TimeSpan.FromMilliseconds(50))
        {
            return;
        }
        // previewConversionInFlight moves from 0 to 1 for a single running conversion, and the
        // finally block resets it. lastPreviewAt is updated only when a conversion actually
        // starts.
        if (Interlocked.CompareExchange(ref previewConversionInFlight, 1, 0) != 0)
        {
            return;
        }

        lastPreviewAt = now;
        var expectedClient = client;
        // The conversion runs on the thread pool. The client and freeze state are checked before
        // and after it, and the captured epoch makes QueuePreviewCore drop the bitmap if the
        // preview epoch changed meanwhile.
        _ = Task.Run(() =>
        {
            try
            {
                if (client != expectedClient || expectedClient == null || isFrozen)
                {
                    return;
                }

                var bitmap = Nv12PreviewRenderer.ToBitmap(frame);
                bitmap.RotateFlip(RotationTransform(frame.RotationDegrees));
                if (client == expectedClient && !isFrozen && webcamSharing)
                {
                    QueuePreview(bitmap, epoch);
                }
                else
                {
                    bitmap.Dispose();
                }
            }
            finally
            {
                Interlocked.Exchange(ref previewConversionInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Stores the latest metrics for debugging, then updates the UI. A stall means connected with
    /// the last frame more than 2 seconds old. For example, 2.5 s gives the amber dot and an
    /// error-styled "Video stalled" status. The status text is left alone while frozen.
    /// </summary>
    private void OnMetrics(StreamMetrics metrics)
    {
        Volatile.Write(ref processingDebugMetrics, metrics);
        var expectedClient = client;
        SafeUi(() =>
        {
            // Ignore metrics from a client that has since been replaced.
            if (client == null || expectedClient == null || client != expectedClient || !webcamSharing)
            {
                return;
            }

            var stalled = isConnected && System.Diagnostics.Stopwatch.GetElapsedTime(
                Interlocked.Read(ref lastFrameReceivedAt)) > TimeSpan.FromSeconds(2);
            if (!isFrozen)
            {
                SetStatus(
                    stalled ? "Video stalled · recovering…"
                        : isConnected ? $"Live · {metrics.DecodedFramesPerSecond:0} fps"
                        : "Waiting for the first camera frame…",
                    stalled);
            }
            performanceLabel.Text = $"{metrics.DecodeMilliseconds:0.0} ms decode  ·  {metrics.DroppedFrames} dropped";
            freezeButton.Enabled = isConnected && webcamSharing;
            UpdateCaptureActions();
            UpdateTrayActions();

            if (!isFrozen && isConnected)
            {
                liveDot.BackColor = stalled ? Amber : Teal;
                liveTextLabel.Text = "Online";
            }
            connectionRail.SetSignal(isConnected, metrics.DecodedFramesPerSecond);
            bitrateLabel.Text = $"{metrics.MegabitsPerSecond:0.0} Mbps";
        });
    }

    /// <summary>
    /// For ordinary previews, processed also sets cropApplied. The epoch, when given, must still
    /// match at queue time.
    /// </summary>
    private void QueuePreview(
        Bitmap bitmap,
        long? epoch = null,
        bool processed = false) =>
        QueuePreviewCore(bitmap, epoch, processed, processed, null, null, null);

    /// <summary>
    /// A processed frame that is still uncropped. The normalized crop goes to the preview control,
    /// and the frame is kept only while the captured cropViewGeneration and the optional validate
    /// callback still hold.
    /// </summary>
    private void QueueWideProcessedPreview(
        Bitmap bitmap,
        long epoch,
        RectangleF normalizedCrop,
        long capturedCropViewGeneration,
        Func<bool>? validate = null) =>
        QueuePreviewCore(
            bitmap, epoch, processed: true, cropApplied: false, normalizedCrop,
            capturedCropViewGeneration, validate);

    /// <summary>
    /// Stores the bitmap in a single latest-wins slot. A replaced pending bitmap is disposed, so at
    /// most one waiting frame exists. A null epoch or view generation skips that check. While the
    /// background owns the output, only processed frames are accepted.
    /// </summary>
    private void QueuePreviewCore(
        Bitmap bitmap,
        long? epoch,
        bool processed,
        bool cropApplied,
        RectangleF? normalizedCrop,
        long? viewGeneration,
        Func<bool>? validate)
    {
        lock (cropFrameGate)
        {
            if (previewHidden || previewSuspended || isFrozen || !webcamSharing || client == null
                || (epoch is { } expected && expected != previewEpoch)
                || (BackgroundOwnsOutput && !processed)
                || (viewGeneration is { } expectedView && expectedView != cropViewGeneration)
                || validate?.Invoke() == false)
            {
                bitmap.Dispose();
                return;
            }

            // When an epoch was passed, it equals previewEpoch here. DrainPreview compares this
            // stored copy again before showing the frame.
            var captureEpoch = previewEpoch;
            pendingPreviewEpoch = captureEpoch;
            pendingPreviewProcessed = processed;
            pendingPreviewCropApplied = cropApplied;
            pendingPreviewNormalizedCrop = normalizedCrop;
            // Capture under cropFrameGate: later gesture/view publications take the
            // same lock, so no second generation is exposed with the first crop.
            pendingPreviewCropViewGeneration = viewGeneration;
            pendingPreviewValidation = validate;
            Interlocked.Exchange(ref pendingPreview, bitmap)?.Dispose();
        }

        SchedulePreviewUpdate();
    }

    /// <summary>
    /// previewUpdateScheduled is a 0/1 latch, so only one DrainPreview is posted at a time no
    /// matter how many frames are queued.
    /// </summary>
    private void SchedulePreviewUpdate()
    {
        if (Interlocked.CompareExchange(ref previewUpdateScheduled, 1, 0) != 0)
        {
            return;
        }

        // Keep backlog state bounded when Windows rejects the UI message.
        SafeUi(DrainPreview, () =>
        {
            Interlocked.Exchange(ref previewUpdateScheduled, 0);
            DiscardPendingPreview();
        });
    }

    /// <summary>
    /// Resets the metadata that goes with pendingPreview. Both callers hold cropFrameGate.
    /// </summary>
    private void ClearPendingPreviewMetadata()
    {
        pendingPreviewProcessed = false;
        pendingPreviewCropApplied = false;
        pendingPreviewNormalizedCrop = null;
        pendingPreviewCropViewGeneration = null;
        pendingPreviewValidation = null;
    }

    private void DiscardPendingPreview()
    {
        lock (cropFrameGate)
        {
            Interlocked.Exchange(ref pendingPreview, null)?.Dispose();
            ClearPendingPreviewMetadata();
        }
    }

    /// <summary>
    /// Runs on the UI thread and moves the pending bitmap into the preview control. Without a
    /// client it still runs while a recovery output is active, so the offline paused frame can be
    /// shown.
    /// </summary>
    private void DrainPreview()
    {
        if (previewHidden || previewSuspended
            || !webcamSharing
            || (client == null && !recoveryOutputActive))
        {
            DiscardPendingPreview();
            Interlocked.Exchange(ref previewUpdateScheduled, 0);
            return;
        }

        Bitmap? bitmap;
        bool processed;
        bool cropApplied;
        RectangleF? normalizedCrop;
        lock (cropFrameGate)
        {
            // A frame captured for a suspended/old preview epoch must never be displayed
            // after Windows coalesces its invalidation into a later visible update.
            bitmap = Interlocked.Exchange(ref pendingPreview, null);
            processed = pendingPreviewProcessed;
            cropApplied = pendingPreviewCropApplied;
            normalizedCrop = pendingPreviewNormalizedCrop;
            // Epoch, view generation and validation are checked again here because they may have
            // changed after the frame was queued.
            if (pendingPreviewEpoch != previewEpoch
                || (pendingPreviewCropViewGeneration is { } captured
                    && captured != cropViewGeneration)
                || pendingPreviewValidation?.Invoke() == false)
            {
                bitmap?.Dispose();
                bitmap = null;
            }
            ClearPendingPreviewMetadata();
        }

        if (bitmap != null)
        {
            // The new image is assigned before the old one is disposed, so the control never holds
            // a disposed image.
            var old = preview.Image;
            preview.Image = bitmap;
            preview.ProcessedPreview = processed;
            preview.CropApplied = cropApplied;
            preview.NormalizedCrop = normalizedCrop;
            old?.Dispose();
            if (!isFrozen)
            {
                isConnected = true;
            }
            liveDot.BackColor = isFrozen ? Amber : Teal;
            liveTextLabel.Text = recoveryOutputActive
                ? recoveryCancellation != null ? "Reconnecting" : "Paused · offline"
                : isFrozen ? "Paused" : "Online";
            UpdateCaptureActions();
        }

        // The latch is cleared before the pending slot is checked. A frame queued during this
        // drain is then either scheduled by its own SchedulePreviewUpdate or picked up here.
        Interlocked.Exchange(ref previewUpdateScheduled, 0);
        if (Volatile.Read(ref pendingPreview) != null)
        {
            SchedulePreviewUpdate();
        }
    }

    /// <summary>
    /// Counts received frames and reports a rate once at least one second has passed. For example,
    /// 45 frames over 1.5 seconds rounds to 30 fps, and the window then restarts.
    /// </summary>
    private void UpdateReceivedFrameRate()
    {
        receivedFrameCount++;
        var now = Stopwatch.GetTimestamp();
        var elapsed = now - fpsWindowStarted;
        if (elapsed < Stopwatch.Frequency)
        {
            return;
        }

        var framesPerSecond = (int)Math.Round(receivedFrameCount * Stopwatch.Frequency / (double)elapsed);
        receivedFrameCount = 0;
        fpsWindowStarted = now;
        var expectedClient = client;
        SafeUi(() =>
        {
            // After Disconnect/Connect, an old worker can still raise one FPS callback
            // before its awaited shutdown completes. It must not overwrite the new
            // session's connecting/recovering title.
            if (client != null && client == expectedClient && !isFrozen)
            {
                SetStatus($"Live · {framesPerSecond} fps", false);
            }
        });
    }

    /// <summary>
    /// While a disconnect is running, a second call joins it instead of starting another. Calls
    /// with preserveOutput get the same task. Explicit calls also finish any recovery output that
    /// remains.
    /// </summary>
    private Task DisconnectAsync(bool keepStatus = false, bool preserveOutput = false)
    {
        if (disconnecting)
        {
            return preserveOutput
                ? disconnectTask ?? Task.CompletedTask
                : FinishExplicitDisconnectAsync(disconnectTask);
        }
        return disconnectTask = DisconnectCoreAsync(keepStatus, preserveOutput);
    }

    /// <summary>
    /// After the running disconnect finishes, a recovery output that is still active is ended by
    /// running DisconnectAsync again.
    /// </summary>
    private async Task FinishExplicitDisconnectAsync(Task? pending)
    {
        if (pending != null)
        {
            await pending;
        }
        if (recoveryOutputActive && !IsDisposed && !Disposing)
        {
            await DisconnectAsync();
        }
    }

    /// <summary>
    /// The connection fields also stay disabled during an apply or a recovery, and scanning also
    /// waits for discovery. The freeze button works for an offline recovery output or a connected,
    /// sharing session.
    /// </summary>
    private void SetInputsEnabled(bool enabled)
    {
        scanButton.Enabled = enabled && !applyingCaptureSettings && discoveryCancellation == null && recoveryCancellation == null;
        addressInput.Enabled = enabled && !applyingCaptureSettings && recoveryCancellation == null;
        portInput.Enabled = enabled && !applyingCaptureSettings && recoveryCancellation == null;
        codeInput.Enabled = enabled && !applyingCaptureSettings && recoveryCancellation == null;
        UpdateCaptureActions();
        freezeButton.Enabled = (recoveryOutputActive && client == null)
            || (!enabled && isConnected && webcamSharing);
    }

    /// <summary>
    /// Skips selections made in code by ConfirmCamera and changes made with no client.
    /// changingCamera blocks other capture edits until the phone answers.
    /// </summary>
    private async void CameraChanged(object? sender, EventArgs e)
    {
        if (updatingCameraFromPhone || client is not { } activeClient
            || cameraInput.SelectedItem is not CameraChoice choice)
        {
            return;
        }
        changingCamera = true;
        UpdateCaptureActions();
        UpdateTrayActions();

        try
        {
            // Built from ReadSettingsForSave, so unapplied resolution or frame-rate edits are not
            // sent along with the lens switch.
            var settings = ReadSettingsForSave() with { Camera = choice.Value };
            SetStatus("Switching to " + choice.Label.ToLowerInvariant() + "…", false);
            var state = await activeClient.SetCameraAsync(settings, choice.Value);
            // A result that arrives after the client was replaced is ignored.
            if (client != activeClient) return;
            if (state != null)
            {
                ApplyCameraState(activeClient, state);
                // The phone reported a different lens than the one asked for, so the fallback is
                // announced as an error.
                if (state.Camera != choice.Value)
                {
                    SetStatus(choice.Label + " is unavailable. Using " + state.Camera.Label().ToLowerInvariant() + ".", true);
                    return;
                }
            }
            else
            {
                ConfirmCamera(choice.Value);
            }
        }
        catch (Exception ex)
        {
            if (client == activeClient)
            {
                // On failure, the selection goes back to the lens of the active session.
                if (connectionSettings != null)
                {
                    ConfirmCamera(connectionSettings.Camera);
                }
                SetStatus(FriendlyConnectionError(ex), true);
            }
        }
        finally
        {
            if (client == activeClient)
            {
                changingCamera = false;
                UpdateCaptureActions();
                UpdateTrayActions();
            }
        }
    }

    /// <summary>
    /// Camera states are ordered by Revision. Older ones are ignored. An equal revision only
    /// updates the controls, background capability and the settings view. A newer one also records
    /// switching and confirms the reported lens.
    /// </summary>
    private void ApplyCameraState(MjpegStreamClient source, CameraState state)
    {
        if (client != source || state.Revision < cameraRevision)
        {
            return;
        }

        RecordProcessingDebugCameraPlan(state.CapturePlan);
        // A zoom change reported for the current lens fences the phone camera view, except during
        // a zoom source transition.
        if (!phoneZoomSourceTransition
            && state.Camera == connectionSettings?.Camera
            && phoneCameraControls is { } previous
            && state.Controls is { } current
            && previous.Zoom != current.Zoom)
        {
            lock (cropFrameGate) FencePhoneCameraView();
        }
        phoneCameraControls = state.Controls;
        UpdatePhoneBackgroundCapability(state.Background);
        if (state.Revision == cameraRevision)
        {
            RefreshCameraSettings();
            return;
        }

        cameraRevision = state.Revision;
        phoneChangingCamera = state.Switching;
        if (!state.Switching && (connectionSettings?.Camera != state.Camera || (cameraInput.SelectedItem as CameraChoice)?.Value != state.Camera))
        {
            ConfirmCamera(state.Camera);
        }
        UpdateCaptureActions();
        UpdateTrayActions();
        RefreshCameraSettings();
    }

    /// <summary>
    /// cameraInput's items must follow Enum.GetValues&lt;CameraLens&gt; order, because the index is
    /// taken from that array. The flag makes CameraChanged ignore this assignment.
    /// </summary>
    private void ConfirmCamera(CameraLens camera)
    {
        // Only a confirmed change of the physical sensor is a real
        // background aggregation break.
        InvalidateBackgroundSource(false);
        updatingCameraFromPhone = true;
        try
        {
            cameraInput.SelectedIndex = Array.IndexOf(Enum.GetValues<CameraLens>(), camera);
        }
        finally
        {
            updatingCameraFromPhone = false;
        }

        if (connectionSettings != null)
        {
            connectionSettings = connectionSettings with { Camera = camera };
        }

        // Only IO and access failures are caught and turned into a status message; other
        // exceptions still propagate.
        try
        {
            ReadSettingsForSave().Save(settingsFilePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SetStatus("Camera changed, but its preference could not be saved.", true);
        }
    }

    /// <summary>
    /// Hiding discards the pending frame and disposes the shown image. Showing again redraws a
    /// frozen preview.
    /// </summary>
    private void TogglePreviewVisibility()
    {
        previewHidden = !previewHidden;
        previewToggleButton.Text = previewHidden ? "Show preview" : "Hide preview";
        preview.PreviewDisabled = previewHidden;
        if (previewHidden)
        {
            DiscardPendingPreview();
            var old = preview.Image;
            preview.Image = null;
            old?.Dispose();
        }
        preview.Invalidate();
        if (!previewHidden)
        {
            RefreshFrozenPreview();
        }
    }

    /// <summary>
    /// Zoom is clamped to at most 2.5. The minimum is 1, or heldBackgroundZoom when frozen with a
    /// held scene. For example, 3 becomes 2.5, and 1.2 becomes 1.5 when the held zoom is 1.5.
    /// Bumping cropViewGeneration drops queued previews from the old view. Saving happens outside
    /// the lock.
    /// </summary>
    private void SetZoom(double value, bool persist)
    {
        lock (cropFrameGate)
        {
            zoom = Math.Clamp(value, isFrozen && HasHeldScene ? heldBackgroundZoom : 1d, 2.5);
            UpdateZoomLabel();
            cropViewGeneration++;
            preview.Cursor = zoom > 1d ? Cursors.SizeAll : Cursors.Default;
            preview.Invalidate();
            PhoneBackgroundViewChanged();
            PublishCropOutput();
        }
        if (persist)
        {
            PersistZoom();
        }
    }
}
