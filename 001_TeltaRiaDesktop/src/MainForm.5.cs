/*
 * Builds the form's layout pieces (equal-share grids, labelled input wells, caption-over-value
 * metrics) and the webcam, microphone and speaker toggle toolbar, then turns toggle changes into
 * action. Without a client, device changes are only written to the settings file. With a connected
 * client they are sent with ConfigureDevicesAsync, and the result is applied only if the same
 * client is still current after the await. The updatingDevices and changingDevices flags keep
 * programmatic checkbox changes and overlapping requests from starting another apply. The rest
 * manages a processing debug capture: it is published with Volatile.Write, sampled only while
 * running, fed snapshots of settings, camera plan, capture request, phone state and failures, and
 * stopped on shutdown.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Windows.Forms.VisualStyles;
using BCLIcon = System.Drawing.Icon;
using static System.Windows.Forms.AnchorStyles;
using static System.Windows.Forms.DockStyle;
using static System.Windows.Forms.FlatStyle;
using static System.Windows.Forms.ToolTipIcon;
using System.Runtime.InteropServices;

namespace TeltaRia.Desktop;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Each column gets an equal percent share; for example, 3 columns get 33.33% each. Only a
    /// single-row grid gets a row style here, so multi-row callers such as Field and Metric must
    /// add their own row styles.
    /// </summary>
    private static TableLayoutPanel Grid(int columns, int rows)
    {
        var grid = new TableLayoutPanel { Dock = Fill, ColumnCount = columns, RowCount = rows, Margin = Padding.Empty };
        for (var i = 0; i < columns; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
        if (rows == 1) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        return grid;
    }

    /// <summary>
    /// Starts from Grid(2, 1) for its single 100% row, then swaps the equal column shares for the
    /// given percentages, for example 60 and 40.
    /// </summary>
    private static TableLayoutPanel Columns(float first, float second)
    {
        var grid = Grid(2, 1);
        grid.ColumnStyles.Clear();
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, first));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, second));
        return grid;
    }

    /// <summary>
    /// Graphite and Muted act as markers: on each theme change they resolve to the palette's Text
    /// and Secondary colours, and any other colour is used unchanged.
    /// </summary>
    private Label Copy(string text, float size, Color color, bool bold = false)
    {
        var label = new Label { Text = text, Dock = Fill, Margin = Padding.Empty, Font = new("Segoe UI Variable Text", size, bold ? FontStyle.Bold : FontStyle.Regular) };
        return BindTheme(label, p => label.ForeColor = color == Graphite ? p.Text : color == Muted ? p.Secondary : color);
    }

    /// <summary>
    /// DropDownList makes the picker selection-only, with no free-text entry.
    /// </summary>
    private static void ConfigurePicker(ComboBox picker)
    {
        picker.DropDownStyle = ComboBoxStyle.DropDownList;
    }

    /// <summary>
    /// Stacks a 22 px caption, an input row of inputHeight (36 px by default) and a percent row
    /// that absorbs leftover height. The input sits inside a rounded well whose border uses the
    /// accent colour while the input has focus. rightGap spaces fields placed side by side.
    /// </summary>
    private Control Field(string label, Control input, int rightGap = 0, int inputHeight = 36)
    {
        input.AccessibleName = label;
        input.Dock = Fill;
        input.Margin = Padding.Empty;
        var rows = Grid(1, 3);
        rows.Margin = new(0, 0, rightGap, 0);
        rows.RowStyles.Add(new(SizeType.Absolute, 22F));
        rows.RowStyles.Add(new(SizeType.Absolute, inputHeight));
        rows.RowStyles.Add(new(SizeType.Percent, 100));
        rows.Controls.Add(Copy(label, 9.5F, Muted), 0, 0);
        var well = new SurfacePanel { Dock = Fill, Radius = 7, Margin = Padding.Empty, Padding = new(10, 6, 8, 3) };
        well.Controls.Add(input);
        BindTheme(well, p => { well.Fill = p.Surface; well.Border = p.Border; });
        input.Enter += (_, _) => well.Border = palette.Accent;
        input.Leave += (_, _) => well.Border = palette.Border;
        // A disabled input gives its well a fixed light grey back colour instead of the palette
        // surface.
        input.EnabledChanged += (_, _) => well.BackColor = input.Enabled ? palette.Surface : Color.FromArgb(235, 238, 239);
        rows.Controls.Add(well, 0, 1);
        return rows;
    }

    /// <summary>
    /// A 19 px caption row sits above a value row that fills the rest of the height.
    /// </summary>
    private Control Metric(string label, Control value)
    {
        var rows = Grid(1, 2);
        rows.RowStyles.Add(new(SizeType.Absolute, 19F));
        rows.RowStyles.Add(new(SizeType.Percent, 100));
        rows.Controls.Add(Copy(label, 9F, Muted), 0, 0);
        value.Margin = Padding.Empty;
        rows.Controls.Add(value, 0, 1);
        return rows;
    }

    /// <summary>
    /// Each of the three toggles is styled and wired to DeviceToggledAsync here. Calling this more
    /// than once would attach another CheckedChanged handler to every toggle.
    /// </summary>
    private Control DeviceToolbar()
    {
        var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Anchor = AnchorStyles.Right, Margin = new(0, 0, 12, 0) };
        foreach (var toggle in new[] { webcamInput, microphoneInput, speakerInput })
        {
            toggle.AutoSize = true;
            toggle.Margin = new(0, 6, 16, 0);
            toggle.AccessibleName = toggle.Text;
            BindTheme(toggle, p => { toggle.ForeColor = p.Text; toggle.BackColor = p.Canvas; });
            toggle.CheckedChanged += async (_, _) => await DeviceToggledAsync(toggle);
            panel.Controls.Add(toggle);
        }
        return panel;
    }

    /// <summary>
    /// While updatingDevices is set, ApplyDevicesAsync returns at once, so setting the checkboxes
    /// here does not send or save anything. The microphone is always unchecked whatever the
    /// settings say, and the volume is clamped, so 140 becomes 100 and -5 becomes 0.
    /// </summary>
    private void LoadDevices(AppSettings settings)
    {
        updatingDevices = true;
        webcamInput.Checked = settings.WebcamEnabled;
        webcamSharing = settings.WebcamEnabled;
        microphoneInput.Checked = false;
        speakerInput.Checked = settings.SpeakerEnabled;
        speakerVolume = Math.Clamp(settings.SpeakerVolume, 0, 100);
        updatingDevices = false;
        RefreshAudioAvailability();
    }

    /// <summary>
    /// Re-applies the last requested enabled state so that a recovery still in progress keeps the
    /// toggles locked, and refreshes their descriptions.
    /// </summary>
    private void RefreshAudioAvailability()
    {
        SetDeviceControlsEnabled(deviceControlsEnabled);
        SetDeviceDescription(webcamInput,
            "Share your phone camera as the TeltaRia webcam. Camera can be turned off while audio stays on.");
        SetDeviceDescription(speakerInput,
            "Mirror sound from your current Windows output to your phone. Your PC speakers keep playing. No audio driver or output change is needed.");
    }

    /// <summary>
    /// The same text serves both screen readers and the hover tooltip.
    /// </summary>
    private void SetDeviceDescription(CheckBox toggle, string description)
    {
        toggle.AccessibleDescription = description;
        deviceToolTip.SetToolTip(toggle, description);
    }

    private async Task ApplyDevicesAsync()
    {
        // Changes made by LoadDevices, or made while a previous apply is still awaiting, are
        // ignored.
        if (updatingDevices || changingDevices) return;
        RefreshAudioAvailability();
        webcamSharing = webcamInput.Checked;
        UpdateCaptureActions();
        // With no client, the change is only persisted. It is saved only when platform integration
        // is on or an explicit settings path was given, and the microphone is always saved as off.
        if (client is null)
        {
            // Turning the camera off while recovery output is showing cancels the recovery and
            // disconnects, keeping the status message set just afterwards.
            if (recoveryOutputActive && !webcamSharing)
            {
                CancelRecovery();
                await DisconnectAsync(keepStatus: true);
                SetStatus("Camera sharing is off.", false);
            }
            try
            {
                if (enablePlatformIntegration || settingsFilePath is not null)
                    (AppSettings.Load(settingsFilePath) with
                    {
                        WebcamEnabled = webcamInput.Checked,
                        MicrophoneEnabled = false,
                        SpeakerEnabled = speakerInput.Checked,
                        SpeakerVolume = speakerVolume
                    }).Save(settingsFilePath);
            }
            catch (Exception error) { SetStatus("Device preferences could not be saved: " + error.Message, true); }
            return;
        }
        // Connected-only path: nothing is sent while the client is disconnecting or capture
        // settings are being applied.
        if (!isConnected || disconnecting || applyingCaptureSettings) return;
        // Kept so that after each await the code can tell whether the client was replaced or
        // dropped in the meantime; stale results are discarded.
        var active = client;
        // changingDevices blocks re-entry from toggle events, and the controls stay disabled until
        // the finally block runs.
        changingDevices = true; SetDeviceControlsEnabled(false);
        try
        {
            var settings = ReadSettingsForSave();
            var state = await active.ConfigureDevicesAsync(settings);
            if (!ReferenceEquals(client, active)) return;
            // Other fields are re-read from the current UI, but the device flags are kept from the
            // request that was actually sent, so the stored settings match what the client was
            // configured with.
            settings = ReadSettingsForSave() with { WebcamEnabled = settings.WebcamEnabled, MicrophoneEnabled = settings.MicrophoneEnabled, SpeakerEnabled = settings.SpeakerEnabled };
            if (!settings.WebcamEnabled) ClearDevicePreview();
            connectionSettings = settings;
            RecordProcessingDebugCaptureRequest(settings);
            // Only file-system errors are absorbed here; any other save failure reaches the
            // general catch below and disconnects.
            try { if (enablePlatformIntegration || settingsFilePath is not null) settings.Save(settingsFilePath); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { SetStatus("Device preferences could not be saved: " + error.Message, true); }
            ApplyDeviceState(active, state);
            if (settings.WebcamEnabled) RefreshPhoneBackgroundConnection();
        }
        catch (Exception error) when (error is AudioDriverUnavailableException or PhoneSpeakerUnavailableException)
        {
            // A missing audio driver or phone speaker keeps the connection up and rolls the
            // toggles back to the last applied connectionSettings; LoadDevices suppresses re-entry
            // while it does so.
            if (ReferenceEquals(client, active))
            {
                if (connectionSettings is not null) LoadDevices(connectionSettings);
                SetStatus(error.Message, true);
            }
        }
        catch (Exception error)
        {
            // Any other failure, if this client is still current, reports the error and
            // disconnects.
            if (ReferenceEquals(client, active)) { SetStatus(error.Message, true); await DisconnectAsync(keepStatus: true); }
        }
        finally
        { changingDevices = false; if (!IsDisposed) { SetDeviceControlsEnabled(true); UpdateCaptureActions(); } }
    }

    /// <summary>
    /// deviceControlsEnabled records the requested state for RefreshAudioAvailability. A pending
    /// recovery (non-null recoveryCancellation) keeps webcam and speaker locked even when enabled
    /// is true, and the microphone is always disabled.
    /// </summary>
    private void SetDeviceControlsEnabled(bool enabled)
    {
        deviceControlsEnabled = enabled;
        webcamInput.Enabled = enabled && recoveryCancellation is null;
        microphoneInput.Enabled = false;
        speakerInput.Enabled = enabled && recoveryCancellation is null;
    }

    /// <summary>
    /// Ignores a result from a replaced client or a null state. When the webcam is on, only the
    /// camera settings are refreshed; when it is off, the camera controls are dropped and an
    /// audio-only status is shown.
    /// </summary>
    private void ApplyDeviceState(MjpegStreamClient source, DeviceState? state)
    {
        if (!ReferenceEquals(client, source) || state is null) return;
        if (!state.Webcam) phoneCameraControls = null;
        RefreshCameraSettings();
        if (!state.Webcam)
        {
            isConnected = true;
            // "Audio connected" when the microphone or speaker is active, otherwise just
            // "Connected".
            liveTextLabel.Text = state.Microphone || state.Speaker ? "Audio connected" : "Connected";
            liveDot.BackColor = palette.Accent;
            performanceLabel.Text = "Camera off";
            SetStatus(state.Speaker
                ? "Computer sound is playing on your phone. Your PC speakers keep playing."
                : "Choose a device above to start sharing.",
                false);
            UpdateCaptureActions();
            UpdateTrayActions();
        }
    }

    private void ClearDevicePreview()
    {
        // As on a disconnect, the pause ends first and the background resumes with it, committing
        // a change held for the resume.
        lock (cropFrameGate) if (isFrozen) { isFrozen = false; ResumeBackground(); }
        connectionRail.SetSignal(false);
        bitrateLabel.Text = "— Mbps";
        StopPauseVideo();
        ClearCropSource();
        // A plain dark 1280x720 frame overwrites the frame buffer's last camera image.
        using var bitmap = new Bitmap(1280, 720);
        using (var graphics = Graphics.FromImage(bitmap))
            graphics.Clear(Color.FromArgb(25, 34, 37));
        frameBuffer?.Write(bitmap);
        DiscardPendingPreview();
        // The image is detached before it is disposed, so the preview never holds a disposed
        // bitmap.
        var replaced = preview.Image;
        preview.Image = null;
        replaced?.Dispose();
        UpdatePauseControls();
        freezeButton.Text = "Freeze video";
        freezeButton.Enabled = false;
        RefreshFeedbackColors();
    }

    /// <summary>
    /// Placed beside the settings file when a path was given (for example C:\x\settings.json gives
    /// C:\x\Diagnostics); otherwise under LocalApplicationData\TeltaRia\Diagnostics.
    /// </summary>
    private string ProcessingDebugDirectory
    {
        get
        {
            var settingsPath = settingsFilePath;
            var root = settingsPath is null
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaRia")
                : Path.GetDirectoryName(Path.GetFullPath(settingsPath))!;
            return Path.Combine(root, "Diagnostics");
        }
    }

    /// <summary>
    /// Yields the capture only while it is running, so every Record call below is skipped once it
    /// has stopped or finished.
    /// </summary>
    private ProcessingDebugCapture? ReadProcessingDebugCapture()
    {
        var capture = Volatile.Read(ref processingDebugCapture);
        return capture is { IsRunning: true } ? capture : null;
    }

    /// <summary>
    /// Bundles the callbacks the debug UI needs; the stop action marks the stop as manual.
    /// </summary>
    private ProcessingDebugActions DebugCaptureActions()
    {
        return new ProcessingDebugActions(
            ReadProcessingDebugState,
            StartProcessingDebugCapture,
            () => { processingDebugCapture?.Stop(ProcessingDebugStop.Manual); },
            OpenProcessingDebugFolder);
    }

    /// <summary>
    /// The second value is true for a capture that exists but is neither running nor finished; the
    /// last value is true whenever any capture exists.
    /// </summary>
    private ProcessingDebugState ReadProcessingDebugState()
    {
        var capture = Volatile.Read(ref processingDebugCapture);
        return new ProcessingDebugState(
            capture?.IsRunning ?? false,
            capture is not null && !capture.IsRunning && !capture.IsFinished,
            capture?.RemainingSeconds ?? 0,
            capture?.Failed ?? false,
            Directory.Exists(ProcessingDebugDirectory),
            capture is not null);
    }

    /// <summary>
    /// A new capture is refused while the existing one is unfinished. Its metrics callback reads
    /// processingDebugMetrics with Volatile.Read on each call. The initial snapshot records
    /// settings, phone capability and the camera plan (forced even if unchanged), plus the capture
    /// request only while a client exists.
    /// </summary>
    private void StartProcessingDebugCapture()
    {
        var existing = processingDebugCapture;
        if (existing is not null && !existing.IsFinished) return;
        var capture = new ProcessingDebugCapture(ProcessingDebugDirectory, () => Volatile.Read(ref processingDebugMetrics));
        Volatile.Write(ref processingDebugCapture, capture);
        RecordProcessingDebugSettings();
        RecordPhoneDebugCapability(phoneBackgroundCapability);
        RecordProcessingDebugCameraPlan(phoneCapturePlan, force: true);
        var settings = connectionSettings;
        if (settings is not null && client is not null) RecordProcessingDebugCaptureRequest(settings);
    }

    /// <summary>
    /// Also the setter for phoneCapturePlan. Equal plans (compared with ==) are skipped unless
    /// forced. Capture actions refresh only on a real change, so a forced call with the same plan
    /// records a sample without touching the UI.
    /// </summary>
    private void RecordProcessingDebugCameraPlan(CameraCapturePlan? plan, bool force = false)
    {
        if (!force && phoneCapturePlan == plan) return;
        var controlsChanged = phoneCapturePlan != plan;
        phoneCapturePlan = plan;
        var capture = ReadProcessingDebugCapture();
        if (capture is not null)
            capture.Record(new ProcessingDebugSample(
                ProcessingDebugKind.Phone,
                Enabled: plan is not null,
                Width: plan?.Width,
                Height: plan?.Height,
                TargetFps: plan?.RequestedFps,
                SelectedFps: plan?.SelectedFps,
                AeMinFps: plan?.AeMinFps,
                AeMaxFps: plan?.AeMaxFps));
        if (controlsChanged) UpdateCaptureActions();
    }

    /// <summary>
    /// The resolution is mapped to pixels with Dimensions() and the frame rate is cast to an int.
    /// </summary>
    private void RecordProcessingDebugCaptureRequest(AppSettings settings)
    {
        var dimensions = settings.Resolution.Dimensions();
        var capture = ReadProcessingDebugCapture();
        capture?.Record(new ProcessingDebugSample(
            ProcessingDebugKind.CaptureRequest,
            Enabled: settings.WebcamEnabled,
            Width: dimensions.Width,
            Height: dimensions.Height,
            TargetFps: (int)settings.FrameRate));
    }

    /// <summary>
    /// Uses the connection's settings when connected, otherwise the current UI selections.
    /// </summary>
    private void RecordProcessingDebugSettings()
    {
        var capture = ReadProcessingDebugCapture();
        if (capture is null) return;
        var background = CurrentBackgroundSettings;
        var processorOptions = background.ProcessorOptions;
        var settings = connectionSettings;
        var dimensions = (settings?.Resolution ?? SelectedResolution).Dimensions();
        capture.Record(new ProcessingDebugSample(
            ProcessingDebugKind.Settings,
            Processing: background.Processing,
            Quality: background.Quality,
            Processor: background.EffectiveProcessor,
            Enabled: background.Enabled,
            KeepChair: background.KeepChair,
            GpuRequested: processorOptions.GpuComposition,
            Calibrate: processorOptions.Calibrate,
            Width: dimensions.Width,
            Height: dimensions.Height,
            TargetFps: (int)(settings?.FrameRate ?? SelectedFrameRate),
            BufferMilliseconds: background.BufferMilliseconds));
    }

    /// <summary>
    /// Maps the phone's state string; for example, "unsupported" becomes Failed, and any
    /// unrecognised string becomes WaitingForStream. Unsupported phones also get the capability
    /// failure stage and kind.
    /// </summary>
    private void RecordPhoneDebugCapability(PhoneBackgroundState? state)
    {
        if (state is null) return;
        var capture = ReadProcessingDebugCapture();
        if (capture is null) return;
        var phoneState = state.State switch
        {
            "off" => BackgroundState.Off,
            "active" => BackgroundState.Active,
            "preparing" => BackgroundState.Preparing,
            "recovering" => BackgroundState.Recovering,
            "failed" or "unsupported" or "unavailable" => BackgroundState.Failed,
            _ => BackgroundState.WaitingForStream,
        };
        var diagnostics = state.Diagnostics;
        capture.Record(new ProcessingDebugSample(
            ProcessingDebugKind.PhoneState,
            Processing: BackgroundProcessing.Phone,
            State: phoneState,
            PhoneSupported: state.Supported,
            FailureStage: state.Supported ? null : ProcessingDebugStage.PhoneCapability,
            Failure: state.Supported ? null : ProcessingDebugFailure.PhoneUnsupported,
            PhoneDiagnostics: diagnostics));
    }

    /// <summary>
    /// Classify turns the exception into a failure kind, and the raw HResult is kept beside it.
    /// </summary>
    private void RecordProcessingDebugFailure(Exception error, ProcessingDebugStage stage)
    {
        var capture = ReadProcessingDebugCapture();
        capture?.Record(new ProcessingDebugSample(
            ProcessingDebugKind.Failure,
            FailureStage: stage,
            Failure: ProcessingDebugCapture.Classify(error),
            FailureHResult: error.HResult));
    }

    /// <summary>
    /// Stops with the Shutdown reason and waits at most two seconds for completion. Only a timeout
    /// is swallowed, so shutdown carries on if the capture is slow to finish.
    /// </summary>
    private async Task FinishProcessingDebugCaptureAsync()
    {
        var capture = processingDebugCapture;
        if (capture is null) return;
        capture.Stop(ProcessingDebugStop.Shutdown);
        try { await capture.Completion.WaitAsync(TimeSpan.FromSeconds(2)); }
        catch (TimeoutException) { }
    }
}
