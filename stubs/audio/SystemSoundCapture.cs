// Stand-in for capturing the PC's sound output (the host's loopback capture): a steady 440 Hz tone.
using System.Buffers.Binary;
using System.Diagnostics;

namespace TeltaRia.Desktop;

/// <summary>
/// Hands out the PC's sound as 16-bit big-endian PCM (audio/L16), 48 kHz stereo, as much per read
/// as has played since the last one. MjpegStreamClient reports a capture that cannot start as
/// AudioDriverUnavailableException.
/// </summary>
internal sealed class SystemSoundCapture : IDisposable
{
    internal const int SampleRate = 48_000, Channels = 2;
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private long samples;

    public async Task<byte[]> ReadAsync(CancellationToken cancellation)
    {
        await Task.Delay(100, cancellation).ConfigureAwait(false);
        long due = clock.ElapsedTicks * SampleRate / Stopwatch.Frequency;
        var pcm = new byte[(int)(due - samples) * Channels * 2];
        for (int offset = 0; offset < pcm.Length; samples++)
        {
            var value = (short)(8000 * Math.Sin(2 * Math.PI * 440 * samples / SampleRate));
            for (int channel = 0; channel < Channels; channel++, offset += 2)
                BinaryPrimitives.WriteInt16BigEndian(pcm.AsSpan(offset), value);
        }
        return pcm;
    }

    public void Dispose() => clock.Stop();
}
