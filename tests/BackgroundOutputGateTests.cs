/*
 * Tests BackgroundOutputGate, which runs a segmentation engine on a worker and composes camera
 * frames over a chosen image. A manual clock drives its deadlines. Until a mask exists the gate
 * outputs a safety background; once a mask exists it composes the person. When the engine cannot
 * be created, the gate retries and then reports Failed. A separate test shows the compositor
 * falling back to the CPU when no GPU device can be made.
 */
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class BackgroundOutputGateTests
{
    // Milliseconds that move only when the test says so.
    private sealed class ManualClock : IBackgroundClock
    {
        public long Timestamp { get; set; } = 1_000;
        /// <summary>
        /// Timestamps are treated as milliseconds, so later minus earlier is the elapsed time.
        /// </summary>
        public TimeSpan Elapsed(long earlier, long later) => TimeSpan.FromMilliseconds(later - earlier);
    }

    /// <summary>
    /// Leaves the gate enabled, with an 8×8 red image and demand on, which is the state Compose
    /// needs before it starts the engine worker.
    /// </summary>
    private static BackgroundOutputGate Gate(ManualClock clock, Func<IBackgroundSegmentationEngine> createEngine)
    {
        var gate = new BackgroundOutputGate(createEngine, clock);
        gate.Enable();
        var image = new Bitmap(8, 8);
        using (var graphics = Graphics.FromImage(image)) graphics.Clear(Color.Red);
        gate.SetImage(image);
        gate.SetDemand(true);
        return gate;
    }

    [Fact]
    public void SafetyBackgroundUntilTheFirstMaskThenTheComposedPerson()
    {
        var clock = new ManualClock();
        using var gate = Gate(clock, () => new BackgroundEngineTests.FixedEngine(16, 16, [.. Enumerable.Repeat(1f, 256)]));
        var camera = BackgroundEngineTests.Frame(16, 16, 200);
        // No mask exists yet, so the output is the safety background and differs from the camera
        // bytes.
        var safety = gate.Compose(camera, 1, 0.5, 0.5, clock.Timestamp);
        Assert.NotEqual(camera.Nv12, safety.Nv12);
        // The mask is produced on the worker, so the test polls for up to 30 s.
        SpinWait.SpinUntil(() => gate.LatestMask is not null, TimeSpan.FromSeconds(30));
        var composed = gate.Compose(camera, 1, 0.5, 0.5, clock.Timestamp);
        // A mask of all ones keeps the camera everywhere, so the composed bytes equal the camera's
        // exactly.
        Assert.Equal(camera.Nv12, composed.Nv12);
        Assert.Equal(BackgroundState.Active, gate.Status.State);
        // Long after, a new image meets a stale mask: its preparation starts its own deadline.
        clock.Timestamp += 20_000;
        gate.SetImage(new Bitmap(8, 8));
        gate.Compose(camera, 1, 0.5, 0.5, clock.Timestamp);
        // A new image makes the gate report Preparing again even though a mask already exists.
        Assert.Equal(BackgroundState.Preparing, gate.Status.State);
    }

    [Fact]
    public async Task FailsAfterItsRetriesWhenTheEngineCannotStart()
    {
        var clock = new ManualClock();
        // The factory always throws, so every worker attempt fails at start.
        using var gate = Gate(clock, () => throw new InvalidOperationException("no engine"));
        var camera = BackgroundEngineTests.Frame(16, 16);
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            gate.Compose(camera, 1, 0.5, 0.5, clock.Timestamp);
            // Awaiting the worker makes RecoveryAttempts final before it is asserted.
            await gate.WorkerCompletion;
            Assert.Equal(attempt, gate.RecoveryAttempts);
            // The first two failures report Recovering and the third reports Failed.
            Assert.Equal(attempt < 3 ? BackgroundState.Recovering : BackgroundState.Failed, gate.Status.State);
            clock.Timestamp += 2_000;
        }
    }

    [Fact]
    public void WithoutAGpuTheCompositorComposesOnTheCpu()
    {
        // No adapter here: device creation fails, so the requested GPU composition falls back.
        Assert.Throws<System.Runtime.InteropServices.COMException>(() => new GpuBackgroundCompositor());
        using var compositor = new BackgroundCompositor();
        compositor.SetGpuComposition(true);
        using var blue = new Bitmap(16, 16);
        using (var graphics = Graphics.FromImage(blue)) graphics.Clear(Color.Blue);
        compositor.SetImage(new Bitmap(blue));
        var camera = new DecodedVideoFrame([.. Enumerable.Repeat((byte)200, 16 * 16), .. Enumerable.Repeat((byte)128, 16 * 8)], 16, 16, 1, 0, 0);
        // The mask is all zeros, so only the background can show.
        var composed = compositor.Compose(camera, 1, 0.5, 0.5, new BackgroundMask(new float[16 * 16], 16, 16, 0, 0, 1, 0, 0));
        Assert.True(compositor.GpuFallback);
        Assert.False(compositor.LastUsedGpu);
        // A mask of zeros shows only the background: blue, not the camera's grey.
        Assert.True(composed.Nv12[16 * 16 + 8 * 8] > 150 && composed.Nv12[0] < 100);
    }
}
