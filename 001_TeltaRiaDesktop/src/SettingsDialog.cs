/*
 * Builds a modal settings window whose five tabs are filled in the order of SettingsPage, and
 * routes its controls in two ways. General and Camera pause edits stay in the controls until Save
 * builds a Draft from them and hands it to the save function. Camera, device and background
 * controls call their actions immediately. RefreshCameraControls rereads the camera into the
 * controls, and the refreshing flag keeps the handlers that this fires from sending values back.
 * The owner calls ApplyPalette and the Refresh methods when outside state changes, and each
 * Refresh method returns early once the dialog is disposed.
 */
namespace TeltaRia.Desktop;

/// <summary>The dialog's tabs, in tab order.</summary>
internal enum SettingsPage { General, Camera, CameraPause, Devices, Background }

/// <summary>
/// The settings window, one tab per SettingsPage. Save keeps General and Camera pause through the
/// save function, which returns null or the problem to show; the camera, device and background
/// pages act at once through their actions.
/// </summary>
internal sealed class SettingsDialog : Form
{
    /// <summary>
    /// The settings the dialog opened with; Draft copies this record, so any field the dialog has
    /// no control for, such as Background, passes through to save unchanged.
    /// </summary>
    private readonly AppSettings current;
    /// <summary>
    /// Called by Save with the Draft; a null result closes the dialog with OK, and any other string
    /// is shown in the footer while the dialog stays open.
    /// </summary>
    private readonly Func<AppSettings, string?> save;
    private readonly SettingsActions actions;
    /// <summary>
    /// Optional members such as ReadSession, ReadZoomMode, SetZoomMode and CanAdjustCrop are
    /// invoked with ?., so a missing one turns off or hides only its own behaviour.
    /// </summary>
    private readonly CameraSettingsActions camera;
    private readonly SettingsTabs tabs;
    /// <summary>
    /// Holds one radio button per AppAppearance value; Draft takes the checked one, and falls back
    /// to the enum's default value if none is checked.
    /// </summary>
    private readonly Dictionary<AppAppearance, RadioButton> appearances = [];
    private readonly CheckBox startWithSystem = new SettingsCheckBox { Name = "StartWithSystem", Text = "Start TeltaRia when you sign in" };
    private readonly CheckBox autoDiscovery = new SettingsCheckBox { Name = "AutoDiscovery", Text = "Find my phone on the network when TeltaRia starts" };
    private readonly CheckBox autoReconnect = new SettingsCheckBox { Name = "AutoReconnect", Text = "Reconnect automatically when the phone's address changes" };
    private readonly TrackBar speakerVolume = new() { Name = "SpeakerVolume", AccessibleName = "Phone speaker volume", Maximum = 100, TickFrequency = 10, LargeChange = 10 };
    private readonly RadioButton autoFocus = new SettingsRadioButton { Name = "AutoFocus", Text = "Auto focus", Margin = new Padding(0, 8, 20, 0) };
    private readonly RadioButton lockFocus = new SettingsRadioButton { Name = "LockFocus", Text = "Locked", Margin = new Padding(0, 8, 20, 0) };
    private readonly RadioButton cropMode = new SettingsRadioButton { Name = "CropZoomMode", Text = "Crop on this computer", Margin = new Padding(0, 0, 20, 0) };
    private readonly RadioButton phoneMode = new SettingsRadioButton { Name = "PhoneZoomMode", Text = "Phone camera zoom" };
    /// <summary>
    /// Its range and position are set by ZoomSlider.ConfigurePhone from the camera state, and
    /// ZoomSlider.PhoneValue maps a slider position to a zoom, so the slider's value is not itself
    /// the zoom factor.
    /// </summary>
    private readonly TrackBar phoneZoom = new() { Name = "PhoneZoom", AccessibleName = "Phone camera zoom" };
    // Crop zoom counts tenths, as the main window's slider does: 10 to 25 is 1.0× to 2.5×.
    private readonly TrackBar cropZoom = new() { Name = "CropZoom", AccessibleName = "Crop zoom", Minimum = 10, Maximum = 25, TickFrequency = 5, LargeChange = 5 };
    /// <summary>
    /// The constructor creates these labels and buttons, so they can stay readonly even though they
    /// are not initialised here.
    /// </summary>
    private readonly Label speakerValue, cameraState, phoneZoomValue, cropZoomValue, cameraProblem, webcamStatus, audioStatus, deviceMessage, message;
    private readonly Button refocus, repair, installAudio;
    private readonly FlowLayoutPanel zoomModes;
    private readonly PauseSettingsPanel pause;
    private readonly BackgroundSettingsPanel background;
    private readonly LatestZoomRequest<(object? Session, double Zoom)> phoneZoomRequests;
    private DesktopPalette palette;
    /// <summary>
    /// Holds the last zoom the slider sent, so a refresh that runs while that request is pending
    /// can show it instead of the phone's older zoom.
    /// </summary>
    private double requestedZoom;
    /// <summary>
    /// True only while RefreshCameraControls runs, and reset in its finally block even if reading
    /// the camera throws.
    /// </summary>
    private bool refreshing;

