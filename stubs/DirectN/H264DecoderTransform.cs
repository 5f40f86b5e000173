// Stands in for Media Foundation's H.264 decoder transform (CLSID_CMSH264DecoderMFT), decoding with libavcodec.
namespace DirectN;

public interface IMFTransform
{
    HRESULT GetAttributes(out IMFAttributes attributes);
    HRESULT GetOutputStreamInfo(uint outputStreamId, out _MFT_OUTPUT_STREAM_INFO streamInfo);
    HRESULT GetOutputAvailableType(uint outputStreamId, uint typeIndex, out IMFMediaType type);
    HRESULT SetInputType(uint inputStreamId, IMFMediaType? type, uint flags);
    HRESULT SetOutputType(uint outputStreamId, IMFMediaType? type, uint flags);
    HRESULT GetOutputCurrentType(uint outputStreamId, out IMFMediaType type);
    HRESULT ProcessMessage(_MFT_MESSAGE_TYPE message, nint param);
    HRESULT ProcessInput(uint inputStreamId, IMFSample sample, uint flags);
    HRESULT ProcessOutput(uint flags, uint outputBufferCount, _MFT_OUTPUT_DATA_BUFFER[] outputSamples, out uint status);
}

public enum _MFT_MESSAGE_TYPE
{
    MFT_MESSAGE_COMMAND_FLUSH = 0,
    MFT_MESSAGE_SET_D3D_MANAGER = 2,
    MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000,
    MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001,
    MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002,
    MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003,
}

[Flags] public enum _MFT_OUTPUT_STREAM_INFO_FLAGS { MFT_OUTPUT_STREAM_PROVIDES_SAMPLES = 0x100 }
[Flags] public enum _MFT_OUTPUT_DATA_BUFFER_FLAGS { MFT_OUTPUT_DATA_BUFFER_INCOMPLETE = 0x1000000 }
public struct _MFT_OUTPUT_STREAM_INFO { public uint dwFlags, cbSize; }
public struct _MFT_OUTPUT_DATA_BUFFER { public nint pSample; public uint dwStatus; }

/// <summary>
/// Takes Annex B access units and gives NV12 pictures in samples the caller supplies, the way the
/// Windows decoder does: a stream change before the first picture and whenever the picture format
/// changes (coded size rounded up to 16 with the display area as aperture, stride = coded width),
/// need-more-input when nothing is ready, not-accepting while pictures wait, and each input's time
/// and duration carried to its picture. Undecodable input is accepted and dropped.
/// </summary>
internal sealed unsafe class H264DecoderTransform : IMFTransform, IDisposable
{
    private static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee"); // CODECAPI_AVLowLatencyMode
    private readonly MFAttributes attributes = new();
    private readonly Queue<IntPtr> pictures = new();
    private IMFMediaType? inputType, outputType;
    private Format available, announced;
    private IntPtr context, packet;

    private readonly record struct Format(int CodedWidth, int CodedHeight, int Width, int Height, uint Matrix, uint Range);

    public HRESULT GetAttributes(out IMFAttributes value) { value = attributes; return HRESULTS.S_OK; }

    public HRESULT SetInputType(uint inputStreamId, IMFMediaType? type, uint flags)
    {
        if (type is null || type.GetGuid(MFConstants.MF_MT_SUBTYPE) != MFConstants.MFVideoFormat_H264 || !type.TryGetSize(MFConstants.MF_MT_FRAME_SIZE, out var width, out var height))
            return MFErrors.MF_E_INVALIDMEDIATYPE;
        (inputType, outputType, available) = (type, null, new((int)width, (int)height, (int)width, (int)height, 0, 0));
        return HRESULTS.S_OK;
    }

    /// <summary>
    /// Only index 0 is offered, and it is an NV12 type. SetOutputType here also refuses any other
    /// subtype. The Windows H.264 decoder lists several YUV output subtypes: NV12, YV12, IYUV, I420
    /// and YUY2.
    /// </summary>
    public HRESULT GetOutputAvailableType(uint outputStreamId, uint typeIndex, out IMFMediaType type)
    {
        type = null!;
        if (inputType is null) return MFErrors.MF_E_TRANSFORM_TYPE_NOT_SET;
        if (typeIndex > 0) return MFErrors.MF_E_NO_MORE_TYPES;
        type = Describe(available);
        return HRESULTS.S_OK;
    }

    public HRESULT SetOutputType(uint outputStreamId, IMFMediaType? type, uint flags)
    {
        if (inputType is null) return MFErrors.MF_E_TRANSFORM_TYPE_NOT_SET;
        if (type is null || type.GetGuid(MFConstants.MF_MT_SUBTYPE) != MFConstants.MFVideoFormat_NV12
            || !type.TryGetSize(MFConstants.MF_MT_FRAME_SIZE, out var width, out var height) || width != available.CodedWidth || height != available.CodedHeight)
            return MFErrors.MF_E_INVALIDMEDIATYPE;
        outputType = type;
        return HRESULTS.S_OK;
    }

