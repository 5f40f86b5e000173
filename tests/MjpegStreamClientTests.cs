/*
 * Drives MjpegStreamClient end to end against a Python phone stub that each test starts on a
 * loopback port the stub picks itself. Each test subscribes to the client's events through Collect
 * or FirstAsync before connecting, so no early event is missed, then awaits them with a 20-second
 * limit. Clients and stub processes are kept in lists so Dispose releases them even when an
 * assertion fails. Clients are disposed first, then any stub still running is killed.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using TeltaRia.Desktop;
using TeltaRia.Video;

namespace TeltaRia.Tests;

public sealed class MjpegStreamClientTests : IDisposable
{
    /// <summary>
    /// Stub processes started by StartPhone. Each test runs on a fresh instance, so phones[0] is
    /// the stub that the current test started.
    /// </summary>
    private readonly List<Process> phones = [];
    private readonly List<IDisposable> owned = [];

    public void Dispose()
    {
        foreach (var item in owned) item.Dispose();
        // A stub that has already exited, as in the quit test, is only disposed and not killed.
        foreach (var phone in phones) { if (!phone.HasExited) phone.Kill(); phone.Dispose(); }
    }

    [Fact]
    public async Task FramesArriveDecodedWithIncreasingCaptureTimes()
    {
        var settings = StartPhone();
        var client = Client();
        var frames = Collect<DecodedVideoFrame>(handler => client.VideoFrameReceived += handler, 10);
        var metrics = Collect<StreamMetrics>(handler => client.MetricsReported += handler, 2);
        await client.ConnectAsync(settings);
        var received = await frames;
        // At Sd480 the frames arrive as 854x480. NV12 holds a full-size luma plane plus
        // interleaved chroma at half resolution in both directions, so 854 * 480 = 409,920 bytes
        // plus 204,960 bytes gives 614,880.
        Assert.All(received, frame => Assert.Equal((854, 480, 854 * 480 * 3 / 2), (frame.Width, frame.Height, frame.Nv12.Length)));
        // Zip over Skip(1) pairs each frame with the next one, so ten frames give nine
        // comparisons, and every comparison must find a strictly later capture time.
        Assert.All(received.Zip(received.Skip(1), (first, next) => next.CapturedAtNanos > first.CapturedAtNanos), Assert.True);
        Assert.All(received, frame => Assert.True(frame.DecodedAt > 0 && frame.ColorInfo == VideoColorInfo.Bt709Limited));
        // The test picture is decoded, not a blank buffer.
        Assert.True(received[^1].Nv12.Take(854 * 480).Distinct().Count() > 50);
        // Checks the second of the two collected metrics reports, at index 1.
        Assert.True((await metrics)[1].DecodedFramesPerSecond > 10);
    }

    [Fact]
    public async Task JpegPhoneDeliversBitmaps()
    {
        // The stub is passed --jpeg, and this test listens on FrameReceived and expects 1280x720
        // bitmaps for the Hd720 setting.
        var settings = StartPhone("--jpeg") with { Resolution = StreamResolution.Hd720 };
        var client = Client();
        var bitmaps = Collect<Bitmap>(handler => client.FrameReceived += handler, 3);
        await client.ConnectAsync(settings);
        // The using disposes each bitmap as soon as its size has been checked.
        foreach (var bitmap in await bitmaps) using (bitmap) Assert.Equal(new Size(1280, 720), bitmap.Size);
    }

    [Fact]
    public async Task PhoneThatQuitsEndsTheStreamRecoverably()
    {
        var settings = StartPhone();
        var client = Client();
        var frame = Collect<DecodedVideoFrame>(handler => client.VideoFrameReceived += handler, 1);
        var failure = Collect<Exception>(handler => client.Failed += handler, 1);
        await client.ConnectAsync(settings);
        // Waiting for one frame makes sure the stream is live when the stub is killed, so the
        // failure comes from a running connection that drops.
        await frame;
        phones[0].Kill();
        var error = (await failure)[0];
        // The error's full text becomes the assertion message, so an unexpected exception type
        // shows up in the test output.
        Assert.True(MainForm.IsRecoverableConnectionError(error), error.ToString());
    }

    [Fact]
    public async Task PhoneBackgroundRoundTripPassesTheControllersChecks()
    {
        var settings = StartPhone();
        var client = Client();
        await client.ConnectAsync(settings);
        // Called before any background is configured, this returns true. After the confirmed round
        // trip, the last assertion expects it to return false.
        Assert.True(client.ResetPhoneBackgroundExpectationForExplicitOff());
        using var image = new Bitmap(64, 48);
        using var stream = new MemoryStream();
        image.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
        var bytes = stream.ToArray();
        using var sha = SHA256.Create();
        // Lower-case hex SHA-256 of the exact JPEG bytes being uploaded. The confirmed state must
        // report the same string.
        var hash = string.Concat(sha.ComputeHash(bytes).Select(value => value.ToString("x2")));
        var view = new PhoneBackgroundView(1.5, 0.25, 0.75, 90);
        using var controller = new PhoneBackgroundController(new FirstClaimUnavailable(new PhoneBackgroundTransport(client, settings)));
        // A phone that refuses the first claim is claimed again once it can serve.
        await Assert.ThrowsAsync<InvalidDataException>(() => controller.QueueAsync(true, hash, bytes, view));
        // Subscribed only after the refused attempt, so nothing from that attempt can count as the
        // confirmation. The lambda adapts the two-argument Confirmed event to Collect's
        // one-argument handler.
        var confirmed = Collect<PhoneBackgroundState>(handler => controller.Confirmed += (_, state) => handler(state), 1);
        await controller.QueueAsync(true, hash, bytes, view);
        var state = (await confirmed)[0];
        Assert.Equal((true, hash, view), (state.Enabled, state.AssetHash, state.View));
        // The phone stamps its composed pictures with the confirmed session, revision and capture.
        var composed = await FirstAsync<DecodedVideoFrame>(handler => client.VideoFrameReceived += handler,
            frame => frame.PhoneBackground is { Composed: true });
        // The session token, revision and capture generation must match the confirmed state. The
        // three booleans are compared exactly as given.
        Assert.Equal(new PhoneBackgroundFrame(state.SessionToken, state.Revision, state.CaptureGeneration, true, true, false), composed.PhoneBackground);
        Assert.False(client.ResetPhoneBackgroundExpectationForExplicitOff());
    }

    // The phone's first claim answers that it cannot process backgrounds yet.
    private sealed class FirstClaimUnavailable(IPhoneBackgroundTransport phone) : IPhoneBackgroundTransport
    {
        /// <summary>
        /// Counts the claims made through this wrapper. Only the first claim is altered, so a
        /// second QueueAsync sees the stub's real answer.
        /// </summary>
        private int claims;
        public async Task<PhoneBackgroundState> ClaimAsync(Guid sessionId, CancellationToken cancellation)
        {
            var state = await phone.ClaimAsync(sessionId, cancellation);
            // The real claim still runs every time, so the stub sees both claims. Only the copy
            // returned for the first claim is marked unsupported and given a message.
            return ++claims == 1 ? state with { Supported = false, Message = "The camera is busy." } : state;
        }
        /// <summary>
        /// Upload, configure and read pass straight through to the wrapped transport unchanged.
        /// </summary>
        public Task UploadAsync(Guid sessionId, string hash, byte[] image, CancellationToken cancellation) => phone.UploadAsync(sessionId, hash, image, cancellation);
        public Task<PhoneBackgroundState> ConfigureAsync(Guid sessionId, long revision, bool enabled, string? hash, PhoneBackgroundView view, CancellationToken cancellation) =>
            phone.ConfigureAsync(sessionId, revision, enabled, hash, view, cancellation);
        public Task<PhoneBackgroundState> ReadAsync(Guid sessionId, CancellationToken cancellation) => phone.ReadAsync(sessionId, cancellation);
    }

    [Fact]
    public async Task SpeakerSendsThePcSoundToThePhone()
    {
        var settings = StartPhone();
        var client = Client();
        await client.ConnectAsync(settings);
        // ConfigureDevicesAsync may return null, hence the ! before reading the speaker flag and
        // the volume it reports.
        var state = await client.ConfigureDevicesAsync(settings with { SpeakerEnabled = true, SpeakerVolume = 40 });
        Assert.Equal((true, 40), (state!.Speaker, state.Volume));
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("X-Pairing-Code", settings.PairingCode);
        // The first sound reaches the phone once the capture and its link are up.
        var waited = Stopwatch.StartNew();
        string report;
        // Waits 250 ms before each poll of the stub's /audio report, sent with the pairing code
        // header. Polling stops once the report no longer shows zero chunks or once 15 seconds
        // pass, and the assertions below tell those two outcomes apart.
        do { await Task.Delay(250); report = await http.GetStringAsync($"http://127.0.0.1:{settings.Port}/audio"); }
        while (report.Contains("\"chunks\": 0") && waited.Elapsed < TimeSpan.FromSeconds(15));
        Assert.Contains("\"sampleRate\": 48000", report);
        Assert.DoesNotContain("\"chunks\": 0", report);
    }

    private MjpegStreamClient Client()
    {
        var client = new MjpegStreamClient();
        // Registered so that Dispose releases it.
        owned.Add(client);
        return client;
    }

    private AppSettings StartPhone(string options = "")
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/phone/phone.py"))) root = Path.GetDirectoryName(root)!;
        var phone = Process.Start(new ProcessStartInfo("python3", $"stubs/phone/phone.py --host 127.0.0.1 --port 0 {options}")
        { WorkingDirectory = root, RedirectStandardOutput = true, UseShellExecute = false })!;
        phones.Add(phone);
        // With --port 0 the stub picks a free port. The first line of its standard output is read,
        // and the text after the last colon is parsed as that port.
        var port = int.Parse(phone.StandardOutput.ReadLine()!.Split(':').Last());
        // Every test connects with this fixed pairing code at 480p and 30 frames per second,
        // unless it overrides fields with a with expression.
        return new AppSettings("127.0.0.1", port, "123456", StreamResolution.Sd480, StreamFrameRate.Fps30);
    }

    private static async Task<List<T>> Collect<T>(Action<Action<T>> subscribe, int count)
    {
        var items = new List<T>();
        // RunContinuationsAsynchronously stops the awaiting test from resuming inline on the
        // thread that raised the event, which would still be inside the lock.
        var done = new TaskCompletionSource<List<T>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Events may arrive on other threads, so the list is locked. Items beyond count are
        // dropped, and TrySetResult ignores any repeated completion.
        subscribe(item => { lock (items) { if (items.Count < count) items.Add(item); if (items.Count == count) done.TrySetResult(items); } });
        return await Within(done.Task);
    }

    private static async Task<T> FirstAsync<T>(Action<Action<T>> subscribe, Func<T, bool> match)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Items that do not match are ignored, and TrySetResult absorbs any later matches, so the
        // first match wins.
        subscribe(item => { if (match(item)) done.TrySetResult(item); });
        return await Within(done.Task);
    }

    private static async Task<T> Within<T>(Task<T> task) =>
        await Task.WhenAny(task, Task.Delay(TimeSpan.FromSeconds(20))) == task ? await task : throw new TimeoutException();
}
