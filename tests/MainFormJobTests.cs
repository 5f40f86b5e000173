using System.Buffers.Binary;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

/// <summary>
/// The phone's namespace and interfaces have fixed names, so all these tests share one
/// NamespacePhone and run one after another.
/// </summary>
[CollectionDefinition(nameof(MainFormJobTests), DisableParallelization = true)]
public sealed class MainFormJobCollection : ICollectionFixture<NamespacePhone>;

/// <summary>
/// The jobs through MainForm as Program builds it, with a temporary settings file and frame file,
/// against the stand-in phone in its own network namespace (the window accepts only private
/// addresses). The test picture's left edge near the bottom is a red bar on the back lens, black
/// on the front one; the bars run red, green, yellow, blue, magenta, cyan.
/// </summary>
[Collection(nameof(MainFormJobTests))]
public sealed class MainFormJobTests(NamespacePhone phone) : IDisposable
{
    /// <summary>
    /// Each test gets its own folder for the settings, frame and background files.
    /// </summary>
    private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "teltaria-window-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<Window> windows = [];

    public void Dispose()
    {
        // Windows are closed before the folder is deleted, so nothing is still writing into it.
        foreach (var window in windows) window.Dispose();
        Directory.Delete(directory, true);
    }

    [Fact]
    public async Task ConnectShowsThePhoneInThePreviewAndTheFrameFile()
    {
        var window = await ConnectedAsync();
        // The PictureBox is the preview, and the check runs on the UI thread.
        await Until(() => window.Ui(() => Find<PictureBox>(window.Form).Single().Image is not null));
        Assert.Equal("red", EdgeColour(await NextPictureAsync()));
        Assert.Contains("fps", window.Ui(() => Labels(window.Form)));
    }

    [Fact]
    public async Task FindFillsTheAddressAndPortOfThePhoneThatAnswers()
    {
        // The address is blank and the port wrong, so both boxes can only be filled by what the
        // phone answers.
        var window = Open(phone.Settings with { Address = "", Port = 5000 });
        window.Ui(() => Button(window.Form, "Find").PerformClick());
        // The port box is the only TextBox with MaxLength 5.
        await Until(() => window.Ui(() => (Find<Ipv4AddressInput>(window.Form).Single().Text, Find<TextBox>(window.Form).Single(box => box.MaxLength == 5).Text)) == ("192.168.79.2", "4747"));
    }

    [Fact]
    public async Task WrongPairingCodeIsReported()
    {
        var window = Open(phone.Settings with { PairingCode = "654321" });
        window.Ui(() => Button(window.Form, "Connect").PerformClick());
        await Until(() => window.Ui(() => Labels(window.Form)).Contains("did not accept the pairing code"));
        // Button also matches Disconnect for Connect, so this waits until the attempt has ended
        // and the label has gone back.
        await Until(() => window.Ui(() => Button(window.Form, "Connect").Text) == "Connect");
    }

    [Fact]
    public async Task ADroppedConnectionIsRecoveredEveryTime()
    {
        // The back lens is red at the edge and the front lens black.
        var window = await ConnectedAsync();
        // A lens chosen while connected is the one the reconnect asks for.
        window.Ui(() => Find<RadioButton>(window.Form).Single(button => button.Text == "Front").PerformClick());
        await Until(() => EdgeColour(Picture()) == "black");
        for (var drop = 0; drop < 2; drop++)
        {
            // Without the link the stream falls silent; the window reconnects once it is back.
            phone.SetLink(false);
            // The link is restored in finally, because the shared phone must stay reachable for
            // later tests even if this wait times out.
            try { await Until(() => window.Ui(() => Labels(window.Form)).Contains("Reconnecting")); }
            finally { phone.SetLink(true); }
            await Until(() => window.Ui(() => Find<Button>(window.Form).Any(button => button.Text == "Disconnect")));
            await NextPictureAsync();
            // Checking again half a second after a fresh picture shows that the reconnected stream
            // stays on the front lens.
            await Task.Delay(500);
            Assert.Equal("black", EdgeColour(Picture()));
        }
    }

