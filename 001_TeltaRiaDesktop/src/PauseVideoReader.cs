using System.Drawing.Imaging;
using DirectN;

namespace TeltaRia.Desktop;

/// <summary>
/// Reads a video file's frames in order as 32-bit bitmaps through the Media Foundation source
/// reader, which converts them to RGB32. Times are in 100 ns units from the start of the video.
/// </summary>
internal sealed class PauseVideoReader : IDisposable
{
    private const uint VideoStream = MFConstants.MF_SOURCE_READER_FIRST_VIDEO_STREAM;
    private readonly IDisposable mediaFoundationLifetime = MediaFoundationRuntime.Acquire();
    private readonly IComObject<IMFSourceReader> reader;
    private int width;
    private int height;
    private int stride;

    public PauseVideoReader(byte[] fileBytes)
    {
        try
        {
            using var stream = MFFunctions.MFCreateMFByteStreamOnStream(new MemoryStream(fileBytes, writable: false));
            // Video processing lets the reader convert whatever the file holds to RGB32.
            Functions.MFCreateAttributes(out var attributes, 1).ThrowOnError();
            attributes.SetUINT32(MFConstants.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1).ThrowOnError();
            reader = MFFunctions.MFCreateSourceReaderFromByteStream(stream.Object, attributes);
            reader.Object.SetStreamSelection(MFConstants.MF_SOURCE_READER_ALL_STREAMS, false).ThrowOnError();
            reader.Object.SetStreamSelection(VideoStream, true).ThrowOnError();
            Functions.MFCreateMediaType(out var type).ThrowOnError();
            type.SetGUID(MFConstants.MF_MT_MAJOR_TYPE, MFConstants.MFMediaType_Video).ThrowOnError();
            type.SetGUID(MFConstants.MF_MT_SUBTYPE, MFConstants.MFVideoFormat_RGB32).ThrowOnError();
            reader.Object.SetCurrentMediaType(VideoStream, 0, type).ThrowOnError();
            ReadFormat();
        }
        catch
        {
            reader?.Dispose();
            mediaFoundationLifetime.Dispose();
            throw;
        }
    }

    private void ReadFormat()
    {
        reader.Object.GetCurrentMediaType(VideoStream, out var type).ThrowOnError();
        if (!type.TryGetSize(MFConstants.MF_MT_FRAME_SIZE, out var frameWidth, out var frameHeight) || frameWidth == 0 || frameHeight == 0)
            throw new InvalidDataException("The selected video has no frame size.");
        (width, height) = (checked((int)frameWidth), checked((int)frameHeight));
        stride = type.GetInt32(MFConstants.MF_MT_DEFAULT_STRIDE, width * 4);
    }

    /// <summary>Returns the next frame, or no frame with EndOfStream set once the video is over.</summary>
    public (Bitmap? Frame, long Start, long Duration, bool EndOfStream) Read()
    {
        reader.Object.ReadSample(VideoStream, 0, out _, out var flags, out var start, out var sample).ThrowOnError();
        if ((flags & MFConstants.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED) != 0) ReadFormat();
        var end = (flags & MFConstants.MF_SOURCE_READERF_ENDOFSTREAM) != 0;
        if (sample is null) return (null, start, 0, end);
        using var owned = new ComObject<IMFSample>(sample);
        // A sample without a duration reports 0, which the player treats as a default length.
        sample.GetSampleDuration(out var duration);
        using var buffer = owned.ConvertToContiguousBuffer();
        return (buffer.WithLock((pointer, _, length) => ToBitmap(pointer, length)), start, duration, end);
    }

    /// <summary>A negative stride means the rows are stored bottom-up.</summary>
    private unsafe Bitmap ToBitmap(IntPtr pixels, uint length)
    {
        if (length < (long)Math.Abs(stride) * height) throw new InvalidDataException("The video frame is incomplete.");
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        var target = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (var row = 0; row < height; row++)
                Buffer.MemoryCopy((void*)(pixels + (stride > 0 ? row : height - 1 - row) * Math.Abs(stride)),
                    (void*)(target.Scan0 + row * target.Stride), width * 4, width * 4);
        }
        finally { bitmap.UnlockBits(target); }
        return bitmap;
    }

    /// <summary>Starts again from the first frame.</summary>
    public void Rewind() => reader.Object.SetCurrentPosition(Guid.Empty, new PropVariant(0L)).ThrowOnError();

    public void Dispose()
    {
        reader.Dispose();
        mediaFoundationLifetime.Dispose();
    }
}
