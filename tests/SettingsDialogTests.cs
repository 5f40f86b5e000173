/*
 * Builds SettingsDialog with stub actions and checks it through controls found by name. The tests
 * cover the page it opens on, that Save hands the edited draft to the save callback and shows its
 * error while staying open, and that a phone zoom is dropped when the camera session changes
 * before it is applied. The zoom test pumps the message loop itself, through a synchronization
 * context that posts to the dialog.
 */
using System.Windows.Forms;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class SettingsDialogTests
{
    /// <summary>
    /// Starts with discovery on, volume 80 and the light appearance, so the save test's edits to
    /// false, 35 and dark are all real changes. A test may pass its own camera actions, which
    /// replace the default ones.
    /// </summary>
    private static SettingsDialog Open(SettingsPage page, Func<AppSettings, string?> save, CameraSettingsActions? camera = null) => new(
        new AppSettings(AutoDiscovery: true, SpeakerVolume: 80, Appearance: AppAppearance.Light), save, DesktopPalette.Light,
        new SettingsActions(() => new DeviceSetupStatus("TeltaRia webcam ready", false, "Phone speaker ready", true, false),
            () => Task.FromResult("TeltaRia webcam ready"), () => Task.FromResult("")),
        page, DesktopPalette.For,
        camera ?? new CameraSettingsActions(() => Camera, () => "Connect your phone.", (_, _) => Task.CompletedTask, _ => Task.CompletedTask, _ => { }, () => 1.5),
        new BackgroundSettingsActions(() => new(), () => "Background replacement is off.", () => false, _ => null,
            (_, _) => Task.FromResult(new BackgroundSettings()), _ => null, () => { }));

    private static readonly CameraControlsState Camera = new("auto", true, true, "focused", 2, 1, 10);

    /// <summary>
    /// Searches all nested controls. Single fails the test if the name is missing or appears more
    /// than once.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

    [Fact]
    public void OpensOnTheAskedPage()
    {
        using var dialog = Open(SettingsPage.CameraPause, _ => null);
        Assert.Equal("Camera pause", Find<TabControl>(dialog, "SettingsPages").SelectedTab.Text);
    }

    [Fact]
    public void SaveHandsOverTheChangedSettingsAndShowsTheProblem()
    {
        AppSettings? saved = null;
        using var dialog = Open(SettingsPage.General, draft => { saved = draft; return "Could not save the settings: disk full"; });
        dialog.Show();
        Find<CheckBox>(dialog, "AutoDiscovery").Checked = false;
        Find<RadioButton>(dialog, "AppearanceDark").Checked = true;
        Find<TrackBar>(dialog, "SpeakerVolume").Value = 35;
        Find<Button>(dialog, "SaveSettings").PerformClick();
        Assert.Equal((false, AppAppearance.Dark, 35), (saved!.AutoDiscovery, saved.Appearance, saved.SpeakerVolume));
        Assert.Equal("Could not save the settings: disk full", Find<Label>(dialog, "SettingsMessage").Text);
        // Because save returned a message, the dialog does not close with a result.
        Assert.Equal(DialogResult.None, dialog.DialogResult);
        // The appearance choice previews at once.
        Assert.Equal(DesktopPalette.Dark.Canvas, dialog.BackColor);
    }

    [Fact]
    public void PhoneZoomMadeBeforeTheCameraChangedIsDropped()
    {
        var session = "front";
        var applied = new List<double>();
        using var dialog = Open(SettingsPage.Camera, _ => null, new CameraSettingsActions(() => Camera, () => "", (_, _) => Task.CompletedTask,
            zoom => { applied.Add(zoom); return Task.CompletedTask; }, _ => { }, () => 1, ReadSession: () => session));
        dialog.Show();
        var previous = SynchronizationContext.Current;
        // Installed so that awaited continuations in the dialog run through its message loop. The
        // previous context is restored in finally because the thread may go on to run other tests.
        SynchronizationContext.SetSynchronizationContext(new LoopContext(dialog));
        try
        {
            var slider = Find<TrackBar>(dialog, "PhoneZoom");
            slider.Value = 40;
            // The session read by ReadSession changes after the slider moves but before the
            // debounced apply, so the dialog rejects the value 40.
            session = "back";
            var problem = Find<Label>(dialog, "CameraProblem");
            Settle(() => problem.Text.Length > 0);
            Assert.Equal("The phone camera changed before the zoom could be applied.", problem.Text);
            slider.Value = 50;
            Settle(() => applied.Count > 0);
            // Only the second move reaches the callback, as 6.0. The rejected value is never
            // applied.
            Assert.Equal([6.0], applied);
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    // Runs the message loop, so the zoom debounce timer fires and its posted completions run, for
    // up to five seconds.
    private static void Settle(Func<bool> done)
    {
        // Returns quietly after five seconds even if the condition never holds, leaving the next
        // assertion to report the failure.
        for (var end = DateTime.UtcNow.AddSeconds(5); !done() && DateTime.UtcNow < end; Thread.Sleep(10)) Application.DoEvents();
    }

    // Sends await continuations through the dialog's message loop, as on the program's UI thread.
    // Mono's own WinForms context posts to whichever thread first made a control, which under
    // parallel tests may be another test's.
    private sealed class LoopContext(Control owner) : SynchronizationContext
    {
        /// <summary>
        /// Only Post is overridden. BeginInvoke needs the dialog's window handle, which Show has
        /// already created.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => owner.BeginInvoke(callback, state);
    }
}
