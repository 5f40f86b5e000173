/*
 * Handles automatic reconnection to the paired phone, the settings dialog with its preference
 * saving, theme switching, the main zoom slider, and a custom title bar. RecoverPhoneAsync runs
 * bounded retry rounds against the shared recovery fields (recoveryCancellation,
 * recoveryLiveFrame, recoveryConnectionFailed), which ConnectAsync and its signals complete.
 * SetAppearance resolves a palette and runs every delegate in themeBindings, which BindTheme and
 * ThemeMenu register. PreviewAppearance records the original appearance until
 * FinishAppearancePreview, called when ShowSettings closes, keeps or reverts it. The
 * updatingMainZoom and updatingCameraButtons flags let control refreshes change values without
 * re-entering their change handlers.
 */
using System.Text.Json;
using System.Drawing.Drawing2D;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Loaded once when the type is first used and shared by every instance.
    /// </summary>
    static readonly Icon TeltaRiaIcon = LoadTeltaRiaIcon();
    /// <summary>
    /// Fixed RGB colours shared by all instances; being static readonly they stay the same when
    /// SetAppearance swaps the palette.
    /// </summary>
    static readonly Color Ink = Color.FromArgb(18, 23, 25);
    static readonly Color Graphite = Color.FromArgb(32, 42, 45);
    static readonly Color SoftWhite = Color.FromArgb(244, 247, 247);
    static readonly Color Paper = Color.White;
    static readonly Color Teal = Color.FromArgb(54, 183, 196);
    static readonly Color Amber = Color.FromArgb(255, 170, 29);
    static readonly Color Coral = Color.FromArgb(240, 101, 91);
    static readonly Color Muted = Color.FromArgb(104, 107, 111);
    static readonly Color Hairline = Color.FromArgb(225, 227, 223);
    static readonly Color PreviewSurface = Color.FromArgb(25, 34, 37);
    static readonly Color PreviewMuted = Color.FromArgb(170, 187, 190);

    /// <summary>
    /// Reconnects after a lost connection in at most three attempts, all under one RecoveryTimeout
    /// token, which either the timeout or a user cancel trips. Each attempt optionally discovers
    /// phones, picks a target and calls ConnectAsync. With the webcam on, it then waits for the
    /// first live frame (success) or a failure signal (retry or stop).
    /// </summary>
    internal async Task RecoverPhoneAsync(
        AppSettings previous, RecoveryPauseSnapshot? paused = null)
    {
        // expectedId is only meaningful when identified is true; otherwise discovery is skipped
        // and no discovered phone can match.
        var identified = Guid.TryParse(previous.PhoneDeviceId, out var expectedId);
        // Runs only when nothing else owns the connection. It also needs pause content in play (a
        // snapshot or active recovery output), or else both auto IP recovery and a parseable
        // stored device ID.
        if (recoveryCancelledByUser || recoveryCancellation is not null || client is not null ||
            exitRequested || IsDisposed || (!autoIpRecovery && paused is null && !recoveryOutputActive) ||
            (!identified && paused is null && !recoveryOutputActive)) return;
        CancelDiscovery();
        // One deadline covers every attempt and delay, so a slow discovery shortens the time left
        // for later attempts.
        using var cancellation = new CancellationTokenSource(RecoveryTimeout);
        // Published so a user cancel can reach this run; the finally block clears it only if it
        // still points here.
        recoveryCancellation = cancellation;
        SetInputsEnabled(false);
        SetDeviceControlsEnabled(false);
        connectButton.Text = "Cancel reconnect";
        connectButton.Enabled = true;
        UpdateTrayActions();
        SetStatus(recoveryOutputActive ?
            "Reconnecting · showing pause content while retrying the phone…" :
            "Connection lost. Looking for your paired phone on Wi-Fi…", false);
        try
        {
            // Three rounds with a one-second pause between them and none after the last, so at
            // most two seconds of deliberate delay.
            const int attempts = 3;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                // Without auto IP recovery or a valid ID, the result is empty and the target falls
                // back to the last known address.
                var discovered = identified && autoIpRecovery ?
                    await discoverPhones(cancellation.Token) :
                    Array.Empty<DiscoveredPhone>();
                cancellation.Token.ThrowIfCancellationRequested();
                // Another path connected or the form is closing, so recovery quietly ends.
                if (exitRequested || IsDisposed || client is not null) return;
                // OrderBy is stable: if the paired phone answers at both its old and a new
                // address, the old address is tried first.
                DiscoveredPhone[] matches = [.. discovered.Where(phone =>
                        Guid.TryParse(phone.DeviceId, out var id) && id == expectedId)
                    .OrderBy(phone => phone.Address == previous.Address ? 0 : 1)];
                var target = matches.Length > 0 ? matches[0] :
                    new DiscoveredPhone(
                        "Your paired phone", previous.Address, previous.Port, previous.PhoneDeviceId);
                // With no match and no pause content, an attempt only waits for the next round
                // instead of dialing the old address.
                if (matches.Length > 0 || paused is not null || recoveryOutputActive)
                {
                    addressInput.Text = target.Address;
                    portInput.Text = target.Port.ToString();
                    RememberPhoneIdentity(target.Address, target.Port, target.DeviceId);
                    // Current stored settings are kept, but the address and the capture and device
                    // choices from before the loss are laid over them, so the reconnect restores
                    // the previous session.
                    var persisted = ReadSettings();
                    var recovered = persisted with
                    {
                        Address = target.Address,
                        Port = target.Port,
                        PairingCode = previous.PairingCode,
                        PhoneDeviceId = target.DeviceId ?? previous.PhoneDeviceId,
                        Resolution = previous.Resolution,
                        FrameRate = previous.FrameRate,
                        Camera = previous.Camera,
                        WebcamEnabled = previous.WebcamEnabled,
                        MicrophoneEnabled = previous.MicrophoneEnabled,
                        SpeakerEnabled = previous.SpeakerEnabled
                    };
                    SetStatus(matches.Length > 0 ?
                        "Found your paired phone. Reconnecting…" :
                        "Reconnecting to the phone's last address…", false);
                    // Per-attempt signals are reset before ConnectAsync.
                    // RunContinuationsAsynchronously keeps whoever completes them from running
                    // this method's continuation inline.
                    recoveryAttemptError = null;
                    recoveryStreamStarted = false;
                    recoveryLiveFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    recoveryConnectionFailed = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    await ConnectAsync(recovered, false, cancellation.Token, paused);
                    if (client is not null)
                    {
                        // With the webcam off, no frame is expected, so an established connection
                        // counts as recovered.
                        if (!recovered.WebcamEnabled) return;
                        // Still bounded by the recovery token, so a connection that never delivers
                        // a frame ends in the timeout handler.
                        await Task.WhenAny(
                            recoveryLiveFrame.Task, recoveryConnectionFailed.Task
                        ).WaitAsync(cancellation.Token);
                        // Lets an in-progress disconnect finish before the failure is read and a
                        // new attempt starts.
                        if (disconnecting && disconnectTask is not null) await disconnectTask;
                        // A completed failure signal supplies this attempt's error; otherwise a
                        // live frame arrived and recovery is done.
                        if (recoveryConnectionFailed.Task.IsCompletedSuccessfully)
                            recoveryAttemptError =
                                await recoveryConnectionFailed.Task;
                        else return;
                    }
                    // Errors judged unrecoverable stop all retries and tear the connection down;
                    // recoverable ones fall through to the next round.
                    if (recoveryAttemptError is { } failure &&
                        !IsRecoverableConnectionError(failure))
                    {
                        SetStatus(FriendlyConnectionError(failure), true);
                        await DisconnectAsync(true);
                        return;
                    }
                }
                if (attempt < attempts - 1)
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellation.Token);
            }
            // Reached only after all three rounds end without a connection and without an
            // unrecoverable error.
            SetStatus(recoveryOutputActive ?
                "Reconnection failed · pause content is still showing. Retry the connection or stop output." :
                "Your paired phone wasn't found. Check its Wi-Fi and discovery setting, then use Find or enter its IP address.", true);
        }
        catch (OperationCanceledException)
        {
            // Disconnects a partial connection or a user-cancelled one. The second argument is
            // true only when the stop came from the timeout while recovery output is active.
            if (client is not null || recoveryCancelledByUser)
                await DisconnectAsync(
                    true, !recoveryCancelledByUser && recoveryOutputActive);
            if (!IsDisposed && !exitRequested && client is null)
                SetStatus(recoveryOutputActive ?
                    "Reconnection timed out · pause content is still showing. Retry the connection or stop output." :
                    "Automatic reconnection stopped. Use Find or Connect when you're ready.", false);
        }
        catch (Exception ex) when (ex is
            System.Net.NetworkInformation.NetworkInformationException or
            System.Net.Sockets.SocketException or IOException or InvalidOperationException)
        {
            if (!IsDisposed && !exitRequested)
                SetStatus("Couldn't recover the connection. Use Find or enter the phone's IP address.", true);
        }
        finally
        {
            // Leaves the shared field alone if it no longer refers to this run's source.
            if (ReferenceEquals(recoveryCancellation, cancellation))
                recoveryCancellation = null;
            recoveryLiveFrame = null;
            recoveryConnectionFailed = null;
            recoveryStreamStarted = false;
            // The UI is restored only while the form is alive and not exiting.
            if (!IsDisposed && !Disposing && !exitRequested)
            {
                SetInputsEnabled(client is null);
                SetDeviceControlsEnabled(true);
                // Three button states: Disconnect when connected, Retry connection while pause
                // output continues, otherwise Connect.
                connectButton.Text = client is null ?
                    recoveryOutputActive ? "Retry connection" : "Connect" : "Disconnect";
                if (recoveryOutputActive && client is null)
                {
                    freezeButton.Text = "Stop pause output";
                    freezeButton.Enabled = true;
                }
                connectButton.Enabled = !applyingCaptureSettings;
                UpdateTrayActions();
            }
        }
    }

    /// <summary>
    /// Builds a modal settings dialog from the stored settings. The save callback reads
    /// PauseMediaChanged from the open dialog at save time, not at construction.
    /// </summary>
    void ShowSettings(SettingsPage page = SettingsPage.General) {
        using var dialog = new SettingsDialog(
            ReadSettings(),
            draft => SavePreferences(
                draft,
                ((activeSettingsDialog as SettingsDialog)?.PauseMediaChanged ?? false)),
            palette,
            new SettingsActions(
                ReadDeviceSetupStatus,
                async () => {
                    await CheckCameraSetupAsync(false, false);
                    return deviceLabel.Text;
                },
                () => Task.FromResult(AudioSetupDescription()),
                SuspendShortcutCapture), page,
            PreviewAppearance,
            new CameraSettingsActions(
                ReadCameraControls,
                CameraControlsUnavailableReason,
                SetPhoneFocusAsync,
                SetPhoneZoomAsync,
                SetCropZoom,
                ReadCropZoom,
                () => zoomMode,
                SetZoomMode,
                () => CanAdjustView,
                () => ReadPhoneCameraSession()),
            BackgroundActions());
        // Published so RefreshSystemAppearance and the save callback can reach the open dialog.
        activeSettingsDialog = dialog;
        try {
            dialog.ShowDialog(this);
        } finally {
            activeSettingsDialog = null;
            SuspendShortcutCapture(false);
            FinishAppearancePreview(dialog.DialogResult == DialogResult.OK);
        }
    }

    /// <summary>
    /// A missing hotkey gives null and reports nothing; only an explicit false result shows the
    /// error.
    /// </summary>
    void SuspendShortcutCapture(bool listening) {
        if (freezeHotkey?.SetSuspended(listening) == false)
            SetStatus(
                "The freeze shortcut could not be restored. Choose another combination in Settings → Camera pause.",
                true);
    }

    /// <summary>
    /// Refreshes audio availability first so the returned description reflects current devices.
    /// </summary>
    DeviceSetupStatus ReadDeviceSetupStatus() {
        RefreshAudioAvailability();
        return new DeviceSetupStatus(
            deviceLabel.Text,
            enablePlatformIntegration &&
            VirtualCameraRegistration.IsSupported && !cameraSetupBusy,
            AudioSetupDescription(), true, false);
    }

    /// <summary>
    /// Returns null on success or a user-facing message. Validation runs before anything changes.
    /// The hotkey is applied before the file is written and is rolled back if writing fails.
    /// </summary>
    internal string? SavePreferences(
        AppSettings draft, bool refreshPauseMedia = false) {
        var freeze = draft.Freeze ?? FreezeSettings.Default;
        if (freeze.Validate() is { } freezeFailure) return freezeFailure;
        // Enum.IsDefined also rejects integers cast to AppAppearance that name no member.
        if (!Enum.IsDefined(draft.Appearance))
            return "Choose Auto, Light or Dark appearance.";
        // Inclusive range: 0 and 100 pass, -1 and 101 are rejected.
        if (draft.SpeakerVolume is < 0 or > 100)
            return "Choose a phone speaker volume between 0 and 100.";
        if (freezeHotkey is not null && !freezeHotkey.TrySet(freeze))
            return "That shortcut is already in use or reserved. Choose another combination.";
        // Set only when the startup registration is actually changed, so rollback touches it only
        // in that case.
        bool? previousStartup = null;
        try
        {
            if (enablePlatformIntegration &&
                startWithWindows != draft.StartWithWindows)
            {
                previousStartup = StartupRegistration.IsEnabled();
                StartupRegistration.SetEnabled(draft.StartWithWindows);
            }
            // Reloads the file and overwrites only the preference fields, keeping connection data
            // already saved there.
            if (enablePlatformIntegration || settingsFilePath is not null)
                (AppSettings.Load(settingsFilePath) with
                {
                    Appearance = draft.Appearance,
                    StartWithWindows = draft.StartWithWindows,
                    MicrophoneEnabled = false,
                    SpeakerVolume = draft.SpeakerVolume,
                    Freeze = freeze,
                    AutoDiscovery = draft.AutoDiscovery,
                    AutoIpRecovery = draft.AutoIpRecovery
                }).Save(settingsFilePath);
        }
        catch (Exception exception)
        {
            // Puts the hotkey back to the settings still in effect, since the new ones were not
            // saved.
            freezeHotkey?.TrySet(freezeSettings);
            if (previousStartup.HasValue)
            {
                try { StartupRegistration.SetEnabled(previousStartup.Value); }
                catch (Exception)
                {
                    return "Settings could not be saved, and Windows startup could not be restored. " +
                        "Check Startup in Settings. " + exception.Message;
                }
            }
            return "Could not save the settings: " + exception.Message;
        }
        // In-memory state changes only after the save succeeded or no save was needed.
        startWithWindows = draft.StartWithWindows;
        // During a preview the saved choice becomes the value FinishAppearancePreview restores, so
        // closing the dialog without OK keeps it.
        if (appearanceBeforePreview is not null)
            appearanceBeforePreview = draft.Appearance;
        SetAppearance(draft.Appearance);
        autoDiscovery = draft.AutoDiscovery;
        if (!autoDiscovery) CancelDiscovery();
        autoIpRecovery = draft.AutoIpRecovery;
        if (!autoIpRecovery) CancelRecovery();
        // Compared before overwriting so devices are reapplied only when the volume really
        // changed.
        var speakerVolumeChanged = speakerVolume != draft.SpeakerVolume;
        speakerVolume = draft.SpeakerVolume;
        // Pause video is stopped around the cache reload and restarted if it was showing.
        if (freezeSettings != freeze || refreshPauseMedia)
        {
            var wasFrozen = isFrozen;
            if (wasFrozen) StopPauseVideo();
            freezeSettings = freeze;
            UpdateFreezeShortcutLabel();
            ReloadPauseCache(false);
            if (wasFrozen) StartPauseContent();
        }
        UpdatePauseControls();
        // Fire-and-forget; the returned task is not awaited here.
        if (speakerVolumeChanged) _ = ApplyDevicesAsync();
        return null;
    }

    internal AppAppearance SelectedAppearance => appearance;
    internal AppSettings CurrentSettings => ReadSettings();

    /// <summary>
    /// ??= keeps the first original across repeated previews: Dark, then a Light preview, then an
    /// Auto preview still restores Dark.
    /// </summary>
    internal DesktopPalette PreviewAppearance(AppAppearance value) {
        appearanceBeforePreview ??= appearance;
        SetAppearance(value);
        return palette;
    }

    void FinishAppearancePreview(bool accepted) {
        var original = appearanceBeforePreview;
        appearanceBeforePreview = null;
        if (!accepted && original is { } value) SetAppearance(value);
    }

    /// <summary>
    /// Registers the update and applies it once to the current palette, returning the control so it
    /// can be built inline.
    /// </summary>
    T BindTheme<T>(T control, Action<DesktopPalette> update)
        where T : Control {
        themeBindings.Add(update);
        update(palette);
        return control;
    }

    /// <summary>
    /// Undefined values fall back to Dark, and Auto is resolved through systemAppearance. When
    /// persist is set, only the appearance field is written; a save failure shows a status but
    /// leaves the new theme applied.
    /// </summary>
    internal void SetAppearance(
        AppAppearance value,
        bool persist = false) {
        appearance = Enum.IsDefined(value) ? value : AppAppearance.Dark;
        palette = DesktopPalette.For(
            appearance == AppAppearance.Auto ? systemAppearance() : appearance);
        // Layout is suspended while every binding recolours its controls, then resumed and the
        // whole form repainted.
        SuspendLayout();
        BackColor = palette.Canvas;
        ForeColor = palette.Text;
        foreach (var apply in themeBindings) apply(palette);
        // Transient camera feedback has both success and error states, so keep
        // the currently shown diagnosis visually faithful across palette changes.
        RefreshFeedbackColors();
        if (windowTitleBar is not null)
            windowTitleBar.BackColor = palette.Canvas;
        ResumeLayout(true);
        Invalidate(true);
        if (persist && (enablePlatformIntegration || settingsFilePath is not null))
            try
            {
                (AppSettings.Load(settingsFilePath) with { Appearance = appearance })
                    .Save(settingsFilePath);
            }
            catch (Exception exception)
            { SetStatus("Appearance changed, but could not be saved: " + exception.Message, true); }
    }

    /// <summary>
    /// Acts only in Auto mode, re-resolving the system theme and pushing the palette into any open
    /// settings dialog.
    /// </summary>
    internal void RefreshSystemAppearance()
    {
        if (appearance != AppAppearance.Auto) return;
        SetAppearance(AppAppearance.Auto);
        (activeSettingsDialog as SettingsDialog)?.ApplyPalette(palette);
    }

    /// <summary>
    /// Recolours state-dependent feedback: status error, camera setup result (success, failure or
    /// unknown) and the connect button, which is accented only while disconnected.
    /// </summary>
    void RefreshFeedbackColors()
    {
        if (streamTelemetry is not null)
            streamTelemetry.Visible = isConnected && webcamSharing;
        statusLabel.ForeColor = statusIsError ? palette.Error : palette.Text;
        deviceLabel.ForeColor = cameraSetupSucceeded == true ? palette.Success :
            cameraSetupSucceeded == false ? palette.Error : palette.Secondary;
        connectButton.BackColor = client is null ? palette.Accent : palette.Surface;
        connectButton.ForeColor = client is null ? palette.OnAccent : palette.Error;
    }

    /// <summary>
    /// The flag lets Checked change handlers ignore these programmatic updates; with no selection,
    /// Back is treated as selected.
    /// </summary>
    void UpdateCameraButtons()
    {
        updatingCameraButtons = true;
        var selected = (cameraInput.SelectedItem as CameraChoice)?.Value ?? CameraLens.Back;
        foreach (var (value, button) in cameraButtons)
            button.Checked = value == selected;
        updatingCameraButtons = false;
    }

    /// <summary>
    /// Unlike BindTheme, the binding is only registered, so the menu is first themed at the next
    /// SetAppearance. Each run replaces the renderer and recursively recolours nested drop-down
    /// items.
    /// </summary>
    void ThemeMenu(ContextMenuStrip menu)
    {
        menu.ShowImageMargin = false; menu.ShowCheckMargin = true;
        menu.Font = new Font("Segoe UI Variable Text", 10);
        themeBindings.Add(p =>
        {
            menu.Renderer = new ToolStripProfessionalRenderer(new MenuColors(p));
            menu.BackColor = p.Surface; menu.ForeColor = p.Text;
            void Style(ToolStripItemCollection items)
            {
                foreach (ToolStripItem item in items)
                {
                    item.BackColor = p.Surface; item.ForeColor = p.Text;
                    if (item is ToolStripDropDownItem nested) Style(nested.DropDownItems);
                }
            }
            Style(menu.Items);
        });
    }

    /// <summary>
    /// Undefined modes throw before any state changes; a valid mode refreshes the camera settings
    /// and is persisted.
    /// </summary>
    void SetZoomMode(ZoomMode mode) {
        if (!Enum.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode));
        zoomMode = mode;
        RefreshCameraSettings();
        PersistZoom();
    }

    /// <summary>
    /// Reconfigures the shared zoom slider for the current mode. updatingMainZoom keeps
    /// MainZoomChanged from treating these assignments as user edits; the finally block clears it
    /// even on exceptions.
    /// </summary>
    void RefreshMainZoomControls() {
        updatingMainZoom = true;
        try {
            cropZoomMode.Checked = zoomMode == ZoomMode.Crop;
            phoneZoomMode.Checked = zoomMode == ZoomMode.Phone;
            var phoneCamera = ReadCameraControls();
            mainZoomState = ZoomSlider.IsAvailable(phoneCamera) ? phoneCamera : null;
            // Phone mode is disabled only when camera controls are known and lack adjustable zoom.
            phoneZoomMode.Enabled = phoneCamera is null || mainZoomState is not null;
            phoneZoomMode.AccessibleDescription = phoneCamera is not null && mainZoomState is null
                ? "This phone camera does not offer adjustable zoom. Use Crop zoom."
                : "Adjust zoom on the connected phone camera.";
            deviceToolTip.SetToolTip(phoneZoomMode, phoneZoomMode.AccessibleDescription);
            // Crop zoom uses tenths: 10 to 25 means 1.0× to 2.5×. While a held scene is frozen,
            // the minimum is its zoom, e.g. 1.6× gives 16. A zoom of 3.0 becomes 30 and is clamped
            // to 25.
            if (zoomMode == ZoomMode.Crop) {
                zoomInput.Minimum = isFrozen && HasHeldScene
                    ? (int)Math.Round(heldBackgroundZoom * 10) : 10;
                zoomInput.Maximum = 25;
                zoomInput.SmallChange = 1; zoomInput.LargeChange = 5;
                zoomInput.TickStyle = TickStyle.BottomRight; zoomInput.TickFrequency = 5;
                zoomInput.Value = Math.Clamp(
                    (int)Math.Round(zoom * 10), zoomInput.Minimum, zoomInput.Maximum);
                zoomInput.Enabled = CanAdjustView;
                zoomInput.AccessibleName = "Crop zoom";
                zoomLabel.Text = $"{zoom:0.0}×";
                zoomInput.AccessibleDescription = CanAdjustView
                    ? "Enlarge the received image on your computer. Use arrow keys to adjust zoom."
                    : "Resume the camera to adjust crop zoom.";
                if (isFrozen && HasHeldScene)
                    zoomInput.AccessibleDescription =
                        $"Adjust the held image. Zoom out is limited to its captured {heldBackgroundZoom:0.0}× view. Resume to recover the full camera view.";
            } else {
                var available = mainZoomState is not null;
                zoomInput.Enabled = available;
                zoomInput.AccessibleName = "Phone camera zoom";
                if (available) {
                    // While a request is pending, the requested value, clamped to the camera's
                    // range, is shown instead of the last reported zoom, so the slider does not
                    // jump back.
                    var displayed = mainZoomRequests?.IsPending == true
                        ? Math.Clamp(mainRequestedZoom, phoneCamera!.MinZoom, phoneCamera.MaxZoom)
                        : phoneCamera!.Zoom;
                    ZoomSlider.ConfigurePhone(zoomInput, phoneCamera, displayed);
                    zoomLabel.Text = $"{displayed:0.##}×";
                    zoomInput.AccessibleDescription =
                        $"Phone camera zoom from {phoneCamera.MinZoom:0.##}× to {phoneCamera.MaxZoom:0.##}×. Use arrow keys to adjust zoom.";
                } else {
                    zoomLabel.Text = phoneCamera is null ? "—" : $"{phoneCamera.Zoom:0.##}×";
                    zoomInput.AccessibleDescription = phoneCamera is null
                        ? CameraControlsUnavailableReason()
                        : "This phone camera does not offer adjustable zoom.";
                }
            }
            deviceToolTip.SetToolTip(zoomInput, zoomInput.AccessibleDescription);
            zoomLabel.AccessibleName = zoomMode == ZoomMode.Crop
                ? "Crop zoom " + zoomLabel.Text
                : "Phone zoom " + zoomLabel.Text;
        } finally { updatingMainZoom = false; }
    }

    /// <summary>
    /// Handles slider edits. Crop mode applies zoom locally; phone mode sends a request through one
    /// lazily created LatestZoomRequest. The mainZoomEdit counter makes only the newest edit's
    /// completion refresh the UI and status.
    /// </summary>
    async void MainZoomChanged() {
        if (updatingMainZoom) return;
        if (zoomMode == ZoomMode.Crop) {
            if (CanAdjustView) SetZoom(zoomInput.Value / 10.0, false);
            return;
        }
        var phoneCamera = mainZoomState;
        if (phoneCamera is null || !zoomInput.Enabled) return;
        // Captured so a completion from an older edit sees a newer counter and skips its UI
        // update.
        var edit = ++mainZoomEdit;
        mainRequestedZoom = ZoomSlider.PhoneValue(zoomInput.Value, phoneCamera);
        Exception? failure = null;
        try {
            var target = CapturePhoneZoomTarget(mainRequestedZoom);
            mainZoomRequests ??= new LatestZoomRequest<PhoneZoomTarget>(
                this, SetPhoneZoomTargetAsync);
            var pending = mainZoomRequests.RequestAsync(target);
            zoomLabel.Text = $"{mainRequestedZoom:0.##}×";
            SetStatus("Updating phone zoom…", false);
            await pending;
        } catch (Exception exception) { failure = exception; }
        // After the await, UI work is marshalled back with InvokeAsync and re-checks disposal and
        // staleness there.
        if (IsDisposed) return;
        await this.InvokeAsync(() => {
            if (IsDisposed || edit != mainZoomEdit) return;
            RefreshCameraSettings();
            if (failure is not null)
                SetStatus("Phone zoom could not be applied: " + failure.Message, true);
            else {
                var current = ReadCameraControls();
                SetStatus(current is null ? CameraControlsUnavailableReason() :
                    $"Phone zoom · {current.Zoom:0.##}×.", false);
            }
        });
    }

    sealed partial class WindowTitleBar : Control
    {
        /// <summary>
        /// hover and pressed are stored values; SetHover skips the repaint when unchanged, while
        /// SetActive and SetPressed always repaint.
        /// </summary>
        readonly MainForm owner;
        int hover;
        int pressed;
        bool active = true;

        /// <summary>
        /// Double buffering and ResizeRedraw give flicker-free full repaints; the control is kept
        /// out of tab order.
        /// </summary>
        public WindowTitleBar(MainForm owner)
        {
            this.owner = owner;
            DoubleBuffered = true;
            ResizeRedraw = true;
            TabStop = false;
            AccessibleName = "TeltaRia window controls";
            AccessibleRole = AccessibleRole.TitleBar;
        }

        public void SetActive(bool value)
        {
            active = value;
            Invalidate();
        }

        public void SetHover(int value)
        {
            if (hover == value) return;
            hover = value;
            Invalidate();
        }

        public void SetPressed(int value)
        {
            pressed = value;
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x84) { m.Result = (IntPtr)(-1); return; }
            // Being transparent to hit-testing, this control gets no mouse input on Windows; Mono gives it
            // all, so it goes to the form as the non-client message Windows sends there (WM_NCMOUSEMOVE …
            // WM_NCRBUTTONUP, WM_NCMOUSELEAVE).
            if (m.Msg is >= 0x200 and <= 0x205 or 0x2A3)
            {
                // The client point from LParam is converted to screen coordinates, then to the
                // form's client space for its hit test.
                var screen = PointToScreen(WindowChrome.ScreenPoint(m.LParam));
                // The screen point is packed with Y in the high 16 bits and X in the low 16: X =
                // 300, Y = 40 gives 40 × 65536 + 300 = 2621740.
                WindowChrome.SendMessage(owner.Handle, m.Msg == 0x2A3 ? 0x2A2 : m.Msg - 0x160, owner.HitTestWindowChrome(owner.PointToClient(screen)), screen.Y << 16 | screen.X & 0xFFFF);
                return;
            }
            base.WndProc(ref m);
        }
    }
}
