/*
 * Writes frames through SharedFrameBuffer into a temporary file and reads the raw file back. Each
 * test disposes the buffer before calling Read, which checks the header and returns the NV12
 * picture: the luma plane, then the interleaved chroma plane at half height.
 */
using System.Buffers.Binary;
using TeltaRia.Desktop;
using TeltaRia.Video;

namespace TeltaRia.Tests;

public sealed class SharedFrameBufferTests : IDisposable
{
    /// <summary>
    /// A fresh directory for each test instance, which Dispose removes whole.
    /// </summary>
    private readonly string path = Path.Combine(Path.GetTempPath(), "teltaria-tests-" + Guid.NewGuid().ToString("N"), "camera.frame");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(path)!, true);

    [Fact]
    public void RotatedFrameIsFittedWithItsColour()
    {
        // A 640x360 full-range frame turned a quarter fills the middle 404 columns of 1280x720.
        var source = new byte[640 * 360 * 3 / 2];
        source.AsSpan(0, 640 * 360).Fill(200);
        source.AsSpan(640 * 360).Fill(90);
        using (var buffer = new SharedFrameBuffer(StreamResolution.Hd720, StreamFrameRate.Fps60, path))
            buffer.WriteNv12(new DecodedVideoFrame(source, 640, 360, 1, 0, 90, VideoColorInfo.Bt709Full));
        var (width, height, color, picture) = Read();
        Assert.Equal((1280, 720, VideoColorInfo.Bt709Full), (width, height, color));
        // Scaled by 720/640, the turned picture spans columns 438 to 841. On the middle row, 436
        // and 846 are black padding, and 440 and 841 carry luma 200.
        Assert.Equal((0, 200, 200, 0), (picture[360 * 1280 + 436], picture[360 * 1280 + 440], picture[360 * 1280 + 841], picture[360 * 1280 + 846]));
        // On chroma plane row 180, byte 0 is neutral 128 padding and byte 640 lies inside the
        // picture with chroma 90.
        Assert.Equal((128, 90), (picture[1280 * 720 + 180 * 1280], picture[1280 * 720 + 180 * 1280 + 640]));
    }

    [Fact]
    public void BitmapIsWrittenAsLimitedRangeBt709()
    {
        using var red = new Bitmap(64, 36);
        using (var graphics = Graphics.FromImage(red)) graphics.Clear(Color.Red);
        using (var buffer = new SharedFrameBuffer(StreamResolution.Sd480, StreamFrameRate.Fps30, path)) buffer.Write(red);
        var (width, height, color, picture) = Read();
        Assert.Equal((854, 480, VideoColorInfo.Bt709Limited), (width, height, color));
        int chroma = 854 * 480 + 120 * 854 + 426;
        // Red in limited-range BT.709 gives Y 63, Cb 102, Cr 240. These are read at the centre
        // luma sample and at its chroma pair on plane row 120, byte 426.
        Assert.Equal((63, 102, 240), (picture[240 * 854 + 427], picture[chroma], picture[chroma + 1]));
    }

    private (int Width, int Height, VideoColorInfo Color, byte[] Picture) Read()
    {
        var file = File.ReadAllBytes(path);
        int width = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(8)), height = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(12));
        Assert.Equal("TRFB", System.Text.Encoding.ASCII.GetString(file, 0, 4));
        Assert.Equal(0, BinaryPrimitives.ReadInt64LittleEndian(file.AsSpan(24)) % 2);
        Assert.Equal(SharedFrameBuffer.HeaderSize + width * height * 3 / 2, file.Length);
        return (width, height, VideoColorInfo.FromChromaStride(BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(20))),
            file.AsSpan(SharedFrameBuffer.HeaderSize).ToArray());
    }
}