    [Fact]
    public async Task CaptureModeAppliesByReconnecting()
    {
        var window = await ConnectedAsync();
        window.Ui(() => Find<RadioButton>(window.Form).Single(button => button.Text == "Performance").PerformClick());
        // Performance means 1280×720 at 60 fps, and the window applies it by reconnecting.
        await Until(() => Header().Width == 1280);
        Assert.Equal((1280, 720, 60), Header());
        await NextPictureAsync();
    }

    [Fact]
    public async Task LensSwitchShowsTheOtherCamera()
    {
        var window = await ConnectedAsync();
        window.Ui(() => Find<RadioButton>(window.Form).Single(button => button.Text == "Front").PerformClick());
        await Until(() => EdgeColour(Picture()) == "black");
    }

    [Fact]
    public async Task CropZoomRotateAndMirrorChangeTheFrameWritten()
    {
        var window = await ConnectedAsync();
        window.Ui(() => window.Form.ToggleMirror());
        // Mirroring moves the last bar, cyan, to the left edge.
        await Until(() => EdgeColour(Picture()) == "cyan");
        window.Ui(() => window.Form.ToggleMirror());
        // Twice the crop zoom around the middle starts a quarter in, on the green bar.
        window.Ui(() => Find<TrackBar>(window.Form).Single().Value = 20);
        await Until(() => EdgeColour(Picture()) == "green");
        window.Ui(() => Button(window.Form, "Rotate 90°").PerformClick());
        // A quarter turn letterboxes the picture, so the edge is a black bar.
        await Until(() => EdgeColour(Picture()) == "black");
    }

    [Fact]
    public async Task FreezeHoldsTheLastFrame()
    {
        var window = await ConnectedAsync();
        await FreezeAndResumeAsync(window, () => window.Ui(() => window.Form.ToggleFreeze()));
    }

    [Fact]
    public async Task TrayFreezeAndCameraItemsFollowTheLiveConnection()
    {
        var window = await ConnectedAsync();
        // TrayItem reads private fields, so it runs on the UI thread.
        var freeze = TrayItem(window, "Freeze video");
        var camera = TrayItem(window, "Camera");
        await Until(() => window.Ui(() => freeze.Enabled && camera.DropDownItems.Cast<ToolStripItem>().All(item => item.Enabled)));
        await FreezeAndResumeAsync(window, () => window.Ui(() => { Assert.True(freeze.Enabled); freeze.PerformClick(); }));
    }

    [Fact]
    public void TurningTheCameraOffGreysTheTrayCameraItems()
    {
        var window = Open(phone.Settings);
        var lenses = TrayItem(window, "Camera").DropDownItems.Cast<ToolStripItem>();
        window.Ui(() => Find<CheckBox>(window.Form).Single(box => box.Text == "Camera").Checked = false);
        // Asserted at once, without polling: unchecking the camera disables the lens items
        // immediately.
        Assert.Equal([false, false], window.Ui(() => lenses.Select(item => item.Enabled).ToArray()));
    }

    [Fact]
    public async Task CameraFormatIsWrittenToTheProfileAndAutomaticFollowsACompatibilityApp()
    {
        // The window writes the profile only as the program builds it, with platform integration.
        var window = Open(phone.Settings, true);
        // The profile sits at a path worked out from the frame file.
        string Profile() => File.ReadAllText(CameraFormatProfileFile.PathFor(FramePath));
        window.Ui(() => window.Form.SelectCameraFormat(CameraFormatMode.Standard));
        Assert.Equal("standard", Profile());
        window.Ui(() => window.Form.SelectCameraFormat(CameraFormatMode.Compatibility));
        Assert.Equal("compatibility", Profile());
        window.Ui(() => window.Form.SelectCameraFormat(CameraFormatMode.Automatic));
        // Automatic gives standard while no compatibility app is running.
        Assert.Equal("standard", Profile());
        // A running app whose name the compatibility detection knows.
        var app = Path.Combine(directory, "Discord");
        // A copy of sleep runs under a name that the compatibility detection knows.
        File.Copy("/bin/sleep", app);
        using var running = Process.Start(app, "60")!;
        // Killing the process in finally keeps it from outliving the test.
        try { await Until(() => Profile() == "compatibility"); }
        finally { running.Kill(); }
    }