    /// <summary>True once a pause image or video was chosen, so saving reloads it even under the same path.</summary>
    internal bool PauseMediaChanged => pause.MediaWasSelected;

    /// <summary>
    /// Builds a fresh record on each read from the current state of the controls; only these six
    /// fields differ from current.
    /// </summary>
    private AppSettings Draft => current with
    {
        Appearance = appearances.FirstOrDefault(pair => pair.Value.Checked).Key,
        StartWithWindows = startWithSystem.Checked,
        AutoDiscovery = autoDiscovery.Checked,
        AutoIpRecovery = autoReconnect.Checked,
        SpeakerVolume = speakerVolume.Value,
        Freeze = pause.Selection
    };

    /// <summary>
    /// The page argument selects the first tab by its enum value, and previewAppearance returns the
    /// palette used to repaint the dialog for a previewed appearance.
    /// </summary>
    internal SettingsDialog(AppSettings current, Func<AppSettings, string?> save, DesktopPalette palette,
        SettingsActions actions, SettingsPage page, Func<AppAppearance, DesktopPalette> previewAppearance,
        CameraSettingsActions camera, BackgroundSettingsActions backgroundActions)
    {
        this.current = current; this.save = save; this.palette = palette; this.actions = actions; this.camera = camera;
        Text = "Settings";
        Font = new Font("Segoe UI Variable Text", 10f);
        ClientSize = new Size(660, 640);
        MinimumSize = new Size(520, 420);
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        tabs = new SettingsTabs(palette) { Name = "SettingsPages", Dock = DockStyle.Fill, SizeMode = TabSizeMode.Fixed, ItemSize = new Size(118, 36) };

        var general = Page("General");
        SettingsLayout.Add(general, SettingsLayout.Heading("Appearance", palette));
        var appearanceRow = Row();
        // Enum.GetValues returns the values in value order, so the radio buttons follow the order
        // in which AppAppearance declares them.
        foreach (var value in Enum.GetValues<AppAppearance>())
        {
            // Checked is set in the initializer, before the preview handler below is attached, so
            // building the row does not fire a preview of the current appearance.
            var option = new SettingsRadioButton { Name = $"Appearance{value}", Text = value.ToString(), Checked = value == current.Appearance, Margin = new Padding(0, 0, 20, 0) };
            // Only the option that becomes checked previews; the dialog repaints in the palette it
            // gets back, and the owner drops the preview unless the dialog closes with OK.
            option.CheckedChanged += (_, _) => { if (option.Checked) ApplyPalette(previewAppearance(value)); };
            appearances.Add(value, option);
            appearanceRow.Controls.Add(option);
        }
        SettingsLayout.Add(general, appearanceRow, 10);
        SettingsLayout.Add(general, SettingsLayout.Copy("Auto follows the system's light or dark setting.", palette), 6);
        SettingsLayout.Add(general, SettingsLayout.Divider(palette), 16, 16);
        SettingsLayout.Add(general, SettingsLayout.Heading("Startup and connection", palette));
        startWithSystem.Checked = current.StartWithWindows;
        autoDiscovery.Checked = current.AutoDiscovery;
        autoReconnect.Checked = current.AutoIpRecovery;
        SettingsLayout.Add(general, startWithSystem, 10);
        SettingsLayout.Add(general, autoDiscovery, 8);
        SettingsLayout.Add(general, autoReconnect, 8);
        SettingsLayout.Add(general, SettingsLayout.Copy("Reconnecting looks for your paired phone again when its network address changes.", palette), 6);
        SettingsLayout.Add(general, SettingsLayout.Divider(palette), 16, 16);
        SettingsLayout.Add(general, SettingsLayout.Heading("Phone speaker", palette));
        SettingsLayout.Add(general, SettingsLayout.Copy("Volume of the computer sound played on your phone.", palette), 6);
        speakerValue = Value();
        // The handler is attached before Value is assigned so the label follows the slider; a
        // stored 0 equals the slider's starting value and raises no ValueChanged, which is why the
        // text is also set right after.
        speakerVolume.ValueChanged += (_, _) => speakerValue.Text = $"{speakerVolume.Value}%";
        // TrackBar throws when Value is outside Minimum to Maximum, so a stored 150 is shown as
        // 100 and a stored -5 as 0.
        speakerVolume.Value = Math.Clamp(current.SpeakerVolume, 0, 100);
        speakerValue.Text = $"{speakerVolume.Value}%";
        SettingsLayout.Add(general, Slider(speakerVolume, speakerValue), 8);

        var cameraPage = Page("Camera");
        SettingsLayout.Add(cameraPage, SettingsLayout.Heading("Phone camera", palette));
        // Empty for now; RefreshCameraControls fills it with the zoom range, the camera's
        // unavailable reason or the no-zoom message.
        cameraState = SettingsLayout.Copy("", palette);
        cameraState.Name = "CameraControlsState";
        cameraState.AccessibleRole = AccessibleRole.StatusBar;
        SettingsLayout.Add(cameraPage, cameraState, 6);
        var focusRow = Row();
        refocus = SettingsLayout.Button("Refocus", palette);
        refocus.Name = "Refocus";
        focusRow.Controls.AddRange([autoFocus, lockFocus, refocus]);
        SettingsLayout.Add(cameraPage, focusRow, 10);
        SettingsLayout.Add(cameraPage, SettingsLayout.Copy("Phone camera zoom", palette), 14);
        phoneZoomValue = Value();
        SettingsLayout.Add(cameraPage, Slider(phoneZoom, phoneZoomValue), 4);
        SettingsLayout.Add(cameraPage, SettingsLayout.Divider(palette), 16, 16);
        SettingsLayout.Add(cameraPage, SettingsLayout.Heading("Zoom", palette));
        SettingsLayout.Add(cameraPage, SettingsLayout.Copy("The main window's zoom slider uses", palette), 6);
        zoomModes = Row();
        zoomModes.Controls.AddRange([cropMode, phoneMode]);
        SettingsLayout.Add(cameraPage, zoomModes, 8);
        SettingsLayout.Add(cameraPage, SettingsLayout.Copy("Crop zoom", palette), 14);
        cropZoomValue = Value();
        SettingsLayout.Add(cameraPage, Slider(cropZoom, cropZoomValue), 4);
        SettingsLayout.Add(cameraPage, SettingsLayout.Copy("Crop zoom enlarges the received picture on this computer; phone camera zoom changes what the phone captures.", palette), 6);
        cameraProblem = SettingsLayout.Copy("", palette);
        cameraProblem.Name = "CameraProblem";
        cameraProblem.ForeColor = palette.Error;
        cameraProblem.AccessibleRole = AccessibleRole.Alert;
        // Stays hidden until Run catches a failed camera change, and Run hides it again before the
        // next change starts.
        cameraProblem.Visible = false;
        SettingsLayout.Add(cameraPage, cameraProblem, 12);
        // A zoom request is tied to the camera session it was made in, so a lens switch or
        // reconnect while the slider settles drops it instead of zooming the new camera.
        phoneZoomRequests = new(this, target => Equals(camera.ReadSession?.Invoke(), target.Session)
            ? camera.SetCameraZoom(target.Zoom)
            : throw new InvalidOperationException("The phone camera changed before the zoom could be applied."));
        // Each handler acts only for the button that becomes checked, so one click sends one
        // SetFocus even though the unchecked button raises CheckedChanged too.
        autoFocus.CheckedChanged += (_, _) => { if (!refreshing && autoFocus.Checked) Run(() => camera.SetFocus("auto", false)); };
        lockFocus.CheckedChanged += (_, _) => { if (!refreshing && lockFocus.Checked) Run(() => camera.SetFocus("locked", false)); };
        // Resends the mode that the radio buttons show, with the flag set to true, where the radio
        // handlers send it as false.
        refocus.Click += (_, _) => Run(() => camera.SetFocus(lockFocus.Checked ? "locked" : "auto", true));
        phoneZoom.ValueChanged += (_, _) =>
        {
            // Does nothing during a refresh, when the camera state cannot be read, or when
            // ZoomSlider reports that the camera has no adjustable zoom.
            if (refreshing || camera.ReadState() is not { } state || !ZoomSlider.IsAvailable(state)) return;
            requestedZoom = ZoomSlider.PhoneValue(phoneZoom.Value, state);
            // With the format 0.##, a zoom of 1.5 reads "1.5×" and a zoom of 2 reads "2×".
            phoneZoomValue.Text = $"{requestedZoom:0.##}×";
            // The session is read at the moment of the request, so the check inside
            // phoneZoomRequests can tell when the camera changed before the zoom was applied.
            Run(() => phoneZoomRequests.RequestAsync((camera.ReadSession?.Invoke(), requestedZoom)));
        };
        cropZoom.ValueChanged += (_, _) =>
        {
            if (refreshing) return;
            // The slider counts tenths: a value of 15 shows "1.5×" and sends SetCropZoom(1.5).
            cropZoomValue.Text = $"{cropZoom.Value / 10.0:0.0}×";
            // The synchronous call is wrapped in a completed task so that Run still shows anything
            // it throws in cameraProblem.
            Run(() => { camera.SetCropZoom(cropZoom.Value / 10.0); return Task.CompletedTask; });
        };
        // SetZoomMode is optional; when it is missing, RefreshCameraControls also hides these
        // buttons.
        cropMode.CheckedChanged += (_, _) => { if (!refreshing && cropMode.Checked) camera.SetZoomMode?.Invoke(ZoomMode.Crop); };
        phoneMode.CheckedChanged += (_, _) => { if (!refreshing && phoneMode.Checked) camera.SetZoomMode?.Invoke(ZoomMode.Phone); };

        var pausePage = Page("Camera pause");
        // Without stored Freeze settings, the panel starts from FreezeSettings.Default, and Draft
        // later reads the panel's Selection back.
        pause = new PauseSettingsPanel(current.Freeze ?? FreezeSettings.Default, palette, actions.CaptureShortcut) { Dock = DockStyle.Top };
        SettingsLayout.Add(pausePage, pause);

        var devices = Page("Devices");
        SettingsLayout.Add(devices, SettingsLayout.Heading("Virtual webcam", palette));
        SettingsLayout.Add(devices, SettingsLayout.Copy("Other apps see your phone camera as the TeltaRia webcam.", palette), 6);
        webcamStatus = SettingsLayout.Copy("", palette);
        webcamStatus.Name = "WebcamStatus";
        webcamStatus.AccessibleRole = AccessibleRole.StatusBar;
        SettingsLayout.Add(devices, webcamStatus, 10);
        repair = SettingsLayout.Button("Repair webcam setup", palette);
        repair.Name = "RepairWebcam";
        SettingsLayout.Add(devices, repair, 10);
        SettingsLayout.Add(devices, SettingsLayout.Divider(palette), 16, 16);
        SettingsLayout.Add(devices, SettingsLayout.Heading("Phone speaker", palette));
        audioStatus = SettingsLayout.Copy("", palette);
        audioStatus.Name = "AudioStatus";
        SettingsLayout.Add(devices, audioStatus, 6);
        installAudio = SettingsLayout.Button("Install audio driver", palette);
        installAudio.Name = "InstallAudio";
        SettingsLayout.Add(devices, installAudio, 10);
        deviceMessage = SettingsLayout.Copy("", palette);
        deviceMessage.Name = "DeviceMessage";
        deviceMessage.AccessibleRole = AccessibleRole.StatusBar;
        SettingsLayout.Add(devices, deviceMessage, 16);
        // RunDeviceAction disables the button while the action runs; the refresh that follows sets
        // repair's Enabled and installAudio's Visible from the device status.
        repair.Click += async (_, _) => await RunDeviceAction(repair, actions.RepairCamera);
        installAudio.Click += async (_, _) => await RunDeviceAction(installAudio, actions.InstallAudio);

        var backgroundPage = Page("Background");
        // Without stored background settings, the panel starts from a new default record.
        background = new BackgroundSettingsPanel(current.Background ?? new(), palette, backgroundActions) { Dock = DockStyle.Top };
        SettingsLayout.Add(backgroundPage, background);
        SettingsLayout.Add(backgroundPage, SettingsLayout.Divider(palette), 20, 20);
        SettingsLayout.Add(backgroundPage, new DiagnosticsSettingsPanel(palette, backgroundActions.Diagnostics) { Dock = DockStyle.Top });

        message = SettingsLayout.Copy("", palette);
        message.Name = "SettingsMessage";
        message.ForeColor = palette.Error;
        message.AccessibleRole = AccessibleRole.Alert;
        // An empty maximum size puts no limit on the label, so it can widen with the footer's
        // first column.
        message.MaximumSize = Size.Empty;
        message.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        message.Visible = false;
        var saveButton = SettingsLayout.Button("Save", palette, true);
        saveButton.Name = "SaveSettings";
        saveButton.Click += (_, _) => Save();
        var cancel = SettingsLayout.Button("Cancel", palette);
        cancel.Name = "CancelSettings";
        cancel.DialogResult = DialogResult.Cancel;
        cancel.Margin = new Padding(12, 0, 8, 0);
        saveButton.Margin = Padding.Empty;
        // The first column takes all the remaining width for the message, and the two auto-sized
        // columns keep Cancel and Save on the right.
        var footer = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 3, RowCount = 1, Padding = new Padding(20, 12, 20, 16), BackColor = palette.Canvas };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(message, 0, 0);
        footer.Controls.Add(cancel, 1, 0);
        footer.Controls.Add(saveButton, 2, 0);
        // The fill control is added first: docking lays out the last added control first.
        Controls.Add(tabs);
        Controls.Add(footer);
        // Esc triggers this button, and its DialogResult closes the modal dialog as Cancel.
        CancelButton = cancel;
        // This works only because Page added the tabs in the same order as SettingsPage declares
        // its values.
        tabs.SelectedIndex = (int)page;
        // The camera is read first, and ApplyPalette then calls RefreshDeviceStatus, which fills
        // the device labels for the first time.
        RefreshCameraControls();
        ApplyPalette(palette);
    }

    /// <summary>Repaints the open dialog in another palette, as the appearance preview or the system asks.</summary>
    internal void ApplyPalette(DesktopPalette value)
    {
        // The old palette is passed along with the new one before the field is replaced.
        SettingsTheme.Apply(this, palette, value);
        palette = value;
        // The theme walk turns the audio status's Success colour into plain text; this restores it.
        RefreshDeviceStatus();
    }

    internal void RefreshBackground() => background.RefreshState();

    internal void RefreshBackgroundStatus() => background.RefreshStatus();

    internal void RefreshDeviceStatus()
    {
        // The owner may call this after the dialog has closed, when its labels are already
        // disposed.
        if (IsDisposed) return;
        var status = actions.ReadDevices();
        webcamStatus.Text = status.Camera;
        repair.Enabled = status.CanRepairCamera;
        audioStatus.Text = status.Audio;
        // The Success colour is reapplied on each refresh because the palette may have changed
        // since the last one.
        audioStatus.ForeColor = status.AudioReady ? palette.Success : palette.Secondary;
        installAudio.Visible = status.CanInstallAudio;
    }

    internal void RefreshCameraControls()
    {
        if (IsDisposed) return;
        // Assigning Checked and Value below raises the change handlers; this flag keeps them from
        // sending the values back to the camera.
        refreshing = true;
        try
        {
            var state = camera.ReadState();
            var zoomable = ZoomSlider.IsAvailable(state);
            // For example, a camera reporting MinZoom 1 and MaxZoom 8 produces the text "Zoom from
            // 1× to 8×."
            cameraState.Text = state is null ? camera.UnavailableReason()
                : zoomable ? $"Zoom from {state.MinZoom:0.##}× to {state.MaxZoom:0.##}×."
                : "This phone camera does not offer adjustable zoom.";
            autoFocus.Checked = state?.Focus != "locked";
            lockFocus.Checked = state?.Focus == "locked";
            // Enables Auto and Refocus only when focus is known to be supported, so a null state
            // turns both off.
            autoFocus.Enabled = refocus.Enabled = state?.FocusSupported == true;
            lockFocus.Enabled = state is { FocusSupported: true, FocusLockSupported: true };
            phoneZoom.Enabled = zoomable;
            if (zoomable)
            {
                // While a request is pending the slider keeps the requested zoom rather than
                // jumping back to the phone's previous one.
                var displayed = phoneZoomRequests.IsPending ? Math.Clamp(requestedZoom, state!.MinZoom, state.MaxZoom) : state!.Zoom;
                ZoomSlider.ConfigurePhone(phoneZoom, state, displayed);
                phoneZoomValue.Text = $"{displayed:0.##}×";
            }
            else phoneZoomValue.Text = state is null ? "—" : $"{state.Zoom:0.##}×";
            var crop = camera.ReadCropZoom();
            // A crop of 1.73 becomes 17, which is 1.7×, and a crop of 3.0 becomes 30, which is
            // clamped to 25; the label still shows the unclamped crop.
            cropZoom.Value = Math.Clamp((int)Math.Round(crop * 10), cropZoom.Minimum, cropZoom.Maximum);
            cropZoomValue.Text = $"{crop:0.0}×";
            // A missing CanAdjustCrop gives null, and null != false is true, so the slider stays
            // enabled.
            cropZoom.Enabled = camera.CanAdjustCrop?.Invoke() != false;
            // The mode choice is shown only when the camera actions can both read and set the
            // mode.
            zoomModes.Visible = camera.ReadZoomMode is not null && camera.SetZoomMode is not null;
            // Without a reader, Crop is assumed, which matches the initial checked button.
            var mode = camera.ReadZoomMode?.Invoke() ?? ZoomMode.Crop;
            cropMode.Checked = mode == ZoomMode.Crop;
            phoneMode.Checked = mode == ZoomMode.Phone;
            // As in the main window, phone zoom stays selectable while nothing is known about the camera.
            phoneMode.Enabled = state is null || zoomable;
        }
        finally { refreshing = false; }
    }

    private void Save()
    {
        // The Draft is built at the moment of the click, so it picks up every control's latest
        // value.
        var problem = save(Draft);
        message.Text = problem ?? "";
        message.Visible = problem is not null;
        // A modal dialog closes on its DialogResult; a problem keeps it open to be fixed.
        if (problem is null) DialogResult = DialogResult.OK;
        else SettingsLayout.Announce(message);
    }

    /// <summary>
    /// As an async void method it must catch everything itself; a later failure replaces the text
    /// of the earlier one.
    /// </summary>
    private async void Run(Func<Task> change)
    {
        cameraProblem.Visible = false;
        try { await change(); }
        catch (Exception failure)
        {
            // The dialog may close while the change is awaited, and its labels must not be touched
            // once it is disposed.
            if (IsDisposed || Disposing) return;
            cameraProblem.Text = failure.Message;
            cameraProblem.Visible = true;
            SettingsLayout.Announce(cameraProblem);
        }
    }

    /// <summary>
    /// Shows "Working…" in the secondary colour, then either the string the action returns or the
    /// failure's message in the error colour.
    /// </summary>
    private async Task RunDeviceAction(Button button, Func<Task<string>> action)
    {
        button.Enabled = false;
        deviceMessage.ForeColor = palette.Secondary;
        deviceMessage.Text = "Working…";
        try { deviceMessage.Text = await action(); }
        catch (Exception failure)
        {
            deviceMessage.ForeColor = palette.Error;
            deviceMessage.Text = failure.Message;
        }
        // Runs after both success and failure, so the device status and the button states reflect
        // whatever the action changed.
        RefreshDeviceStatus();
    }

    /// <summary>
    /// Wraps a layout grid in a scrolling tab and appends that tab, so the order of calls sets the
    /// tab indexes that SettingsPage relies on.
    /// </summary>
    private TableLayoutPanel Page(string title)
    {
        var grid = SettingsLayout.Grid();
        var page = new TabPage(title) { AutoScroll = true, Padding = new Padding(24, 20, 24, 20), BackColor = palette.Surface };
        page.Controls.Add(grid);
        tabs.TabPages.Add(page);
        return grid;
    }

    private static FlowLayoutPanel Row() => new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Margin = Padding.Empty };

    /// <summary>
    /// The value label fills its cell and is right-aligned in the fixed column that Slider gives
    /// it.
    /// </summary>
    private Label Value() => new() { AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = palette.Text };

    private static TableLayoutPanel Slider(TrackBar slider, Label value)
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A fixed width of 64 keeps the slider from shifting as its value text changes length, for
        // example from "5%" to "100%".
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 64));
        slider.Dock = DockStyle.Fill;
        row.Controls.Add(slider, 0, 0);
        row.Controls.Add(value, 1, 0);
        return row;
    }

    protected override void Dispose(bool disposing)
    {
        // The zoom requests own a timer outside the control tree.
        if (disposing) phoneZoomRequests.Dispose();
        base.Dispose(disposing);
    }
}
