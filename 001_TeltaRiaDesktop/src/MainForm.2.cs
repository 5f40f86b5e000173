using System.Runtime.InteropServices;
using TeltaRia.Camera;

namespace TeltaRia.Desktop;

internal sealed partial class MainForm : Form
{
    private void InitializeBackgroundUI()
    {
        _ = BackgroundAssets;
        BackgroundStatusChanged += _ =>
            SafeUi(() =>
            {
                (activeSettingsDialog as SettingsDialog)?.RefreshBackgroundStatus();
                UpdateBackgroundTray();
            });
    }

    private BackgroundSettingsActions BackgroundActions() =>
        new(
            () => CurrentBackgroundSettings,
            () => BackgroundStatus.Message,
            () => BackgroundChangesPending,
            SaveBackgroundPreferences,
            (path, token) => BackgroundAssets.ImportAsync(
                path,
                token,
                CurrentBackgroundSettings.AssetId is { } asset ? [asset] : []),
            BackgroundAssets.LoadThumbnail,
            RetryBackground,
            () => BackgroundStatus.State == BackgroundState.Failed &&
                  !BackgroundChangesPending &&
                  (CurrentBackgroundSettings.Processing != BackgroundProcessing.Phone ||
                   PhoneBackgroundUnavailableReason is null),
            () => PhoneBackgroundUnavailableReason,
            DebugCaptureActions());

    internal string? SaveBackgroundPreferences(BackgroundSettings selection)
    {
        // Normalizing before validating means the saved value is exactly the value that was
        // checked.
        selection = selection.Normalize();
        string? validation = selection.Validate(requirePhoneSupport: true);
        if (validation is not null)
        {
            return validation;
        }

        // Phone processing is refused only when turning the background on, so it can always be
        // switched off.
        if (selection is { Enabled: true, Processing: BackgroundProcessing.Phone } &&
            PhoneBackgroundUnavailableReason is { } phoneUnavailable)
        {
            return phoneUnavailable;
        }

        try
        {
            if (enablePlatformIntegration || settingsFilePath is not null)
            {
                (AppSettings.Load(settingsFilePath) with { Background = selection })
                    .Save(settingsFilePath);
            }
        }
        catch (Exception exception)
        {
            return $"Could not save the background setting: {exception.Message}";
        }

        // Applied only after the save succeeds. On failure the running state is unchanged and the
        // message is returned. null means success.
        ApplyBackgroundSettings(selection);
        (activeSettingsDialog as SettingsDialog)?.RefreshBackground();
        UpdateBackgroundTray();
        return null;
    }

    private void ConfigureBackgroundTray(ContextMenuStrip menu)
    {
        trayBackgroundItem.Click += (_, _) =>
        {
            BackgroundSettings selection = CurrentBackgroundSettings;
            // With no asset chosen yet, the settings page opens instead of toggling.
            if (selection.AssetId is null)
            {
                RestoreFromTray();
                ShowSettings(SettingsPage.Background);
                return;
            }

            // Toggling goes through the same validation and save as the settings dialog.
            string? message = SaveBackgroundPreferences(selection with { Enabled = !selection.Enabled });
            if (message is not null)
            {
                SetStatus(message, isError: true);
            }
        };
        menu.Items.Add(trayBackgroundItem);
    }

    private void UpdateBackgroundTray()
    {
        trayBackgroundItem.Checked = CurrentBackgroundSettings.Enabled;
        // Turning an enabled background off is always allowed. Turning it on is blocked only when
        // phone processing is selected and unavailable.
        trayBackgroundItem.Enabled = !exitRequested &&
            (CurrentBackgroundSettings.Enabled ||
             CurrentBackgroundSettings.Processing != BackgroundProcessing.Phone ||
             PhoneBackgroundUnavailableReason is null);
        trayBackgroundItem.Text = BackgroundChangesPending
            ? "Virtual background · applies on resume"
            : "Virtual background";
    }

    internal CameraFormatMode SelectedCameraFormat => cameraFormatMode;
    internal bool? OfferedCompatibilityFormats => offeredCompatibility;

