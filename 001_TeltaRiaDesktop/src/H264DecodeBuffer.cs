/*
 * Keeps at most four compressed H.264 packets queued between one writer and the decoder, and
 * stamps each packet with a generation that rises on every decoder reset. When the queue is full,
 * EnqueueFrame drains it and either restarts at the incoming key frame with ResetDecoder set and
 * the saved codec configuration attached, or drops frames until the next key frame.
 * EnqueueFrameAsync first waits for space within a shared 50 ms catch-up budget before falling
 * back to that resync. All state changes happen under one lock, and drop and resync counters are
 * exposed through ReadMetrics.
 */
using System.Threading.Channels;

namespace TeltaRia.Desktop;


/// <summary>
/// Bounds the compressed tail behind the current source. The decoder consumes
/// in-order access units, so the queue must remain a contiguous recovery range.
/// </summary>
internal sealed class H264DecodeBuffer
{
    internal const int Capacity = 4;
    /// <summary>
    /// FullMode Wait makes TryWrite return false on a full queue rather than evict, which is what
    /// triggers the resync paths below.
    /// </summary>
    private readonly Channel<H264Packet> channel = Channel.CreateBounded<H264Packet>(
        new BoundedChannelOptions(Capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = true,
        });
    private readonly object gate = new();
    private readonly IBackgroundClock clock;
    /// <summary>
    /// Attached to every reset packet so the decoder can be reinitialised at any key frame.
    /// </summary>
    private byte[] codecConfiguration = [];
    private long generation;
    private bool awaitingKeyFrame;
    private long compressedDrops;
    private long resyncs;
    private long catchUpStartedAt;
    private long catchUpCaptureNanos;
    internal static readonly TimeSpan MaximumCatchUp = TimeSpan.FromMilliseconds(50);

    public H264DecodeBuffer(IBackgroundClock? clock = null) => this.clock = clock ?? new BackgroundClock();

    public ChannelReader<H264Packet> Reader => channel.Reader;
    public long Generation => Volatile.Read(ref generation);

    internal (long CompressedDrops, long Resyncs, bool AwaitingKeyFrame) ReadMetrics()
    {
        lock (gate) return (compressedDrops, resyncs, awaitingKeyFrame);
    }

    public int EnqueueConfiguration(H264Packet packet)
    {
        lock (gate)
        {
            ClearCatchUp();
            codecConfiguration = packet.Payload.ToArray();
            generation++;
            // Draining leaves room for the configuration packet unless the writer has already been
            // completed; queued frames from the old configuration are counted as drops.
            int dropped = DrainFrames();
            awaitingKeyFrame = false;
            channel.Writer.TryWrite(packet with
            {
                Generation = generation,
                ResetDecoder = true,
                CodecConfiguration = codecConfiguration,
            });
            return RecordDrops(dropped);
        }
    }

    public int EnqueueFrame(H264Packet packet)
    {
        lock (gate)
        {
            if (awaitingKeyFrame)
            {
                // Non-key frames cannot be decoded without their reference chain, so each one is
                // dropped and counted until a key frame arrives.
                if (!packet.KeyFrame) return RecordDrops(1);
                generation++;
                int discarded = DrainFrames();
                awaitingKeyFrame = false;
                channel.Writer.TryWrite(packet with
                {
                    Generation = generation,
                    ResetDecoder = true,
                    CodecConfiguration = codecConfiguration,
                });
                return RecordDrops(discarded);
            }
            var stamped = packet with { Generation = generation };
            if (channel.Writer.TryWrite(stamped)) return 0;
            generation++;
            resyncs++;
            int dropped = DrainFrames();
            if (packet.KeyFrame)
            {
                channel.Writer.TryWrite(packet with
                {
                    Generation = generation,
                    ResetDecoder = true,
                    CodecConfiguration = codecConfiguration,
                });
                return RecordDrops(dropped);
            }
            awaitingKeyFrame = true;
            // The current packet is counted too, so a full queue of four frames plus a non-key
            // arrival returns 5.
            return RecordDrops(dropped + 1);
        }
    }


