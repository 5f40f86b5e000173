using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

/// <summary>
/// The frame file that the virtual camera reads: a 64-byte header, then the latest picture as NV12
/// at the output size, fitted with its rotation and letterboxed. Header, little-endian: "TRFB",
/// u32 version 1, i32 width, i32 height, i32 frame rate, i32 chroma stride packed with the colour
/// (VideoColorInfo.PackChromaStride), i64 sequence, i64 UTC ticks of the last write, zeros. The
/// sequence is odd while a picture is being written; a reader keeps a copy taken between two equal
/// even sequences.
/// </summary>
internal sealed class SharedFrameBuffer : IDisposable
{
    internal const int HeaderSize = 64;
    private const int SequenceOffset = 24;

    public static string DirectoryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TeltaRia");
    public static string FilePath { get; } = Path.Combine(DirectoryPath, "camera.frame");

    private readonly object gate = new();
    private readonly FileStream file;
    private readonly Nv12Resampler resampler = new();
    private readonly byte[] header = new byte[HeaderSize];
    private readonly byte[] picture;
    private readonly int width, height;
    private byte[] converted = [];
    private long sequence;

    public SharedFrameBuffer(StreamResolution resolution, StreamFrameRate frameRate, string path)
    {
        (width, height) = (resolution.Dimensions().Width, resolution.Dimensions().Height);
        picture = new byte[width * height * 3 / 2];
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, 1);
        "TRFB"u8.CopyTo(header);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), width);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), height);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), (int)frameRate);
        // Until the first picture the camera shows black.
        picture.AsSpan(0, width * height).Fill(16);
        picture.AsSpan(width * height).Fill(128);
        lock (gate) Publish(VideoColorInfo.Bt709Limited);
    }

    public void WriteNv12(DecodedVideoFrame frame)
    {
        var color = frame.ColorInfo.Resolve();
        lock (gate)
        {
            resampler.ResizeToFit(frame.Nv12, frame.Width, frame.Height, picture, width, height,
                frame.RotationDegrees, color.NominalRange == 1 ? (byte)0 : (byte)16);
            Publish(color);
        }
    }

    /// <summary>Converts the bitmap to BT.709 limited-range NV12 (odd edges trimmed) and fits it.</summary>
    // It reads the pixels without drawing (unlike BackgroundCompositor.FromBitmap): callers on worker
    // threads would otherwise draw with GDI+ beside the UI's text drawing, which corrupts libgdiplus's heap under Mono.
    public void Write(Bitmap bitmap)
    {
        int w = bitmap.Width & ~1, h = bitmap.Height & ~1;
        var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var pixels = new byte[w * 4 * h];
        try
        {
            for (int y = 0; y < h; y++) Marshal.Copy(data.Scan0 + y * data.Stride, pixels, y * w * 4, w * 4);
        }
        finally { bitmap.UnlockBits(data); }
        lock (gate)
        {
            if (converted.Length != w * h * 3 / 2) converted = new byte[w * h * 3 / 2];
            for (int y = 0; y < h; y += 2)
                for (int x = 0; x < w; x += 2)
                {
                    int blue = 0, green = 0, red = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        int index = (y + i / 2) * w + x + i % 2, offset = index * 4;
                        blue += pixels[offset]; green += pixels[offset + 1]; red += pixels[offset + 2];
                        // BT.709 luma, scaled to 16..235.
                        converted[index] = (byte)Math.Round(16 + (0.2126 * pixels[offset + 2] + 0.7152 * pixels[offset + 1]
                            + 0.0722 * pixels[offset]) * 219 / 255);
                    }
                    // Chroma from the 2x2 sums: Cb = (B - Y) / 1.8556, Cr = (R - Y) / 1.5748, scaled to 224 steps.
                    double luma = (0.2126 * red + 0.7152 * green + 0.0722 * blue) / 4;
                    int uv = w * h + y / 2 * w + x;
                    converted[uv] = (byte)Math.Clamp((int)Math.Round(128 + (blue / 4.0 - luma) / 1.8556 * 224 / 255), 16, 240);
                    converted[uv + 1] = (byte)Math.Clamp((int)Math.Round(128 + (red / 4.0 - luma) / 1.5748 * 224 / 255), 16, 240);
                }
            resampler.ResizeToFit(converted, w, h, picture, width, height);
            Publish(VideoColorInfo.Bt709Limited);
        }
    }

    private void Publish(VideoColorInfo color)
    {
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(SequenceOffset), ++sequence);
        file.Position = 0;
        file.Write(header, 0, HeaderSize);
        file.Write(picture, 0, picture.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), color.PackChromaStride(width));
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(SequenceOffset), ++sequence);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(32), DateTime.UtcNow.Ticks);
        file.Position = 0;
        file.Write(header, 0, HeaderSize);
    }

    public void Dispose()
    {
        lock (gate) file.Dispose();
    }
}
