using System.Drawing.Drawing2D;
using System.Net;
using System.Runtime.InteropServices;

namespace TeltaRia.Desktop;

internal sealed partial class MainForm
{
    /// <summary>
    /// The program passes only the settings; tests also pass their own settings and frame files.
    /// </summary>
    internal MainForm(AppSettings settings, bool enablePlatformIntegration, string? settingsFilePath = null, string? frameBufferPath = null)
    {
        this.enablePlatformIntegration=enablePlatformIntegration;this.settingsFilePath=settingsFilePath;this.frameBufferPath=frameBufferPath??SharedFrameBuffer.FilePath;
        // Null means no Windows camera reads a format profile, so none is written.
        this.cameraFormatFilePath=(enablePlatformIntegration?CameraFormatProfileFile.PathFor(this.frameBufferPath):null)!;
        createStreamClient=()=>new MjpegStreamClient();discoverPhones=token=>PhoneDiscovery.FindAsync(TimeSpan.FromSeconds(3),token);
        // A null engine factory lets the gate build the engine that the settings choose.
        createBackgroundEngine=null!;backgroundClock=new BackgroundClock();
        trayBackgroundItem=new("Virtual background");trayConnectItem=new("Connect");trayDisconnectItem=new("Disconnect");trayFreezeItem=new("Freeze video");trayBackCameraItem=new(CameraLens.Back.Label());trayFrontCameraItem=new(CameraLens.Front.Label());trayIcon=new();
        addressInput=new();portInput=new(){BorderStyle=BorderStyle.None,MaxLength=5};codeInput=new(){BorderStyle=BorderStyle.None,MaxLength=6};resolutionInput=new();frameRateInput=new();cameraInput=new();captureModeButtons=[];cameraButtons=[];captureModeHint=new();
        advancedCaptureButton=new ConsoleButton();applyCaptureButton=new ConsoleButton();connectButton=new ConsoleButton{Text="Connect"};freezeButton=new ConsoleButton();previewToggleButton=new ConsoleButton();rotateButton=new ConsoleButton();mirrorButton=new ConsoleButton();
        scanButton=new ConsoleButton{Text="Find"};feedbackButton=new ConsoleButton{Text="✉",AccessibleName="Feedback or report an issue"};freezeSettingsButton=new ConsoleButton{Text="⚙",AccessibleName="Settings"};
        statusLabel=new();deviceLabel=new();performanceLabel=new();bitrateLabel=new();deviceToolTip=new();zoomInput=new();zoomLabel=new();preview=new();connectionRail=new();liveDot=new();liveTextLabel=new();
        webcamInput=new(){Text="Camera"};microphoneInput=new(){Text="Microphone"};speakerInput=new(){Text="Speaker"};cropZoomMode=new SegmentButton{Text="Crop",ForeColor=Paper};phoneZoomMode=new SegmentButton{Text="Phone",ForeColor=Paper};
        // What LoadSettings leaves out: format, view, mirror, search and recovery choices, pause and the phone's identity.
        cameraFormatMode=Enum.IsDefined(settings.CameraFormat)?settings.CameraFormat:default;rotationDegrees=settings.RotationDegrees is 90 or 180 or 270?settings.RotationDegrees:0;
        zoom=Math.Clamp(settings.Zoom,1,2.5);focusX=Math.Clamp(settings.FocusX,0,1);focusY=Math.Clamp(settings.FocusY,0,1);mirrored=settings.Mirror;autoDiscovery=settings.AutoDiscovery;autoIpRecovery=settings.AutoIpRecovery;
        freezeSettings=settings.Freeze??FreezeSettings.Default;if(settings.PhoneDeviceId is { } phoneId)RememberPhoneIdentity(settings.Address,settings.Port,phoneId);
        Text="TeltaRia";Icon=TeltaRiaIcon;Font=new("Segoe UI Variable Text",10);StartPosition=FormStartPosition.CenterScreen;ClientSize=new(1180,780);MinimumSize=new(960,640);
        windowTitleBar=new WindowTitleBar(this){Dock=DockStyle.Top,Height=(int)(44f*this.Dpi/96f)};
        // Columns line up with the status panel's: the preview fills, a 20px gutter, and a 336px side column.
        var root=Grid(3,4);root.Padding=new(20,4,20,12);root.ColumnStyles.Clear();root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,20));root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,336));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute,66));root.RowStyles.Add(new RowStyle(SizeType.Absolute,36));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,96));
        // The connection row: address fills; port, code and the four buttons keep their widths.
        var connection=Grid(7,1);connection.ColumnStyles.Clear();foreach(var width in new[]{0,104,150,92,132,46,46})connection.ColumnStyles.Add(width==0?new ColumnStyle(SizeType.Percent,100):new ColumnStyle(SizeType.Absolute,width));
        connection.Controls.Add(Field("Phone IP address",addressInput,12),0,0);connection.Controls.Add(Field("Port",portInput,12),1,0);connection.Controls.Add(Field("Pairing code",codeInput,12),2,0);
        foreach(var input in new Control[]{portInput,codeInput})BindTheme(input,p=>{input.BackColor=p.Surface;input.ForeColor=p.Text;});
        // Buttons sit level with the input wells, below the 22px field labels.
        foreach(var(button,column)in new[]{(scanButton,3),(connectButton,4),(freezeSettingsButton,5),(feedbackButton,6)}){button.Dock=DockStyle.Top;button.Height=36;button.Margin=new(0,22,column==6?0:8,0);connection.Controls.Add(button,column,0);}
        connectButton.Font=new(Font.FontFamily,10,FontStyle.Bold);connectButton.Click+=async(_,_)=>await ToggleConnectionAsync();scanButton.Click+=async(_,_)=>await FindPhoneAsync();
        freezeSettingsButton.Click+=(_,_)=>ShowSettings();feedbackButton.Click+=(_,_)=>SendFeedback();addressInput.PortPasted+=port=>portInput.Text=port.ToString();
        deviceToolTip.SetToolTip(scanButton,"Find phones sharing TeltaRia on your Wi-Fi.");deviceToolTip.SetToolTip(connectButton,"Connect or disconnect (Alt+Enter).");deviceToolTip.SetToolTip(freezeSettingsButton,"Settings");deviceToolTip.SetToolTip(feedbackButton,"Feedback or report an issue");
        root.Controls.Add(connection,0,0);root.SetColumnSpan(connection,3);root.Controls.Add(DeviceToolbar(),0,1);root.Controls.Add(PreviewPanel(),0,2);
        // The capture panel keeps its natural height at the top of the side column.
        var side=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};var capture=CapturePanel();capture.Dock=DockStyle.Top;capture.Height=150;side.Controls.Add(capture);root.Controls.Add(side,2,1);root.SetRowSpan(side,2);
        var status=StatusPanel();root.Controls.Add(status,0,3);root.SetColumnSpan(status,3);
        Controls.Add(root);Controls.Add(windowTitleBar);
        cameraInput.SelectedIndexChanged+=(_,_)=>{UpdateCameraButtons();UpdateTrayActions();};
        InitializeWindowChrome();InitializeBackgroundUI();ConfigureTray();LoadSettings(settings);SetDeviceControlsEnabled(true);SetInputsEnabled(true);StartCameraFormat(null);
        UpdateFreezeShortcutLabel();RefreshMainZoomControls();SetAppearance(settings.Appearance);ApplyBackgroundSettings(settings.Background??new());UpdateTrayActions();
    }

    // Connects with the given settings and wires the client's frames, metrics, state and failures
    // to the form. On failure the client is null again when this returns.
    private async Task ConnectAsync(AppSettings settings, bool allowRecovery = true, CancellationToken cancellation = default, RecoveryPauseSnapshot? paused = null)
    {
        if (client is not null || disconnecting || exitRequested) return;
        if (settings.Validate() is { } invalid) { SetStatus(invalid, true); return; }
        CancelDiscovery();
        var active = createStreamClient();
        lock (cropFrameGate) client = active;
        connectionSettings = settings;
        // Revisions start again with every connection, so the first state is always applied.
        cameraRevision = -1;
        isConnected = hasReceivedLiveFrame = false;
        SetInputsEnabled(false);
        if (recoveryCancellation is null) { connectButton.Text = "Disconnect"; SetStatus($"Connecting to {settings.Address}:{settings.Port}…"); }
        connectButton.Enabled = !applyingCaptureSettings;
        UpdateTrayActions();
        try
        {
            frameBuffer ??= new SharedFrameBuffer(settings.Resolution, settings.FrameRate, frameBufferPath);
            // A pause handed over by recovery keeps the camera output showing it while this connects.
            if (paused is not null && !recoveryOutputActive && settings.WebcamEnabled) BeginRecoveryOutput(paused);
            active.FrameReceived += OnFrame;
            active.VideoFrameReceived += OnVideoFrame;
            active.MetricsReported += OnMetrics;
            active.CameraStateReceived += state => SafeUi(() => ApplyCameraState(active, state));
            active.DeviceStateReceived += state => SafeUi(() => ApplyDeviceState(active, state));
            // A failure while recovery runs goes back to its loop; a live connection that drops later is recovered
            // however it was made, with the lens and devices changed while it ran (a failure from a replaced
            // client is ignored before its settings are read).
            active.Failed += error => SafeUi(() => _ = HandleConnectionFailureAsync(active, connectionSettings, error, true));
            await active.ConnectAsync(settings, cancellation);
            if (!ReferenceEquals(client, active)) return;
            recoveryStreamStarted = true;
            // The system stays awake and the display on while the phone streams.
            streamingPowerPolicy ??= new StreamingPowerPolicy();
            RecordProcessingDebugCaptureRequest(settings);
            RefreshPhoneBackgroundConnection();
            EnsurePauseCacheSize(settings.Resolution);
            if (recoveryCancellation is null)
                SetStatus(settings.WebcamEnabled ? "Connected · waiting for the first camera frame…" : "Connected.");
            liveTextLabel.Text = recoveryOutputActive ? "Reconnecting" : "Connected";
            // The address, port and code that worked are remembered for the next start.
            try { if (enablePlatformIntegration || settingsFilePath is not null) settings.Save(settingsFilePath); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { SetStatus("Connected, but the connection details could not be saved.", true); }
        }
        catch (Exception error)
        {
            if (ReferenceEquals(client, active)) await HandleConnectionFailureAsync(active, settings, error, allowRecovery);
        }
        finally
        {
            if (!IsDisposed) { UpdateTrayActions(); RefreshFeedbackColors(); }
        }
    }

    // Closes the client and clears the connection; the camera output and a pause shown in it stay
    // only when preserveOutput is set.
    private async Task DisconnectCoreAsync(bool keepStatus, bool preserveOutput)
    {
        disconnecting = true;
        var active = client;
        connectButton.Enabled = false;
        UpdateTrayActions();
        try
        {
            lock (cropFrameGate) client = null;
            isConnected = false;
            connectionSettings = null!;
            phoneCameraControls = null;
            // A camera change that was running ends with its connection.
            changingCamera = phoneChangingCamera = false;
            InvalidateBackgroundSource(true);
            RecordProcessingDebugCameraPlan(null);
            if (active is not null) await Task.Run(active.Dispose);
        }
        finally
        {
            streamingPowerPolicy?.Dispose();
            streamingPowerPolicy = null;
            if (!preserveOutput)
            {
                recoveryOutputActive = automaticRecoveryPause = false;
                lock (cropFrameGate) if (isFrozen) { isFrozen = false; ResumeBackground(); }
                if (!IsDisposed) { ClearDevicePreview(); freezeButton.BackColor = Graphite; }
                lock (cropFrameGate) { frameBuffer?.Dispose(); frameBuffer = null; }
            }
            disconnecting = false;
            if (!IsDisposed && !exitRequested)
            {
                connectButton.Text = recoveryCancellation is not null ? "Cancel reconnect" : recoveryOutputActive ? "Retry connection" : "Connect";
                connectButton.Enabled = !applyingCaptureSettings;
                SetInputsEnabled(true);
                liveDot.BackColor = recoveryOutputActive ? Amber : PreviewMuted;
                liveTextLabel.Text = recoveryOutputActive ? "Reconnecting" : "Offline";
                performanceLabel.Text = "";
                connectionRail.SetSignal(false);
                bitrateLabel.Text = "— Mbps";
                if (keepStatus) RefreshFeedbackColors(); else SetStatus("Disconnected.");
                UpdateTrayActions();
                RefreshCameraSettings();
            }
        }
    }

    // Keeps the system awake and the display on from its creation until it is disposed.
    private sealed class StreamingPowerPolicy : IDisposable
    {
        [DllImport("kernel32.dll")]
        private static extern uint SetThreadExecutionState(uint flags);

        // ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED, then ES_CONTINUOUS alone to end it.
        internal StreamingPowerPolicy() => SetThreadExecutionState(0x80000003);

        public void Dispose() => SetThreadExecutionState(0x80000000);
    }

    private void SetStatus(string message, bool isError = false)
    {
        statusLabel.Text = message;
        statusIsError = isError;
        RefreshFeedbackColors();
    }

    // Posts an action to the UI thread; rejected runs instead when the form cannot take the post.
    private void SafeUi(Action action, Action? rejected = null)
    {
        try
        {
            if (IsHandleCreated && !IsDisposed && !Disposing) { BeginInvoke(action); return; }
        }
        catch (Exception error) when (error is InvalidOperationException or ObjectDisposedException) { }
        rejected?.Invoke();
    }

    // Turns connection failures into a message that says what to check.
    private static string FriendlyConnectionError(Exception error) => error switch
    {
        HttpRequestException request when request.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
            "The phone did not accept the pairing code. Enter the code shown on your phone.",
        HttpRequestException request when request.StatusCode is { } status =>
            $"The phone refused the connection ({(int)status}). Update TeltaRia on your phone and try again.",
        TimeoutException or OperationCanceledException => "The phone did not answer in time. Check that TeltaRia is open on your phone and that both are on the same Wi-Fi.",
        _ when IsRecoverableConnectionError(error) =>
            "Could not reach the phone. Check the IP address and port, and that TeltaRia is open on your phone.",
        _ => error.Message,
    };

    private void UpdateTrayActions()
    {
        bool busy = disconnecting || exitRequested;
        trayConnectItem.Enabled = client is null && recoveryCancellation is null && !applyingCaptureSettings && !busy;
        trayDisconnectItem.Enabled = (client is not null || recoveryCancellation is not null || recoveryOutputActive) && !busy;
        // As the freeze button: a pause that outlived its connection is stopped from here.
        trayFreezeItem.Enabled = !busy && (recoveryOutputActive && client is null || client is not null && isConnected && webcamSharing);
        trayFreezeItem.Text = recoveryOutputActive && client is null ? "Stop pause output" : isFrozen ? "Resume video" : "Freeze video";
        trayFreezeItem.Checked = isFrozen;
        var lens = (cameraInput.SelectedItem as CameraChoice)?.Value;
        trayBackCameraItem.Checked = lens == CameraLens.Back;
        trayFrontCameraItem.Checked = lens == CameraLens.Front;
        UpdateBackgroundTray();
    }

    private void RestoreFromTray()
    {
        if (exitRequested || IsDisposed) return;
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    private void HideToTray() => Hide();

    // Disconnects, lets a running debug capture finish its file, and closes the window.
    internal async Task QuitAsync()
    {
        if (exitRequested) return;
        exitRequested = true;
        CancelDiscovery();
        CancelRecovery();
        UpdateTrayActions();
        await DisconnectAsync();
        await FinishProcessingDebugCaptureAsync();
        Close();
    }

    // Closing the window keeps TeltaRia in the tray; Exit and Alt+Q quit. Without a tray icon it quits.
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (!exitRequested && e.CloseReason == CloseReason.UserClosing && trayIcon.Visible)
        {
            e.Cancel = true;
            HideToTray();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            exitRequested = true;
            recoveryCancellation?.Cancel();
            discoveryCancellation?.Cancel();
            client?.Dispose();
            client = null;
            streamingPowerPolicy?.Dispose();
            StopBackgroundSafetyTimer();
            lock (cropFrameGate) { frameBuffer?.Dispose(); frameBuffer = null; }
            StopPauseVideo();
            DisposePauseCache();
            ReleaseMirrorBuffers();
            compatibilityMonitor?.Dispose();
            backgroundGate?.Dispose();
            phoneBackgroundController?.Dispose();
            trayIcon.Dispose();
        }
        base.Dispose(disposing);
    }

    // Writes the current source to the camera output: through the background when it is on,
    // otherwise cropped and mirrored.
    private void PublishCropOutput()
    {
        lock (cropFrameGate)
        {
            // Pause art owns the output while it is shown.
            if (isFrozen && (pauseImage is not null || pauseVideo is not null) || PublishBackgroundOutput()) return;
            if (cropSourceFrame is { } frame)
            {
                frameBuffer?.WriteNv12(MirrorOutput(DigitalZoom.Apply(frame, zoom, focusX, focusY, ref cropPixels)));
                // Unmirrored frames reach the preview raw; mirrored ones through this wide preview.
                if (mirrored) ScheduleMirroredSourcePreview(frame, previewEpoch);
            }
            else if (cropSourceBitmap is not null)
            {
                PublishMirroredBitmap(cropSourceBitmap);
            }
        }
    }

    private void ClearCropSource()
    {
        lock (cropFrameGate)
        {
            ClearPhoneInput();
            heldBackgroundOutput = null;
            ReleaseHeldMirrorScene();
        }
    }

    // Clockwise, as the phone reports rotation.
    private static RotateFlipType RotationTransform(int degrees) => ((degrees % 360 + 360) % 360) switch
    {
        90 => RotateFlipType.Rotate90FlipNone,
        180 => RotateFlipType.Rotate180FlipNone,
        270 => RotateFlipType.Rotate270FlipNone,
        _ => RotateFlipType.RotateNoneFlipNone,
    };

    // Turns the picture 90° clockwise. The focus turns with it, so the same part of the scene stays
    // in the crop, and the current source turns at once so the output does not wait for a frame.
    private void RotateCamera()
    {
        if (!CanAdjustView) return;
        lock (cropFrameGate)
        {
            rotationDegrees = (rotationDegrees + 90) % 360;
            (focusX, focusY) = (1 - focusY, focusX);
            if (!PhoneOwnsOutput && cropSourceFrame is { } frame) cropSourceFrame = frame with { RotationDegrees = (frame.RotationDegrees + 90) % 360 };
            cropSourceBitmap?.RotateFlip(RotateFlipType.Rotate90FlipNone);
            cropViewGeneration++;
            UpdateZoomLabel();
            InvalidateBackgroundSource();
            PublishCropOutput();
        }
        RefreshFrozenPreview();
        PersistZoom();
    }

    // Feeds the crop frame that the preview draws, and the label in crop zoom mode.
    private void UpdateZoomLabel()
    {
        preview.Zoom = zoom;
        preview.FocusX = focusX;
        preview.FocusY = focusY;
        if (zoomMode == ZoomMode.Crop) zoomLabel.Text = $"{zoom:0.0}×";
        preview.Invalidate();
    }

    // Saves the view: crop zoom, focus, zoom mode and rotation.
    private void PersistZoom()
    {
        if (!enablePlatformIntegration && settingsFilePath is null) return;
        try
        {
            (AppSettings.Load(settingsFilePath) with { Zoom = zoom, FocusX = focusX, FocusY = focusY, ZoomMode = zoomMode, RotationDegrees = rotationDegrees }).Save(settingsFilePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("The view changed, but could not be saved: " + error.Message, true);
        }
    }

    // Dragging a zoomed preview pans the crop.
    private void PreviewMouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || zoom <= 1 || !CanAdjustView) return;
        panning = true;
        panStart = e.Location;
        preview.Capture = true;
    }

    private void PreviewMouseMove(object? sender, MouseEventArgs e)
    {
        RectangleF image = preview.ImageBounds;
        if (!panning || image.Width <= 0 || image.Height <= 0) return;
        // On a full picture the drag moves the crop frame; on a cropped one it moves the picture, so
        // the focus goes the other way and by 1/zoom as much. A mirrored preview reverses x.
        double scale = preview.CropApplied ? -1 / zoom : 1, half = 0.5 / zoom;
        double dx = (e.X - panStart.X) / image.Width * scale * (mirrored ? -1 : 1), dy = (e.Y - panStart.Y) / image.Height * scale;
        panStart = e.Location;
        lock (cropFrameGate)
        {
            focusX = Math.Clamp(focusX + dx, half, 1 - half);
            focusY = Math.Clamp(focusY + dy, half, 1 - half);
            cropViewGeneration++;
            UpdateZoomLabel();
            PhoneBackgroundViewChanged();
            PublishCropOutput();
        }
        RefreshFrozenPreview();
    }

    private void PreviewMouseUp(object? sender, MouseEventArgs e)
    {
        if (!panning) return;
        panning = false;
        preview.Capture = false;
        PersistZoom();
    }

    // As the lens tabs do; ignored while the lens cannot be changed.
    private void SelectCamera(CameraLens lens)
    {
        if (cameraInput.Enabled) cameraInput.SelectedItem = new CameraChoice(lens, lens.Label());
    }

    // Applies the chosen resolution and frame rate now rather than when the deferred apply runs.
    private void ApplyCaptureChoice() => _ = ApplyCaptureSettingsAsync();

    // Writes the format profile that the Windows camera reads; a failed write is retried on the
    // monitor's next poll.
    private void ApplyCameraFormat()
    {
        if (cameraFormatFilePath is null) return;
        bool compatibility = cameraFormatMode.UsesCompatibility(compatibilityMonitor?.Detected is not null);
        try
        {
            CameraFormatProfileFile.Write(cameraFormatFilePath, compatibility);
            offeredCompatibility = compatibility;
            cameraFormatWriteFailed = false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            offeredCompatibility = null;
            cameraFormatWriteFailed = true;
        }
    }

    // Brings the offered formats up to date with the latest detection before the menu shows them.
    private void UpdateFormatMenu() => ApplyCameraFormat();

    // The main window has no focus controls; its preview tells assistive technology the focus state.
    private void UpdateFocusControls() =>
        preview.AccessibleDescription = phoneCameraControls is { FocusSupported: true } controls ? $"Phone focus: {controls.FocusState}" : null;

    // Loads the background image and hands it to the gate, unless a newer commit took over meanwhile.
    private async Task PrepareBackgroundAsync(BackgroundOutputGate gate, BackgroundSettings settings, int generation, TaskCompletionSource completion)
    {
        await backgroundAssetPreparationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (generation != Volatile.Read(ref backgroundPreparationGeneration)) return;
            Bitmap image;
            try
            {
                image = BackgroundAssets.LoadImage(settings.AssetId ?? throw new FileNotFoundException("No background image is selected."));
            }
            catch (Exception error)
            {
                if (generation == Volatile.Read(ref backgroundPreparationGeneration))
                    gate.FailAsset("The background image could not be loaded: " + error.Message + " Choose the image again.");
                return;
            }
            lock (cropFrameGate)
            {
                if (generation != backgroundPreparationGeneration) { image.Dispose(); return; }
                gate.SetImage(image);
            }
        }
        finally
        {
            backgroundAssetPreparationGate.Release();
            completion.TrySetResult();
        }
    }

    // Starts the preparation that CommitBackgroundSettings put off until the window had a handle.
    private void BackgroundHandleCreated(EventHandler self, BackgroundOutputGate gate, BackgroundSettings settings, int generation)
    {
        HandleCreated -= self;
        if (generation != backgroundPreparationGeneration) return;
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        BackgroundPreparation = completion.Task;
        _ = Task.Run(() => PrepareBackgroundAsync(gate, settings, generation, completion));
    }

    // The phone's image for this generation could not be prepared: its background fails visibly.
    private void CancelPendingBackgroundImage(int generation) => SafeUi(() =>
    {
        if (generation != backgroundPreparationGeneration || !PhoneOwnsOutput) return;
        phoneBackgroundGate.Fail("The background image could not be loaded. Choose the image again.");
        InvalidateBackgroundPreview(true);
        PublishCropOutput();
    });

    // Takes the processed preview off the screen when its newer replacement failed.
    private void ClearFailedWidePreviewImage(long epoch)
    {
        if (epoch != previewEpoch || !preview.ProcessedPreview) return;
        Image? failed = preview.Image;
        preview.Image = null;
        failed?.Dispose();
    }

    // A rounded surface: the dark console colour when elevated, else the palette's surface.
    private Panel Surface(bool elevated)
    {
        var panel = new SurfacePanel { Dock = DockStyle.Fill, Radius = 12, Margin = Padding.Empty };
        return BindTheme(panel, p => { panel.Fill = elevated ? PreviewSurface : p.Surface; panel.Border = elevated ? PreviewSurface : p.Border; });
    }

    // Repaints a surface whose state changed, so its look follows at once.
    private static void SetSurfaceMotion(Control control, bool moving)
    {
        if (moving) control.Invalidate();
    }

    // No icon file ships: a teal rounded square with a white lens stands in. Colours are literal
    // because this runs before the other static colours are set.
    private static Icon LoadTeltaRiaIcon()
    {
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var teal = new SolidBrush(Color.FromArgb(54, 183, 196)))
        using (var white = new Pen(Color.White, 3))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            GraphicsExtensions.FillRoundedRectangle(graphics, teal, new Rectangle(1, 1, 30, 30), 7);
            graphics.DrawEllipse(white, 9, 9, 14, 14);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }

    // Three attempts with their searches, connects and first frames fit in it.
    private static readonly TimeSpan RecoveryTimeoutValue = TimeSpan.FromSeconds(30);
}
