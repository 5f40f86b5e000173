using System.Diagnostics;
using TeltaRia.Desktop;

namespace TeltaRia.Tests;

public sealed class MediaFoundationH264DecoderTests
{
    [Fact]
    public void DecodesAClipIntoNv12FramesCarryingTheirInputsMetadata()
    {
        // 96x54 is coded as 96x64, so the pictures come back cropped to the display aperture.
        var (configuration, units) = Encode("color=c=red:size=96x54:rate=10");
        using var decoder = new MediaFoundationH264Decoder(96, 54, 10, configuration);
        var frames = units.SelectMany((unit, index) =>
            decoder.Decode(unit.Bytes, index, 5_000_000_000L + index * 100_000_000L, 90, unit.Key)).ToList();

        Assert.Equal(10, frames.Count);
        Assert.Equal(Enumerable.Range(0, 10).Select(index => (long)index), frames.Select(frame => frame.Sequence));
        Assert.Equal(Enumerable.Range(0, 10).Select(index => 5_000_000_000L + index * 100_000_000L), frames.Select(frame => frame.CapturedAtNanos));
        Assert.All(frames, frame =>
        {
            Assert.Equal((96, 54, 96 * 54 * 3 / 2, 90, true), (frame.Width, frame.Height, frame.Nv12.Length, frame.RotationDegrees, frame.SourceMetadataKnown));
            // Red is Y 81, U 90, V 240 in the encoder's limited-range BT.601.
            var uv = 96 * 54 + 13 * 96 + 48;
            Assert.InRange(frame.Nv12[27 * 96 + 48], 76, 86);
            Assert.InRange(frame.Nv12[uv], 85, 95);
            Assert.InRange(frame.Nv12[uv + 1], 235, 245);
        });
    }

    [Fact]
    public void ThrowsStalledOnceMoreThan120InputsSinceTheLastResetGaveNoPicture()
    {
        using var decoder = new MediaFoundationH264Decoder(64, 48, 10, []);
        for (var index = 0; index < 220; index++)
        {
            if (index == 100) decoder.Reset();
            Assert.Empty(decoder.Decode(Undecodable, index, index * 100_000_000L, 0, true));
        }

        Assert.Throws<H264DecoderStalledException>(() => decoder.Decode(Undecodable, 220, 22_000_000_000L, 0, true));
    }

    /// <summary>An IDR slice that names a picture parameter set the decoder never saw.</summary>
    private static byte[] Undecodable { get; } = [0, 0, 0, 1, 0x65, .. Enumerable.Range(0, 200).Select(value => (byte)(value * 37))];

    /// <summary>
    /// Encodes ten frames with Debian's ffmpeg and splits the Annex B stream at its start codes:
    /// SPS and PPS form the codec configuration, each slice is one access unit (type 5 = key).
    /// </summary>
    private static (byte[] Configuration, List<(byte[] Bytes, bool Key)> Units) Encode(string source)
    {
        var start = new ProcessStartInfo("ffmpeg", $"-hide_banner -loglevel error -f lavfi -i {source} -frames:v 10 -c:v libx264 -bf 0 -pix_fmt yuv420p -f h264 -")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        using var ffmpeg = Process.Start(start)!;
        using var output = new MemoryStream();
        ffmpeg.StandardOutput.BaseStream.CopyTo(output);
        ffmpeg.WaitForExit();
        var bytes = output.ToArray();
        var starts = Enumerable.Range(2, Math.Max(0, bytes.Length - 2))
            .Where(index => bytes[index] == 1 && bytes[index - 1] == 0 && bytes[index - 2] == 0)
            .Select(index => index + 1).ToList();
        var units = starts.Select((first, index) =>
        {
            var end = index + 1 < starts.Count ? starts[index + 1] - 3 : bytes.Length;
            while (end > first && bytes[end - 1] == 0) end--;
            return new byte[] { 0, 0, 0, 1 }.Concat(bytes.Skip(first).Take(end - first)).ToArray();
        }).ToList();
        var configuration = units.Where(unit => (unit[4] & 31) is 7 or 8).SelectMany(unit => unit).ToArray();
        return (configuration, units.Where(unit => (unit[4] & 31) is 1 or 5).Select(unit => (unit, (unit[4] & 31) == 5)).ToList());
    }
}