    [Fact]
    public async Task SettingsSavedByTheDialogAreReadByANewWindow()
    {
        var window = Open(phone.Settings);
        // BeginInvoke returns before the modal dialog opens, so this Invoke does not block until
        // the dialog is closed.
        window.Ui(() => window.Form.BeginInvoke(new Action(() => Button(window.Form, "⚙").PerformClick())));
        SettingsDialog? dialog = null;
        // The dialog is found through Application.OpenForms, because it is not a child control of
        // the window.
        await Until(() => (dialog = window.Ui(() => Application.OpenForms.OfType<SettingsDialog>().FirstOrDefault())) is not null);
        window.Ui(() =>
        {
            ((RadioButton)dialog!.Controls.Find("AppearanceDark", true).Single()).Checked = true;
            ((CheckBox)dialog.Controls.Find("AutoDiscovery", true).Single()).Checked = false;
            ((Button)dialog.Controls.Find("SaveSettings", true).Single()).PerformClick();
        });
        await Until(() => window.Ui(() => dialog!.IsDisposed || !dialog.Visible));
        // A new window built from the saved file shows that the dialog's choices were written to
        // disk.
        var next = Open(AppSettings.Load(SettingsPath));
        Assert.Equal((AppAppearance.Dark, false), next.Ui(() => (next.Form.SelectedAppearance, next.Form.CurrentSettings.AutoDiscovery)));
    }

    [Fact]
    public async Task VirtualBackgroundComposesTheWrittenFrame()
    {
        var image = Path.Combine(directory, "blue.png");
        using (var blue = new Bitmap(160, 90))
        {
            using (var graphics = Graphics.FromImage(blue)) graphics.Clear(Color.Blue);
            blue.Save(image, System.Drawing.Imaging.ImageFormat.Png);
        }
        var window = await ConnectedAsync();
        // The asset goes where the window keeps its backgrounds: beside the settings file.
        var imported = await new BackgroundAssetStore(Path.Combine(directory, "Backgrounds")).ImportAsync(image, default, []);
        // Null means the preferences were accepted.
        Assert.Null(window.Ui(() => window.Form.SaveBackgroundPreferences(imported with { Enabled = true })));
        // The placeholder model finds no person, so the whole picture is the blue background.
        await Until(() => EdgeColour(Picture()) == "blue", 60);
        // Turning the background off while frozen applies once the camera, turned off and on, ends the pause.
        window.Ui(() => window.Form.ToggleFreeze());
        Assert.Null(window.Ui(() => window.Form.SaveBackgroundPreferences(imported with { Enabled = false })));
        var camera = window.Ui(() => Find<CheckBox>(window.Form).Single(box => box.Text == "Camera"));
        window.Ui(() => camera.Checked = false);
        // Turning the camera off and on again ends the freeze, and the background that was
        // switched off now applies, so the edge shows the camera's red.
        await Until(() => window.Ui(() => Labels(window.Form)).Contains("Camera off"));
        window.Ui(() => camera.Checked = true);
        await Until(() => EdgeColour(Picture()) == "red");
    }

    private string SettingsPath => Path.Combine(directory, "settings.json");
    private string FramePath => Path.Combine(directory, "camera.frame");

    private Window Open(AppSettings settings, bool platformIntegration = false)
    {
        // The form is created and shown on the shared UI thread, with the test's own settings and
        // frame paths.
        var window = new Window(() => new MainForm(settings, platformIntegration, SettingsPath, FramePath));
        windows.Add(window);
        return window;
    }

    private async Task<Window> ConnectedAsync()
    {
        var window = Open(phone.Settings);
        window.Ui(() => Button(window.Form, "Connect").PerformClick());
        // Red at the edge means the phone's picture, on the back lens, has reached the frame file.
        await Until(() => window.Ui(() => Button(window.Form, "Connect").Text == "Disconnect") && EdgeColour(Picture()) == "red");
        return window;
    }