    private void StartCameraFormat(Func<IReadOnlyCollection<string>>? runningProcessNames)
    {
        if (cameraFormatFilePath is null)
        {
            return;
        }

        // Monitor events may be raised off the UI thread, so the UI context is captured here and
        // every apply is posted to it.
        SynchronizationContext ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        compatibilityMonitor = new(runningProcessNames: runningProcessNames);
        compatibilityMonitor.Changed += _ => ui.Post(_ => ApplyCameraFormat(), null);
        compatibilityMonitor.Polled += () =>
        {
            // Each poll retries a camera-format write that previously failed.
            if (cameraFormatWriteFailed)
            {
                ui.Post(_ => ApplyCameraFormat(), null);
            }
        };
        UpdateCameraFormatMonitor();
        ApplyCameraFormat();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyCameraFormat();
        // Hotkey messages arrive through WndProc, so registration waits for a handle.
        InitializeFreezeHotkey();
    }

    private void UpdateCameraFormatMonitor()
    {
        if (compatibilityMonitor is null)
        {
            return;
        }

        // Process detection runs only in Auto. Fixed modes need no monitoring.
        if (cameraFormatMode == CameraFormatMode.Auto)
        {
            compatibilityMonitor.Start();
        }
        else
        {
            compatibilityMonitor.Stop();
        }
    }

    internal void SelectCameraFormat(CameraFormatMode mode)
    {
        // Undefined values and reselecting the current mode are ignored.
        if (!Enum.IsDefined(mode) || mode == cameraFormatMode)
        {
            return;
        }

        cameraFormatMode = mode;
        UpdateCameraFormatMonitor();
        // Applied before saving, so a save failure still leaves the new format in effect.
        ApplyCameraFormat();
        try
        {
            ReadSettingsForSave().Save(settingsFilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            SetStatus("Camera format changed, but the preference could not be saved.", isError: true);
            return;
        }

        SetStatus(
            $"Camera format: {CameraFormatModes.Label(mode)}. Apps use it the next time they turn on the camera.",
            isError: false);
    }

    private string CameraFormatState()
    {
        if (cameraFormatFilePath is null)
        {
            return "Windows camera not available";
        }

        if (offeredCompatibility is not { } offered)
        {
            return "The camera format could not be saved";
        }

        string? detected = compatibilityMonitor?.Detected;
        return offered
            ? cameraFormatMode == CameraFormatMode.Auto && detected is not null
                ? $"Offering Compatibility: {detected} is running"
                : "Offering Compatibility formats"
            : "Offering Standard formats";
    }

    private async Task CheckCameraSetupAsync(bool automatic = false, bool startInTray = false)
    {
        if (cameraSetupBusy || exitRequested || !enablePlatformIntegration)
        {
            return;
        }

        // Prevents overlapping setup runs. It is reset in finally on every path, including early
        // returns.
        cameraSetupBusy = true;
        try
        {
            bool needsInstall = await Task.Run(VirtualCameraInstaller.NeedsInstallation);
            VirtualCameraRegistrationResult result = needsInstall
                ? new(Success: false,
                      Error: "Install the matching camera component to use TeltaRia in meeting apps.",
                      RestartRequired: false,
                      Cancelled: false)
                : await VirtualCameraRegistrationProcess.TryRegisterAsync();
            // The form may have closed during the await. The same check follows every await below.
            if (IsDisposed || exitRequested)
            {
                return;
            }

            ApplyCameraSetupResult(result);
            // The dialog appears only when setup is supported, not when starting in the tray, and
            // when an install is needed or the user asked. A routine automatic check that needs no
            // install stays silent.
            if (VirtualCameraRegistration.IsSupported && (needsInstall || !automatic) && !startInTray)
            {
                if (!automatic)
                {
                    RestoreFromTray();
                }

                TaskDialogCommandLinkButton setup = new("Set up virtual webcam",
                    "Update the camera, refresh Windows camera services if needed, and remove unused versions.")
                {
                    ShowShieldIcon = true
                };
                TaskDialogCommandLinkButton later = new("Later", "Continue with the phone preview.");
                TaskDialogPage page = new()
                {
                    Caption = "TeltaRia camera setup",
                    Heading = "Use TeltaRia in your meeting apps",
                    Text = "Setup needs Windows administrator approval. Close apps using a camera before continuing: refreshing the Windows camera service briefly interrupts all cameras. Setup removes unused TeltaRia camera versions and tells you if Windows needs a restart. Choose Later to keep using the phone preview.",
                    AllowCancel = true,
                    Buttons = { setup, later },
                    DefaultButton = later
                };
                if (TaskDialog.ShowDialog(activeSettingsDialog ?? this, page) != setup)
                {
                    return;
                }

                deviceLabel.Text = "Installing camera…";
                // null shows a neutral state while the install runs.
                cameraSetupSucceeded = null;
                RefreshFeedbackColors();
                VirtualCameraRegistrationResult installResult = await VirtualCameraRegistrationProcess.TryInstallAsync();
                if (IsDisposed || exitRequested)
                {
                    return;
                }

                result = installResult;
                ApplyCameraSetupResult(result);
                SetStatus(result.Success
                    ? "Camera ready. Choose TeltaRia in your meeting app."
                    : result.Error ?? "Windows could not set up the camera.",
                    isError: !result.Success && !result.Cancelled && !result.RestartRequired);
                return;
            }

            if (!automatic)
            {
                SetStatus(result.Success
                    ? "Camera ready. Choose TeltaRia in your meeting app."
                    : result.Error ?? "Windows could not set up the camera.",
                    isError: !result.Success);
            }
        }
        catch (Exception exception)
        {
            if (!IsDisposed && !exitRequested)
            {
                ApplyCameraSetupResult(new(Success: false, Error: exception.Message,
                    RestartRequired: false, Cancelled: false));
                SetStatus($"Camera setup could not finish: {exception.Message}", isError: true);
            }
        }
        finally
        {
            cameraSetupBusy = false;
            (activeSettingsDialog as SettingsDialog)?.RefreshDeviceStatus();
        }
    }

    private void ApplyCameraSetupResult(VirtualCameraRegistrationResult result)
    {
        deviceLabel.Text = result.RestartRequired
            ? "Restart Windows to finish setup"
            : result.Success
                ? "Available in camera apps"
                : VirtualCameraRegistration.IsSupported
                    ? "Setup required"
                    : "Preview only on Windows 10";
        // A restart-required result is neither success nor failure.
        cameraSetupSucceeded = result.RestartRequired ? null : result.Success;
        RefreshFeedbackColors();
        deviceToolTip.SetToolTip(deviceLabel, result.Success ? string.Empty : result.Error);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            const int WsCaption = 0x00C00000;
            const int WsSysMenu = 0x00080000;
            const int WsThickFrame = 0x00040000;
            const int WsMinimizeBox = 0x00020000;
            const int WsMaximizeBox = 0x00010000;
            CreateParams createParams = base.CreateParams;
            // The caption bit is removed so Windows draws no title bar. The system menu, thick
            // frame and minimize/maximize bits stay, so resizing, minimize/maximize commands and
            // the system menu still work.
            createParams.Style = (createParams.Style & ~WsCaption) |
                WsSysMenu | WsThickFrame | WsMinimizeBox | WsMaximizeBox;
            return createParams;
        }
    }