    public HRESULT GetOutputCurrentType(uint outputStreamId, out IMFMediaType type)
    {
        type = outputType!;
        return outputType is null ? MFErrors.MF_E_TRANSFORM_TYPE_NOT_SET : HRESULTS.S_OK;
    }

    public HRESULT GetOutputStreamInfo(uint outputStreamId, out _MFT_OUTPUT_STREAM_INFO streamInfo)
    {
        // Whole, single, fixed-size samples (flags 1|2|4) of one NV12 picture.
        streamInfo = new() { dwFlags = 7, cbSize = (uint)(available.CodedWidth * available.CodedHeight * 3 / 2) };
        return outputType is null ? MFErrors.MF_E_TRANSFORM_TYPE_NOT_SET : HRESULTS.S_OK;
    }

    /// <summary>
    /// Only a flush does anything here. Every other message returns S_OK and is ignored, including
    /// a Direct3D manager and the end of the stream, so pictures are always copied into caller
    /// samples in system memory. No null packet is ever sent to libavcodec, so pictures it still
    /// holds for reordering are never given out at the end. The Windows decoder gives those
    /// pictures out after a drain command.
    /// </summary>
    public HRESULT ProcessMessage(_MFT_MESSAGE_TYPE message, nint param)
    {
        switch (message)
        {
            case _MFT_MESSAGE_TYPE.MFT_MESSAGE_COMMAND_FLUSH:
                if (context != IntPtr.Zero) FFmpeg.avcodec_flush_buffers(context);
                DropPictures();
                break;
        }
        return HRESULTS.S_OK;
    }

    public HRESULT ProcessInput(uint inputStreamId, IMFSample sample, uint flags)
    {
        if (inputType is null) return MFErrors.MF_E_TRANSFORM_TYPE_NOT_SET;
        if (pictures.Count > 0) return MFErrors.MF_E_NOTACCEPTING;
        if (context == IntPtr.Zero && Open() is { IsError: true } failed) return failed;
        var result = sample.ConvertToContiguousBuffer(out var buffer);
        if (result.IsError) return result;
        buffer.Lock(out var data, out _, out var length).ThrowOnError();
        try
        {
            if (FFmpeg.av_new_packet(packet, (int)length) < 0) return HRESULTS.E_FAIL;
            Buffer.MemoryCopy((void*)data, FFmpeg.PacketData(packet), length, length);
        }
        finally { buffer.Unlock(); }
        FFmpeg.SetPacket(packet, sample.GetSampleTime(out var time).IsSuccess ? time : FFmpeg.NoTime, sample.GetSampleDuration(out var duration).IsSuccess ? duration : 0);
        var sent = FFmpeg.avcodec_send_packet(context, packet);
        FFmpeg.av_packet_unref(packet);
        if (sent < 0 && sent != FFmpeg.ErrorInvalidData) return HRESULTS.E_FAIL;
        Receive();
        return HRESULTS.S_OK;
    }

    public HRESULT ProcessOutput(uint flags, uint outputBufferCount, _MFT_OUTPUT_DATA_BUFFER[] outputSamples, out uint status)
    {
        status = 0;
        if (pictures.Count == 0) return MFErrors.MF_E_TRANSFORM_NEED_MORE_INPUT;
        var picture = pictures.Peek();
        var format = FormatOf(picture);
        if (format != announced)
        {
            // The caller must agree to the new format before the picture is handed over.
            (available, announced, outputType) = (format, format, null);
            return MFErrors.MF_E_TRANSFORM_STREAM_CHANGE;
        }
        if (outputType is null) return MFErrors.MF_E_TRANSFORM_TYPE_NOT_SET;
        if (FFmpeg.PixelFormat(picture) is not (FFmpeg.PixelYuv420 or FFmpeg.PixelYuvj420)) return MFErrors.MF_E_INVALIDMEDIATYPE;
        if (ComPointer.Get<IMFSample>(outputSamples[0].pSample) is not { } sample) return HRESULTS.E_POINTER;
        var result = sample.ConvertToContiguousBuffer(out var buffer);
        if (result.IsError) return result;
        var size = (uint)(format.CodedWidth * format.CodedHeight * 3 / 2);
        buffer.Lock(out var data, out var maximum, out _).ThrowOnError();
        try
        {
            if (maximum < size) return MFErrors.MF_E_BUFFERTOOSMALL;
            WriteNv12(picture, (byte*)data, format);
        }
        finally { buffer.Unlock(); }
        buffer.SetCurrentLength(size);
        if (FFmpeg.Time(picture) is var time and not FFmpeg.NoTime) sample.SetSampleTime(time);
        sample.SetSampleDuration(FFmpeg.Duration(picture));
        pictures.Dequeue();
        FFmpeg.av_frame_free(ref picture);
        outputSamples[0].dwStatus = pictures.Count > 0 ? (uint)_MFT_OUTPUT_DATA_BUFFER_FLAGS.MFT_OUTPUT_DATA_BUFFER_INCOMPLETE : 0;
        return HRESULTS.S_OK;
    }