    /// <summary>Applies brief source/model asymmetry without blocking forever.</summary>
    public ValueTask<int> EnqueueFrameAsync(H264Packet packet, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        lock (gate)
        {
            if (awaitingKeyFrame) return ValueTask.FromResult(EnqueueFrame(packet));
            long now = clock.Timestamp;
            // Catch-up ends only once the queue has emptied and the capture-time gap since the
            // stalled packet is at least the wall time spent, within 60 s. Example: a packet
            // captured 80 ms after the stalled one, arriving 70 ms later, clears it; one captured
            // 40 ms after does not.
            if (catchUpStartedAt != 0 && channel.Reader.Count == 0)
            {
                double elapsed = clock.Elapsed(catchUpStartedAt, now).TotalMilliseconds;
                double captureGap = ((double)packet.CapturedAtNanos - catchUpCaptureNanos) / 1_000_000.0;
                // Recover after one accepted frame confirms that the source
                // rate returned; the remembered stall time is discarded.
                if (catchUpCaptureNanos > 0 && packet.CapturedAtNanos > catchUpCaptureNanos &&
                    double.IsFinite(captureGap) && captureGap > 0 &&
                    captureGap >= elapsed && captureGap - elapsed <= 60_000)
                {
                    ClearCatchUp();
                }
            }
            var stamped = packet with { Generation = generation };
            if (channel.Writer.TryWrite(stamped)) return ValueTask.FromResult(0);
            // A key frame on a full queue is not delayed: resyncing immediately restarts decoding
            // at that key frame.
            if (packet.KeyFrame) return ValueTask.FromResult(EnqueueFrame(packet));
            if (catchUpStartedAt == 0) { catchUpStartedAt = now; catchUpCaptureNanos = packet.CapturedAtNanos; }
            // The 50 ms budget runs from the first stall and is not reset by later successful
            // writes, so consecutive stalls share it until the recovery check above clears it.
            TimeSpan remaining = MaximumCatchUp - clock.Elapsed(catchUpStartedAt, now);
            if (remaining <= TimeSpan.Zero) return ValueTask.FromResult(EnqueueFrame(packet));
            return WaitForSpaceAsync(packet, remaining, token);
        }
    }

    private async ValueTask<int> WaitForSpaceAsync(
        H264Packet packet,
        TimeSpan remaining,
        CancellationToken token)
    {
        // The linked source enforces the remaining budget while still honouring the caller's
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        linked.CancelAfter(remaining);
        try
        {
            while (await channel.Writer.WaitToWriteAsync(linked.Token).ConfigureAwait(false))
            {
                token.ThrowIfCancellationRequested();
                lock (gate)
                {
                    // A resync may have happened while waiting, so state is rechecked under the
                    // lock and the packet takes the current generation.
                    if (awaitingKeyFrame) return EnqueueFrame(packet);
                    if (channel.Writer.TryWrite(packet with { Generation = generation })) return 0;
                }
            }
            // Reached when WaitToWriteAsync reports the writer completed; the packet is not queued
            // or counted.
            return 0;
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Only the budget timeout lands here; caller cancellation propagates because of the
            // filter.
            return EnqueueFrame(packet);
        }
    }

    public int RequestKeyFrameResync()
    {
        lock (gate)
        {
            generation++;
            resyncs++;
            int dropped = DrainFrames();
            awaitingKeyFrame = true;
            return RecordDrops(dropped);
        }
    }

    public void Complete()
    {
        // Taken under the lock so completion cannot interleave with a drain-and-rewrite.
        lock (gate) channel.Writer.TryComplete();
    }

    private int RecordDrops(int count)
    {
        compressedDrops += count;
        return count;
    }

    private void ClearCatchUp()
    {
        catchUpStartedAt = catchUpCaptureNanos = 0;
    }

    /// <summary>
    /// Configuration packets are removed as well but not counted as compressed drops.
    /// </summary>
    private int DrainFrames()
    {
        int count = 0;
        while (channel.Reader.TryRead(out var item))
            if (!item.Configuration) count++;
        return count;
    }
}
