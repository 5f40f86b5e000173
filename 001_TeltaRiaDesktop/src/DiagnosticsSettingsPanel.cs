/*
 * Builds a settings panel with start, stop and open-folder buttons and a status line for the timed
 * processing debug capture. Button clicks call the optional actions and then RefreshState, which
 * reads the capture state, enables the buttons, writes the status text and announces phase
 * changes. A one-second timer keeps the countdown current, but only when actions were given. With
 * none, every button stays disabled and the status reports that diagnostics are unavailable.
 */
namespace TeltaRia.Desktop;

// Starts and explains the bounded user-initiated processing log.
internal sealed class DiagnosticsSettingsPanel : TableLayoutPanel, ISettingsThemeControl
{
    private readonly Button start; private readonly Button stop; private readonly Button open;
    private readonly Label status; private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 1000 };
    private DesktopPalette palette; private readonly ProcessingDebugActions? actions;
    /// <summary>
    /// Last running/finishing/failed/saved combination that was announced. It starts as null so the
    /// first refresh always announces, and later refreshes announce only when the phase changes,
    /// not on each countdown tick.
    /// </summary>
    private (bool Running, bool Finishing, bool Failed, bool HasCapture)? announcedState;

    internal DiagnosticsSettingsPanel(DesktopPalette palette, ProcessingDebugActions? actions)
    {
        this.palette = palette;
        this.actions = actions;
        Name = nameof(DiagnosticsSettingsPanel);
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; TabStop = false;
        ColumnCount = 1; RowCount = 0; Margin = Padding.Empty;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        SettingsLayout.Add(this, SettingsLayout.Heading("Processing diagnostics", palette), 0, 0);
        SettingsLayout.Add(this, SettingsLayout.Copy("Record two minutes of processing statistics while you reproduce a problem. The log stays on this computer. It contains no images, video, audio, addresses or pairing codes.", palette), 8, 0);
        start = SettingsLayout.Button("Start 2-minute debug capture", palette, false);
        stop = SettingsLayout.Button("Stop", palette, false);
        open = SettingsLayout.Button("Open log folder", palette, false);
        foreach (Button control in new[] { start, stop, open })
        {
            control.Name = control switch
            {
                _ when control == start => "StartProcessingDebugCapture",
                _ when control == stop => "StopProcessingDebugCapture",
                _ => "OpenProcessingDebugFolder"
            };
            if (control == stop)
            {
                control.AccessibleName = "Stop processing debug capture";
            }
            control.MinimumSize = new Size(control.MinimumSize.Width, 44);
            SettingsLayout.Add(this, control, control == start ? 16 : 8, 0);
        }
        status = SettingsLayout.Copy("", palette);
        status.Name = "ProcessingDebugStatus";
        status.AccessibleRole = AccessibleRole.StatusBar;
        SettingsLayout.Add(this, status, 12, 0);
        start.Click += (_, _) => { actions?.Start(); RefreshState(); };
        stop.Click += (_, _) => { actions?.Stop(); RefreshState(); };
        open.Click += (_, _) => actions?.OpenFolder();
        refreshTimer.Tick += (_, _) => RefreshState();
        // Without actions Read can never return a state, so polling would add nothing and the
        // panel stays in its unavailable state.
        if (actions is not null)
        {
            refreshTimer.Start();
        }
        RefreshState();
        ApplyPalette(palette);
    }

    internal void RefreshState()
    {
        // Timer ticks, handle creation and palette changes can all reach here, and a disposed
        // panel must not touch its child controls.
        if (IsDisposed)
        {
            return;
        }
        var state = actions?.Read();
        // Start needs a capture source and no capture in progress or still finishing, so a second
        // capture cannot begin while one is being written.
        start.Enabled = state is not null && !state.Running && !state.Finishing;
        stop.Enabled = state?.Running == true;
        open.Enabled = state?.CanOpenFolder == true;
        status.ForeColor = state?.Failed == true ? palette.Error : palette.Secondary;
        // Branch order sets priority, with running winning over finishing, failed and saved. For
        // 95 remaining seconds the countdown reads 1:35, and for 5 it reads 0:05.
        status.Text = state is null
            ? "Processing diagnostics are unavailable in this session."
            : state.Running
                ? $"Recording · {state.RemainingSeconds / 60}:{state.RemainingSeconds % 60:00} remaining. Reproduce the problem now."
                : state.Finishing
                    ? "Finishing the processing log…"
                    : state.Failed
                        ? "Could not save the log. Check free space and folder permissions."
                        : state.HasCapture
                            ? "Processing log saved. Open the log folder to review it."
                            : "Ready to record. The capture stops automatically after two minutes.";
        var phase = (state?.Running == true, state?.Finishing == true, state?.Failed == true, state?.HasCapture == true);
        if (announcedState != phase) { announcedState = phase; SettingsLayout.Announce(status); }
    }

    public void ApplyPalette(DesktopPalette value)
    {
        palette = value;
        BackColor = value.Surface;
        ForeColor = value.Text;
        // Re-run so the status colour, which RefreshState chooses from the palette, follows the
        // new theme.
        RefreshState();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        RefreshState();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the timer stops further ticks from calling RefreshState.
            refreshTimer.Dispose();
        }
        base.Dispose(disposing);
    }
}