    private HRESULT Open()
    {
        var codec = FFmpeg.avcodec_find_decoder(FFmpeg.CodecH264);
        context = FFmpeg.avcodec_alloc_context3(codec);
        if (attributes.GetInt32(LowLatencyMode, 0) != 0) FFmpeg.AddFlags(context, FFmpeg.FlagLowDelay);
        packet = FFmpeg.av_packet_alloc();
        if (codec != IntPtr.Zero && FFmpeg.avcodec_open2(context, codec, IntPtr.Zero) >= 0) return HRESULTS.S_OK;
        Dispose();
        return MFErrors.MF_E_TOPO_CODEC_NOT_FOUND;
    }

    private void Receive()
    {
        while (true)
        {
            var frame = FFmpeg.av_frame_alloc();
            if (FFmpeg.avcodec_receive_frame(context, frame) < 0) { FFmpeg.av_frame_free(ref frame); return; }
            pictures.Enqueue(frame);
        }
    }

    /// <summary>Maps FFmpeg's colour space and range codes to MFVideoTransferMatrix and MFNominalRange.</summary>
    private static Format FormatOf(IntPtr picture)
    {
        int width = FFmpeg.Width(picture), height = FFmpeg.Height(picture);
        var matrix = FFmpeg.ColorSpace(picture) switch { 1 => 1u, 5 or 6 => 2u, 7 => 3u, 9 or 10 => 4u, _ => 0u };
        var range = FFmpeg.ColorRange(picture) switch { 1 => 2u, 2 => 1u, _ => FFmpeg.PixelFormat(picture) == FFmpeg.PixelYuvj420 ? 1u : 0u };
        return new((width + 15) & ~15, (height + 15) & ~15, width, height, matrix, range);
    }

    private static IMFMediaType Describe(Format format)
    {
        var type = MFMediaType.Video(MFConstants.MFVideoFormat_NV12, format.CodedWidth, format.CodedHeight, format.CodedWidth);
        if (format.Matrix != 0) type.SetUINT32(MFConstants.MF_MT_YUV_MATRIX, format.Matrix);
        if (format.Range != 0) type.SetUINT32(MFConstants.MF_MT_VIDEO_NOMINAL_RANGE, format.Range);
        if (format.Width == format.CodedWidth && format.Height == format.CodedHeight) return type;
        // MFVideoArea: x and y as 16-bit fraction then 16-bit value, then 32-bit width and height.
        var area = new byte[16];
        BitConverter.GetBytes(format.Width).CopyTo(area, 8);
        BitConverter.GetBytes(format.Height).CopyTo(area, 12);
        type.SetBlob(MFConstants.MF_MT_MINIMUM_DISPLAY_APERTURE, area, area.Length);
        type.SetBlob(MFConstants.MF_MT_GEOMETRIC_APERTURE, area, area.Length);
        return type;
    }

    /// <summary>Copies the planar 4:2:0 picture into NV12: the luma rows, then U and V interleaved.</summary>
    private static void WriteNv12(IntPtr picture, byte* target, Format format)
    {
        byte** planes = FFmpeg.Planes(picture);
        int* strides = FFmpeg.Strides(picture);
        int stride = format.CodedWidth;
        for (var y = 0; y < format.Height; y++)
            Buffer.MemoryCopy(planes[0] + y * strides[0], target + y * stride, format.Width, format.Width);
        var chroma = target + stride * format.CodedHeight;
        for (var y = 0; y < format.Height / 2; y++)
        {
            byte* u = planes[1] + y * strides[1], v = planes[2] + y * strides[2], row = chroma + y * stride;
            for (var x = 0; x < format.Width / 2; x++) { row[2 * x] = u[x]; row[2 * x + 1] = v[x]; }
        }
    }

    private void DropPictures()
    {
        while (pictures.Count > 0) { var picture = pictures.Dequeue(); FFmpeg.av_frame_free(ref picture); }
    }

    public void Dispose()
    {
        DropPictures();
        if (packet != IntPtr.Zero) FFmpeg.av_packet_free(ref packet);
        if (context != IntPtr.Zero) FFmpeg.avcodec_free_context(ref context);
    }
}
