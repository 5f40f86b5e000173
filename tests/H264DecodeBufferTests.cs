/*
 * Tests what H264DecodeBuffer does when it is full. Filled puts the configuration and three delta
 * frames into its four places. LateClock makes every wait count as late, so a frame that does not
 * fit drops what is queued. The buffer then restarts at a key frame, which carries the
 * configuration and a decoder reset.
 */
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class H264DecodeBufferTests
{
    /// <summary>
    /// Only compared against; it is the configuration that a restart packet must carry.
    /// </summary>
    private static readonly byte[] Sps = [0, 0, 0, 1, 0x67];

    [Fact]
    public async Task FullBufferDropsToTheNextKeyFrame()
    {
        var buffer = Filled();
        // The returned number counts dropped frames; the queued configuration is not among them.
        Assert.Equal(4, await buffer.EnqueueFrameAsync(Frame(4), default)); // three queued and the one that did not fit
        // While the buffer waits for a key frame, a delta frame is dropped at once.
        Assert.Equal(1, await buffer.EnqueueFrameAsync(Frame(5), default));
        Assert.Equal(0, await buffer.EnqueueFrameAsync(Frame(6, key: true), default));
        AssertOnlyRestartAt(buffer, 6);
        // The first value, 5, is the total of the 4 and 1 drops returned above.
        Assert.Equal((5L, 1L, false), buffer.ReadMetrics());
    }

    [Fact]
    public async Task KeyFrameThatDoesNotFitRestartsAtOnce()
    {
        var buffer = Filled();
        // A key frame that does not fit drops only the three queued deltas; the key frame itself
        // is queued.
        Assert.Equal(3, await buffer.EnqueueFrameAsync(Frame(4, key: true), default));
        AssertOnlyRestartAt(buffer, 4);
    }

    // The configuration and three delta frames fill the four places.
    private static H264DecodeBuffer Filled()
    {
        var buffer = new H264DecodeBuffer(new LateClock());
        buffer.EnqueueConfiguration(new H264Packet(Sps, 0, 0, 64, 64, 0, Configuration: true, KeyFrame: false));
        // Each synchronous enqueue drops nothing, which shows there is room for exactly three
        // frames after the configuration.
        for (var sequence = 1; sequence <= 3; sequence++) Assert.Equal(0, buffer.EnqueueFrame(Frame(sequence)));
        return buffer;
    }

    private static void AssertOnlyRestartAt(H264DecodeBuffer buffer, long sequence)
    {
        // The queue must hold exactly one packet, and that packet carries both the reset flag and
        // the configuration.
        Assert.True(buffer.Reader.TryRead(out var packet));
        Assert.Equal((sequence, true), (packet.Sequence, packet.ResetDecoder));
        Assert.Equal(Sps, packet.CodecConfiguration);
        Assert.False(buffer.Reader.TryRead(out _));
    }

    private static H264Packet Frame(long sequence, bool key = false) => new([1, 2, 3], sequence, sequence * 33_000_000, 64, 64, 0, false, key);

    // Every wait has already run past the 50 ms catch-up window.
    private sealed class LateClock : IBackgroundClock
    {
        public long Timestamp => 1;
        /// <summary>
        /// Every Elapsed reports one second whatever the timestamps are.
        /// </summary>
        public TimeSpan Elapsed(long earlier, long later) => TimeSpan.FromSeconds(1);
    }
}
