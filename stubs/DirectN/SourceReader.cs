// Stands in for Media Foundation's byte stream and source reader (IMFByteStream, IMFSourceReader), reading with libavformat and libavcodec.
namespace DirectN;

public interface IMFByteStream
{
    HRESULT Read(IntPtr buffer, uint count, out uint read);
    HRESULT GetLength(out ulong length);
    HRESULT GetCurrentPosition(out ulong position);
    HRESULT SetCurrentPosition(ulong position);
}

public interface IMFSourceReader
{
    HRESULT SetStreamSelection(uint streamIndex, bool selected);
    HRESULT SetCurrentMediaType(uint streamIndex, nint reserved, IMFMediaType mediaType);
    HRESULT GetCurrentMediaType(uint streamIndex, out IMFMediaType mediaType);
    HRESULT ReadSample(uint streamIndex, uint controlFlags, out uint actualStreamIndex, out uint streamFlags, out long timestamp, out IMFSample? sample);
    HRESULT SetCurrentPosition(Guid timeFormat, PropVariant position);
}

/// <summary>A PROPVARIANT holding one value (a position is a long in 100 ns units).</summary>
public sealed class PropVariant(object? value)
{
    public object? Value { get; } = value;
}

internal sealed class MFStreamByteStream(Stream stream) : IMFByteStream
{
    public unsafe HRESULT Read(IntPtr buffer, uint count, out uint read)
    {
        read = (uint)stream.Read(new Span<byte>((void*)buffer, (int)count));
        return HRESULTS.S_OK;
    }

    public HRESULT GetLength(out ulong length) { length = (ulong)stream.Length; return HRESULTS.S_OK; }
    public HRESULT GetCurrentPosition(out ulong position) { position = (ulong)stream.Position; return HRESULTS.S_OK; }
    public HRESULT SetCurrentPosition(ulong position) { stream.Position = (long)position; return HRESULTS.S_OK; }
}

/// <summary>
/// Reads the first video stream of a byte stream, which the project names as
/// MF_SOURCE_READER_FIRST_VIDEO_STREAM with video processing enabled. Its only output type is RGB32
/// (BGRX, top-down, stride width * 4); sample times are 100 ns from the stream's start.
/// </summary>
internal sealed unsafe class SourceReader : IMFSourceReader, IDisposable
{
    private static readonly FFmpeg.Rational Ticks = new(1, 10_000_000);
    private readonly IMFByteStream stream;
    private readonly FFmpeg.ReadCallback read;
    private readonly FFmpeg.SeekCallback seek;
    private IntPtr io, format, codec, packet, frame, scaler;
    private int index, width, height;
    private FFmpeg.Rational timeBase;
    private long start;
    private IMFMediaType? output;

    private SourceReader(IMFByteStream stream) => (this.stream, read, seek) = (stream, Read, Seek);

    internal static HRESULT Create(IMFByteStream stream, out IMFSourceReader reader)
    {
        var created = new SourceReader(stream);
        reader = created;
        if (created.Open()) return HRESULTS.S_OK;
        created.Dispose();
        return MFErrors.MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }

    private bool Open()
    {
        io = FFmpeg.avio_alloc_context(FFmpeg.av_malloc((UIntPtr)65536), 65536, 0, IntPtr.Zero, read, IntPtr.Zero, seek);
        format = FFmpeg.avformat_alloc_context();
        FFmpeg.SetIo(format, io);
        if (FFmpeg.avformat_open_input(ref format, null, IntPtr.Zero, IntPtr.Zero) < 0 || FFmpeg.avformat_find_stream_info(format, IntPtr.Zero) < 0) return false;
        index = FFmpeg.av_find_best_stream(format, FFmpeg.MediaVideo, -1, -1, out var decoder, 0);
        if (index < 0) return false;
        var video = FFmpeg.Stream(format, index);
        (timeBase, start) = (FFmpeg.TimeBase(video), FFmpeg.StartTime(video) is var time and not FFmpeg.NoTime ? time : 0);
        (width, height) = FFmpeg.Size(FFmpeg.Parameters(video));
        codec = FFmpeg.avcodec_alloc_context3(decoder);
        packet = FFmpeg.av_packet_alloc();
        frame = FFmpeg.av_frame_alloc();
        return FFmpeg.avcodec_parameters_to_context(codec, FFmpeg.Parameters(video)) >= 0 && FFmpeg.avcodec_open2(codec, decoder, IntPtr.Zero) >= 0;
    }

    /// <summary>
    /// Selection is ignored and always succeeds, and only the video stream found when opening is
    /// ever read. Media Foundation's reader reads whichever streams are selected.
    /// </summary>
    public HRESULT SetStreamSelection(uint streamIndex, bool selected) => HRESULTS.S_OK;

    public HRESULT SetCurrentMediaType(uint streamIndex, nint reserved, IMFMediaType mediaType)
    {
        // Only the subtype is looked at, and streamIndex is ignored. The type that is set is built
        // from the stream's own size. Any other subtype is refused here, such as the NV12 that
        // Media Foundation's reader gives from an H.264 stream.
        if (mediaType.GetGuid(MFConstants.MF_MT_SUBTYPE) != MFConstants.MFVideoFormat_RGB32) return MFErrors.MF_E_INVALIDMEDIATYPE;
        output = Describe();
        return HRESULTS.S_OK;
    }

