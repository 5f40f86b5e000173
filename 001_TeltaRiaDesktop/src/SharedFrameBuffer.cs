using System.Buffers.Binary;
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
        Publish(VideoColorInfo.Bt709Limited);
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

    /// <summary>Converts the bitmap to BT.709 limited-range NV12 and fits it.</summary>
    public void Write(Bitmap bitmap) => WriteNv12(BackgroundCompositor.FromBitmap(bitmap, 0, 0, VideoColorInfo.Bt709Limited));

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