    // The output holds one picture while frozen and moves on once resumed.
    private async Task FreezeAndResumeAsync(Window window, Action toggle)
    {
        toggle();
        Assert.True(window.Ui(() => window.Form.CameraFrozen));
        // The pause lets a frame that was already in flight land before the held picture is taken.
        await Task.Delay(300);
        var held = Picture();
        await Task.Delay(700);
        // The output must not change for 700 ms while frozen.
        Assert.Equal(held, Picture());
        toggle();
        await Until(() => !Picture().SequenceEqual(held));
    }

    private (int Width, int Height, int FrameRate) Header()
    {
        // Width, height and frame rate are little-endian int32 values at offsets 8, 12 and 16.
        var file = Read();
        return (BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(8)), BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(12)),
            BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(16)));
    }

    private byte[] Picture() => Read().Skip(SharedFrameBuffer.HeaderSize).ToArray();

    private async Task<byte[]> NextPictureAsync()
    {
        var first = Picture();
        byte[] next = first;
        // Waits for any picture that differs from the current one.
        await Until(() => !(next = Picture()).SequenceEqual(first));
        return next;
    }

    private byte[] Read()
    {
        try
        {
            // The sharing flags let the window keep writing to, replacing or deleting the file
            // while the test reads it.
            using var stream = new FileStream(FramePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var file = new byte[stream.Length];
            stream.Read(file, 0, file.Length);
            // A missing file, or one that is only a header, reads as zeros, so Header gives width
            // 0 and EdgeColour gives "none".
            return file.Length > SharedFrameBuffer.HeaderSize ? file : new byte[SharedFrameBuffer.HeaderSize + 24];
        }
        catch (FileNotFoundException) { return new byte[SharedFrameBuffer.HeaderSize + 24]; }
    }

    // The colour of the NV12 picture's left edge near the bottom, from its luma and chroma.
    private string EdgeColour(byte[] picture)
    {
        var (width, height, _) = Header();
        if (picture.Length < width * height * 3 / 2 || width == 0) return "none";
        // The sample is 90% of the way down and 2% in from the left; for 640×480 that is row 432,
        // column 12.
        int row = height * 9 / 10, column = width / 50;
        // In NV12 the chroma plane follows the width·height luma bytes, with one row of U,V pairs
        // for every two luma rows. For 640×480 this gives chroma = 307200 + 216·640 + 12 = 445452.
        int y = picture[row * width + column], chroma = width * height + row / 2 * width + column / 2 * 2;
        int u = picture[chroma] - 128, v = picture[chroma + 1] - 128;
        // When both chroma values lie within 12 of neutral, luma alone decides between black,
        // white and grey.
        if (Math.Abs(u) < 12 && Math.Abs(v) < 12) return y < 40 ? "black" : y > 200 ? "white" : "grey";
        // Only the signs of U and V are used; blue and cyan share them and are told apart by luma.
        return (u > 0, v > 0) switch
        {
            (false, true) => "red",
            (true, false) => y > 100 ? "cyan" : "blue",
            (false, false) => "green",
            _ => "magenta",
        };
    }

    /// <summary>
    /// The tray icon is read through reflection from MainForm's private field trayIcon, so renaming
    /// that field breaks this helper.
    /// </summary>
    private static ToolStripMenuItem TrayItem(Window window, string text) => window.Ui(() =>
        ((NotifyIcon)typeof(MainForm).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window.Form)).ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(item => item.Text == text));

    /// <summary>
    /// Searches depth first through every descendant, each control before its own children.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T found ? [found] : Enumerable.Empty<T>()).Concat(Find<T>(child)));

    /// <summary>
    /// Accepts Disconnect when asked for Connect, so the same button is found in either state;
    /// First throws when there is none.
    /// </summary>
    private static Button Button(Control root, string text) => Find<Button>(root).First(button => button.Text == text || button.Text == "Disconnect" && text == "Connect");

    private static string Labels(Control root) => string.Join("\n", Find<Label>(root).Select(label => label.Text));

    /// <summary>
    /// Polls every 100 ms on the test thread and throws after the given number of seconds, 30 by
    /// default.
    /// </summary>
    private static async Task Until(Func<bool> condition, int seconds = 30)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException("The window did not get there in time.");
            await Task.Delay(100);
        }
    }

    /// <summary>A window shown on the tests' one UI thread, as the program's only window.</summary>
    private sealed class Window : IDisposable
    {
        public MainForm Form { get; }

        /// <summary>
        /// The form is created and shown on the UI thread, which owns its handle from then on.
        /// </summary>
        public Window(Func<MainForm> create) => Form = UiThread.Run(() => { var form = create(); form.Show(); return form; });

        /// <summary>
        /// Invoke runs the call on the form's thread and waits for its result.
        /// </summary>
        public T Ui<T>(Func<T> action) => (T)Form.Invoke(action);

        public void Ui(Action action) => Form.Invoke(action);

        public void Dispose()
        {
            // The task from QuitAsync is not awaited; the loop below waits up to 15 s for the form
            // to be disposed.
            if (!UiThread.Run(() => Form.IsDisposed)) UiThread.Run(() => Form.QuitAsync());
            var watch = Stopwatch.StartNew();
            while (!UiThread.Run(() => Form.IsDisposed) && watch.Elapsed < TimeSpan.FromSeconds(15)) Thread.Sleep(100);
        }
    }
}