    /// <summary>
    /// Before SetCurrentMediaType this fails. Media Foundation's reader already reports the
    /// stream's native type at that point.
    /// </summary>
    public HRESULT GetCurrentMediaType(uint streamIndex, out IMFMediaType mediaType)
    {
        mediaType = output!;
        return output is null ? MFErrors.MF_E_INVALIDMEDIATYPE : HRESULTS.S_OK;
    }

    /// <summary>
    /// streamIndex and controlFlags are ignored, and actualStreamIndex is always 0. Media
    /// Foundation's reader reports the index of the stream the sample came from.
    /// </summary>
    public HRESULT ReadSample(uint streamIndex, uint controlFlags, out uint actualStreamIndex, out uint streamFlags, out long timestamp, out IMFSample? sample)
    {
        (actualStreamIndex, streamFlags, timestamp, sample) = (0, 0, 0, null);
        if (output is null) return MFErrors.MF_E_INVALIDMEDIATYPE;
        while (true)
        {
            var received = FFmpeg.avcodec_receive_frame(codec, frame);
            if (received == FFmpeg.ErrorEof) { streamFlags = MFConstants.MF_SOURCE_READERF_ENDOFSTREAM; return HRESULTS.S_OK; }
            if (received == 0) break;
            if (received != FFmpeg.ErrorAgain) return HRESULTS.E_FAIL;
            // At the end of the file (or a read error) the decoder gives up the pictures it holds.
            if (FFmpeg.av_read_frame(format, packet) < 0) { FFmpeg.avcodec_send_packet(codec, IntPtr.Zero); continue; }
            // A packet the decoder refuses is dropped, as a damaged frame would be.
            if (FFmpeg.PacketStream(packet) == index) FFmpeg.avcodec_send_packet(codec, packet);
            FFmpeg.av_packet_unref(packet);
        }
        try
        {
            if ((FFmpeg.Width(frame), FFmpeg.Height(frame)) != (width, height))
            {
                (width, height) = (FFmpeg.Width(frame), FFmpeg.Height(frame));
                output = Describe();
                streamFlags |= MFConstants.MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED;
            }
            var picture = new MFMemoryBuffer((uint)(width * 4 * height));
            scaler = FFmpeg.sws_getCachedContext(scaler, width, height, FFmpeg.PixelFormat(frame), width, height, FFmpeg.PixelBgr0, 2, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (scaler == IntPtr.Zero) return MFErrors.MF_E_INVALIDMEDIATYPE;
            fixed (byte* pixels = picture.Data)
            {
                var stride = width * 4;
                FFmpeg.sws_scale(scaler, FFmpeg.Planes(frame), FFmpeg.Strides(frame), 0, height, &pixels, &stride);
            }
            picture.SetCurrentLength((uint)picture.Data.Length);
            var result = new MFSample();
            result.AddBuffer(picture);
            timestamp = FFmpeg.av_rescale_q(FFmpeg.Time(frame) - start, timeBase, Ticks);
            result.SetSampleTime(timestamp);
            result.SetSampleDuration(FFmpeg.av_rescale_q(FFmpeg.Duration(frame), timeBase, Ticks));
            sample = result;
            return HRESULTS.S_OK;
        }
        finally { FFmpeg.av_frame_unref(frame); }
    }

    /// <summary>Positions are in 100 ns units (GUID_NULL); reading resumes at the key frame before.</summary>
    public HRESULT SetCurrentPosition(Guid timeFormat, PropVariant position)
    {
        if (timeFormat != Guid.Empty || position.Value is not long ticks) return MFErrors.MF_E_UNSUPPORTED_TIME_FORMAT;
        if (FFmpeg.av_seek_frame(format, index, start + FFmpeg.av_rescale_q(ticks, Ticks, timeBase), 1) < 0) return HRESULTS.E_FAIL;
        FFmpeg.avcodec_flush_buffers(codec);
        return HRESULTS.S_OK;
    }

    private IMFMediaType Describe() => MFMediaType.Video(MFConstants.MFVideoFormat_RGB32, width, height, width * 4);

    private int Read(IntPtr opaque, IntPtr buffer, int size) =>
        stream.Read(buffer, (uint)size, out var count).IsError ? -5 : count == 0 ? FFmpeg.ErrorEof : (int)count; // -5: AVERROR(EIO)

    private long Seek(IntPtr opaque, long offset, int whence)
    {
        stream.GetLength(out var length);
        stream.GetCurrentPosition(out var position);
        if ((whence & FFmpeg.SeekSize) != 0) return (long)length;
        var target = (whence & ~FFmpeg.SeekForce) switch { 0 => offset, 1 => (long)position + offset, 2 => (long)length + offset, _ => -1 };
        return target < 0 || stream.SetCurrentPosition((ulong)target).IsError ? -22 : target; // -22: AVERROR(EINVAL)
    }

    public void Dispose()
    {
        if (scaler != IntPtr.Zero) FFmpeg.sws_freeContext(scaler);
        if (frame != IntPtr.Zero) FFmpeg.av_frame_free(ref frame);
        if (packet != IntPtr.Zero) FFmpeg.av_packet_free(ref packet);
        if (codec != IntPtr.Zero) FFmpeg.avcodec_free_context(ref codec);
        if (format != IntPtr.Zero) FFmpeg.avformat_close_input(ref format);
        if (io == IntPtr.Zero) return;
        FFmpeg.av_free(FFmpeg.IoBuffer(io));
        FFmpeg.avio_context_free(ref io);
    }
}