    /// <summary>
    /// The client area fills the whole window, so window size and client size are the same.
    /// </summary>
    protected override Size SizeFromClientSize(Size clientSize) => clientSize;

    protected override void SetClientSizeCore(int width, int height)
    {
        base.SetClientSizeCore(width, height);
        // Reasserts that equality after the base call while Normal. Maximized and minimized sizes
        // belong to Windows.
        if (IsHandleCreated && WindowState == FormWindowState.Normal && Size != new Size(width, height))
        {
            Size = new Size(width, height);
        }
    }

    private void InitializeWindowChrome()
    {
        Activated += (_, _) => windowTitleBar?.SetActive(true);
        Deactivate += (_, _) => windowTitleBar?.SetActive(false);
        SizeChanged += (_, _) => windowTitleBar?.Invalidate();
        // DWM attributes are tied to the handle, so they are applied again whenever a handle is
        // created and when the DPI changes.
        HandleCreated += (_, _) => ApplyWindowFrame();
        DpiChanged += (_, _) => ApplyWindowFrame();
        if (IsHandleCreated)
        {
            ApplyWindowFrame();
        }
    }

    private void ApplyWindowFrame()
    {
        const int DwmwaWindowCornerPreference = 33;
        const int DwmwaBorderColor = 34;
        const uint SwpNoSize = 0x0001;
        const uint SwpNoMove = 0x0002;
        const uint SwpNoZOrder = 0x0004;
        const uint SwpNoActivate = 0x0010;
        const uint SwpFrameChanged = 0x0020;
        // A one-pixel extension keeps DWM drawing the window shadow even though there is no
        // visible frame.
        WindowChrome.Margins margins = new() { Left = 1, Right = 1, Top = 1, Bottom = 1 };
        WindowChrome.DwmExtendFrameIntoClientArea(Handle, ref margins);
        int roundCorners = 2;
        WindowChrome.DwmSetWindowAttribute(Handle, DwmwaWindowCornerPreference, ref roundCorners, 4);
        int noBorderColor = -2;
        WindowChrome.DwmSetWindowAttribute(Handle, DwmwaBorderColor, ref noBorderColor, 4);
        // FrameChanged makes Windows send WM_NCCALCSIZE again, so the style and non-client
        // handling take effect without moving, resizing or activating.
        WindowChrome.SetWindowPos(Handle, 0, 0, 0, 0, 0,
            SwpNoSize | SwpNoMove | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
    }

    internal int HitTestWindowChrome(Point point) => WindowChrome.HitTest(
        point,
        ClientSize,
        DeviceDpi,
        windowTitleBar?.Height ?? (int)(44f * DeviceDpi / 96f),
        WindowState == FormWindowState.Maximized);

    private void PerformCaptionAction(int hit)
    {
        int selectedCommand = hit switch
        {
            WindowChrome.HtClose => WindowChrome.ScClose,
            WindowChrome.HtMaxButton => WindowState == FormWindowState.Maximized
                ? WindowChrome.ScRestore
                : WindowChrome.ScMaximize,
            WindowChrome.HtMinButton => WindowChrome.ScMinimize,
            _ => 0
        };
        if (selectedCommand != 0)
        {
            // Going through WM_SYSCOMMAND lets Windows run its own minimize, maximize and close
            // handling. 0 means the hit was not a button.
            WindowChrome.SendMessage(Handle, WindowChrome.WmSysCommand, selectedCommand, 0);
        }
    }

    private void ShowWindowMenu(Point screenPoint)
    {
        const uint TpmRightButton = 0x0002;
        const uint TpmReturnCmd = 0x0100;
        IntPtr menu = WindowChrome.GetSystemMenu(Handle, false);
        if (menu == IntPtr.Zero)
        {
            return;
        }

        bool maximized = WindowState == FormWindowState.Maximized;
        // 0 enables and 1 greys an item. Restore is available only when maximized; Maximize, Move
        // and Size only when not.
        WindowChrome.EnableMenuItem(menu, WindowChrome.ScRestore, (uint)(maximized ? 0 : 1));
        WindowChrome.EnableMenuItem(menu, WindowChrome.ScMaximize, (uint)(maximized ? 1 : 0));
        WindowChrome.EnableMenuItem(menu, WindowChrome.ScMove, (uint)(maximized ? 1 : 0));
        WindowChrome.EnableMenuItem(menu, WindowChrome.ScSize, (uint)(maximized ? 1 : 0));
        // With ReturnCmd the chosen command comes back instead of being posted, so it is forwarded
        // as WM_SYSCOMMAND. 0 means the menu was dismissed.
        int selected = WindowChrome.TrackPopupMenuEx(
            menu, TpmRightButton | TpmReturnCmd,
            screenPoint.X, screenPoint.Y, Handle, 0);
        if (selected != 0)
        {
            WindowChrome.SendMessage(Handle, WindowChrome.WmSysCommand, selected, 0);
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData is (Keys.Alt | Keys.Enter) or (Keys.Alt | Keys.E) or (Keys.Alt | Keys.Q))
        {
            bool keyDownMessage = msg.Msg is 0x0100 or 0x0104;
            // Bit 30 of a key-down LParam marks auto-repeat. Holding Alt+E must not keep flipping
            // lenses.
            if (keyDownMessage && (msg.LParam & 0x40000000L) != 0)
            {
                return true;
            }

            if (keyData == (Keys.Alt | Keys.Q))
            {
                // Quit is honored even while exiting or disconnecting.
                _ = QuitAsync();
            }
            else if (!exitRequested && !disconnecting)
            {
                // A lens switch is allowed only when idle or fully connected, not mid-connection.
                if (keyData == (Keys.Alt | Keys.E) &&
                    (client is null || isConnected))
                {
                    SelectCamera(CurrentSettings.Camera == CameraLens.Back ? CameraLens.Front : CameraLens.Back);
                }
                else if (keyData == (Keys.Alt | Keys.Enter))
                {
                    connectButton.PerformClick();
                }
            }

            // All three combinations are always consumed, even when ignored, so they never reach
            // default Alt/menu processing.
            return true;
        }

        if (keyData == (Keys.Alt | Keys.Space))
        {
            ShowWindowMenu(PointToScreen(new Point(8, windowTitleBar?.Height ?? 44)));
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void WndProc(ref Message message)
    {
        // Freeze hotkey messages are handled before anything else and never reach the base
        // procedure.
        if (message is { Msg: WindowChrome.WmHotKey } &&
            freezeHotkey is not null &&
            freezeHotkey.IsMessage(message.WParam))
        {
            ToggleFreeze();
            return;
        }

        switch (message.Msg)
        {
            case 0x001A: // WM_SETTINGCHANGE
            case 0x031A: // WM_THEMECHANGED
                base.WndProc(ref message);
                if (IsHandleCreated && !IsDisposed)
                {
                    // Deferred so the refresh runs after the message has been fully processed.
                    BeginInvoke(new Action(RefreshSystemAppearance));
                }
                return;
            // Default frame painting is skipped except while minimized, where the default path
            // still runs.
            case 0x0085 when !WindowChrome.IsIconic(Handle): // WM_NCPAINT
                message.Result = 0;
                return;
            case 0x0086 when !WindowChrome.IsIconic(Handle): // WM_NCACTIVATE
                // With LParam -1 the default handler does not repaint the non-client area on
                // activation, so no standard frame flashes over the custom title bar.
                message.LParam = -1;
                base.WndProc(ref message);
                return;
            case 0x0047: // WM_WINDOWPOSCHANGING
            {
                // Only the first position change after the window leaves the maximized state
                // captures the rectangle Windows reports. If WinForms then moves the Normal form
                // elsewhere, the bounds are put back. A minimize keeps the maximized flag, so
                // returning from minimized is not treated as leaving maximized.
                bool wasMaximized = WindowChrome.IsZoomed(Handle);
                bool iconic = WindowChrome.IsIconic(Handle);
                Rectangle? priorNormalBounds = nativeWindowWasMaximized &&
                    !wasMaximized &&
                    !iconic &&
                    WindowChrome.GetWindowRect(Handle, out WindowChrome.Rect priorBounds)
                    ? Rectangle.FromLTRB(priorBounds.Left, priorBounds.Top, priorBounds.Right, priorBounds.Bottom)
                    : null;
                nativeWindowWasMaximized = wasMaximized ||
                    (iconic && nativeWindowWasMaximized);
                base.WndProc(ref message);
                if (priorNormalBounds is { } normalBounds && WindowState == FormWindowState.Normal &&
                    Bounds != normalBounds)
                {
                    Bounds = normalBounds;
                }

                return;
            }
            // Returning 0 with no change makes the client area cover the whole window, which
            // removes the standard frame. A maximized window extends past the monitor by its frame
            // thickness, so the proposed rectangle, the first one LParam points to, is replaced
            // with the monitor's work area. This keeps content on screen and off the taskbar.
            case 0x0083 when message.LParam != 0: // WM_NCCALCSIZE
                if (WindowChrome.IsZoomed(Handle))
                {
                    WindowChrome.MonitorInfo monitorInfo = new()
                    {
                        Size = Marshal.SizeOf<WindowChrome.MonitorInfo>()
                    };
                    if (WindowChrome.GetMonitorInfo(
                        WindowChrome.MonitorFromWindow(Handle, WindowChrome.MonitorDefaultToNearest),
                        ref monitorInfo))
                    {
                        Marshal.StructureToPtr(monitorInfo.WorkArea, message.LParam, false);
                    }
                }
                message.Result = 0;
                return;
            case 0x0084: // WM_NCHITTEST
                message.Result = HitTestWindowChrome(
                    PointToClient(WindowChrome.ScreenPoint(message.LParam)));
                return;
            case 0x00A0: // WM_NCMOUSEMOVE
            {
                windowTitleBar?.SetHover((int)message.WParam);
                WindowChrome.TrackMouse tracking = new()
                {
                    Size = Marshal.SizeOf<WindowChrome.TrackMouse>(),
                    Flags = WindowChrome.TmeLeave | WindowChrome.TmeNonclient,
                    Window = Handle
                };
                // Non-client leave tracking ends once WM_NCMOUSELEAVE is delivered, so it is
                // re-armed on every move to keep hover state from sticking.
                WindowChrome.TrackMouseEvent(ref tracking);
                break;
            }
            case 0x02A2: // WM_NCMOUSELEAVE
            {
                windowTitleBar?.SetHover(0);
                WindowChrome.DwmDefWindowProc(Handle, (uint)message.Msg, message.WParam, message.LParam,
                    out nint dwmResult);
                break;
            }
            case 0x00A1: // WM_NCLBUTTONDOWN
            {
                // A press on a caption button is captured and swallowed so the default
                // caption-button tracking never runs. The action fires only on release, in
                // WM_LBUTTONUP.
                int hit = (int)message.WParam;
                if (WindowChrome.IsButton(hit))
                {
                    pressedCaptionButton = hit;
                    Capture = true;
                    windowTitleBar?.SetPressed(hit);
                    message.Result = 0;
                    return;
                }
                if (hit == WindowChrome.HtSysMenu)
                {
                    ShowWindowMenu(PointToScreen(new Point(12, windowTitleBar?.Height ?? 44)));
                    message.Result = 0;
                    return;
                }
                break;
            }
            case 0x0200 when pressedCaptionButton != 0: // WM_MOUSEMOVE
                windowTitleBar?.SetHover(HitTestWindowChrome(WindowChrome.ScreenPoint(message.LParam)));
                break;
            case 0x0202 when pressedCaptionButton != 0: // WM_LBUTTONUP
            {
                int pressed = pressedCaptionButton;
                pressedCaptionButton = 0;
                Capture = false;
                windowTitleBar?.SetPressed(0);
                int released = HitTestWindowChrome(WindowChrome.ScreenPoint(message.LParam));
                windowTitleBar?.SetHover(released);
                // Releasing outside the pressed button cancels it, matching the usual
                // caption-button behavior.
                if (released == pressed)
                {
                    PerformCaptionAction(pressed);
                }

                message.Result = 0;
                return;
            }
            case 0x0215: // WM_CAPTURECHANGED
                // Losing capture clears the press, so a later button-up cannot trigger an action.
                pressedCaptionButton = 0;
                windowTitleBar?.SetPressed(0);
                break;
            case 0x00A5: // WM_NCRBUTTONUP
                if ((int)message.WParam is WindowChrome.HtCaption or WindowChrome.HtSysMenu)
                {
                    ShowWindowMenu(WindowChrome.ScreenPoint(message.LParam));
                    message.Result = 0;
                    return;
                }
                break;
            case 0x00A3 when (int)message.WParam == WindowChrome.HtSysMenu: // WM_NCLBUTTONDBLCLK
                // Double-clicking the system-menu area closes the window, as with a standard
                // window icon.
                PerformCaptionAction(WindowChrome.HtClose);
                message.Result = 0;
                return;
        }

        base.WndProc(ref message);
    }

    public MainForm()
        : this(AppSettings.Load(), true)
    {
    }

    private void ConfigureTray()
    {
        ContextMenuStrip? menu = new();
        menu.Items.Add("Open TeltaRia", null, (_, _) => RestoreFromTray());
        trayConnectItem.Click += async (_, _) =>
        {
            if (client is null)
            {
                await ToggleConnectionAsync();
            }
        };
        trayDisconnectItem.Click += async (_, _) =>
        {
            // Recovery is cancelled first so an automatic reconnect does not undo the disconnect.
            CancelRecovery();
            await DisconnectAsync(remember: false);
        };
        trayFreezeItem.Click += (_, _) => ToggleFreeze();
        trayBackCameraItem.Click += (_, _) => SelectCamera(CameraLens.Back);
        trayFrontCameraItem.Click += (_, _) => SelectCamera(CameraLens.Front);
        ToolStripMenuItem trayCameraMenu = new("Camera");
        trayCameraMenu.DropDownItems.Add(trayBackCameraItem);
        trayCameraMenu.DropDownItems.Add(trayFrontCameraItem);
        menu.Items.Add(trayConnectItem);
        menu.Items.Add(trayDisconnectItem);
        menu.Items.Add(trayFreezeItem);
        menu.Items.Add(trayCameraMenu);
        ConfigureBackgroundTray(menu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Settings…", null, (_, _) =>
        {
            RestoreFromTray();
            ShowSettings(SettingsPage.General);
        });
        menu.Items.Add("Feedback or report an issue…", null, (_, _) =>
        {
            RestoreFromTray();
            SendFeedback();
        });
        menu.Items.Add(new ToolStripSeparator());
        ToolStripMenuItem exitItem = new("Exit", null, async (_, _) => await QuitAsync())
        {
            ShortcutKeyDisplayString = "Alt+Q"
        };
        menu.Items.Add(exitItem);
        trayConnectItem.ShortcutKeyDisplayString = "Alt+Enter";
        // Both items show Alt+Enter because that key toggles the connection either way.
        trayDisconnectItem.ShortcutKeyDisplayString = "Alt+Enter";
        trayIcon.Text = "TeltaRia";
        trayIcon.Icon = TeltaRiaIcon;
        trayIcon.ContextMenuStrip = menu;
        ThemeMenu(menu);
        trayIcon.DoubleClick += (_, _) => RestoreFromTray();
        trayIcon.Visible = enablePlatformIntegration;
    }

    private void LoadSettings(AppSettings settings)
    {
        captureApplyRequested = false;
        LoadDevices(settings);
        // Suppresses CaptureSelectionChanged while the inputs are filled programmatically.
        updatingCaptureMode = true;
        addressInput.Text = settings.Address;
        // An out-of-range port is clamped, for example 0 becomes 1 and 70000 becomes 65535.
        portInput.Text = Math.Clamp(settings.Port, 1, 65535).ToString();
        codeInput.Text = settings.PairingCode;
        zoomMode = Enum.IsDefined(settings.ZoomMode) ? settings.ZoomMode : default;
        UpdateZoomLabel();
        int resolutionIndex = Array.IndexOf(Enum.GetValues<StreamResolution>(), settings.Resolution);
        // A stored value that is not a defined option falls back to the second entry, or to the
        // first for the lens.
        resolutionInput.SelectedIndex = resolutionIndex >= 0 ? resolutionIndex : 1;
        int frameRateIndex = Array.IndexOf(Enum.GetValues<StreamFrameRate>(), settings.FrameRate);
        frameRateInput.SelectedIndex = frameRateIndex >= 0 ? frameRateIndex : 1;
        int cameraIndex = Array.IndexOf(Enum.GetValues<CameraLens>(), settings.Camera);
        cameraInput.SelectedIndex = cameraIndex >= 0 ? cameraIndex : 0;
        startWithWindows = settings.StartWithWindows;
        if (enablePlatformIntegration)
        {
            try
            {
                StartupRegistration.SetEnabled(settings.StartWithWindows);
            }
            catch (Exception exception)
            {
                // A startup registration failure is reported, and loading continues.
                SetStatus($"Windows startup could not be configured: {exception.Message}", isError: true);
            }
        }

        updatingCaptureMode = false;
        UpdateCaptureMode();
    }

    internal CaptureMode? SelectedCaptureMode => CaptureModes.Match(SelectedResolution, SelectedFrameRate);

    internal void SelectCaptureMode(CaptureMode mode)
    {
        if (!CanEditCaptureSettings)
        {
            return;
        }

        AppSettings settings = CaptureModes.Apply(mode, ReadSettings());
        updatingCaptureMode = true;
        resolutionInput.SelectedIndex = Array.IndexOf(Enum.GetValues<StreamResolution>(), CaptureModes.Resolution(mode));
        frameRateInput.SelectedIndex = Array.IndexOf(Enum.GetValues<StreamFrameRate>(), CaptureModes.FrameRate(mode));
        updatingCaptureMode = false;
        // A capture mode can carry its own background quality, which is applied and saved
        // separately.
        if (settings.Background is { } background && background != CurrentBackgroundSettings)
        {
            ApplyBackgroundSettings(background);
            try
            {
                if (enablePlatformIntegration || settingsFilePath is not null)
                {
                    (AppSettings.Load(settingsFilePath) with
                    {
                        Background = CurrentBackgroundSettings
                    }).Save(settingsFilePath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                SetStatus("Background quality changed, but its preference could not be saved.", isError: true);
            }

            (activeSettingsDialog as SettingsDialog)?.RefreshBackground();
        }

        // Called after the guard is cleared so the change is processed once.
        CaptureSelectionChanged();
    }

    private void CaptureSelectionChanged()
    {
        if (updatingCaptureMode)
        {
            return;
        }
        // An apply is requested only when a client exists or an apply is already running.
        captureApplyRequested = client is not null || applyingCaptureSettings;
        UpdateCaptureMode();
    }
}