/// <summary>
/// One UI thread with its message loop for every window the tests open. Mono's WinForms posts all
/// awaited continuations to the thread that first made its synchronization context, so this thread
/// makes it before any test runs.
/// </summary>
internal static class UiThread
{
    /// <summary>
    /// Invoke on this control runs work on the UI thread; the static initializer starts that thread
    /// on first access.
    /// </summary>
    private static readonly Control Marshal = Start();

    /// <summary>
    /// Reading the field runs Start while the test assembly loads.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Initialize() => _ = Marshal;

    public static T Run<T>(Func<T> action) => (T)Marshal.Invoke(action);

    private static Control Start()
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // Setting the context before anything else makes this thread the one the context
            // belongs to.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            marshal = new Control();
            // The handle must exist before Invoke can be used, which is why ready is signalled
            // only after this call.
            marshal.CreateControl();
            ready.Set();
            // The message loop runs without a form and never ends on its own; as a background
            // thread it does not keep the process alive.
            Application.Run();
        }) { IsBackground = true };
        // WinForms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return marshal!;
    }
}

/// <summary>The stand-in phone in a network namespace of this machine, started by stubs/phone/netns.sh.</summary>
public sealed class NamespacePhone : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// Discovery and IP recovery are off, so the window stays at the namespace address that the
    /// tests set.
    /// </summary>
    internal AppSettings Settings { get; } = new("192.168.79.2", 4747, "123456", StreamResolution.Sd480, StreamFrameRate.Fps30, AutoDiscovery: false, AutoIpRecovery: false);

    public NamespacePhone()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/phone/netns.sh"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("sh", "stubs/phone/netns.sh") { WorkingDirectory = root, RedirectStandardOutput = true, UseShellExecute = false };
        // These variables name the namespace, the two link interfaces and their addresses;
        // teltariat0 is the host's end, the one that SetLink switches.
        foreach (var (name, value) in new[] { ("NS", "teltaria-test"), ("HOST_IF", "teltariat0"), ("PHONE_IF", "teltariat1"), ("HOST_IP", "192.168.79.1"), ("PHONE_IP", "192.168.79.2") })
            start.EnvironmentVariables[name] = value;
        process = Process.Start(start)!;
        // The phone prints its address once it listens.
        if (process.StandardOutput.ReadLine() is not { } line || !line.Contains("192.168.79.2"))
            throw new InvalidOperationException("The stand-in phone did not start (netns.sh needs root).");
    }

    /// <summary>Takes this machine's end of the phone's link down or up.</summary>
    public void SetLink(bool up) => Process.Start("ip", $"link set teltariat0 {(up ? "up" : "down")}")!.WaitForExit();

    public void Dispose()
    {
        // The script removes the namespace once its phone ends.
        Process.Start("pkill", $"-TERM -P {process.Id}")!.WaitForExit();
        // Waits at most 10 s for the script to finish removing the namespace.
        process.WaitForExit(10_000);
        process.Dispose();
    }
}
