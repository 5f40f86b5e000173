// Stands in for DirectN's Media Foundation attributes, media types, samples, buffers, constants and functions.
using System.Runtime.InteropServices;

namespace DirectN;

public static class MFConstants
{
    public static readonly Guid CLSID_CMSH264DecoderMFT = new("62ce7e72-4c71-4d20-b15d-452831a87d9d");
    public static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_NV12 = new("3231564e-0000-0010-8000-00aa00389b71");
    public static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00aa00389b71");
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid MF_MT_YUV_MATRIX = new("3e23d450-2c75-4d25-a00e-b91670d12327");
    public static readonly Guid MF_MT_VIDEO_NOMINAL_RANGE = new("c21b8ee5-b956-4071-8daf-325edf5cab11");
    public static readonly Guid MF_MT_PAN_SCAN_ENABLED = new("4b7f6bc3-8b13-40b2-a993-abf630b8204e");
    public static readonly Guid MF_MT_PAN_SCAN_APERTURE = new("79614dde-9187-48fb-b8c7-4d52689de649");
    public static readonly Guid MF_MT_MINIMUM_DISPLAY_APERTURE = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    public static readonly Guid MF_MT_GEOMETRIC_APERTURE = new("66758743-7e5f-400d-980a-aa8596c85696");
    public static readonly Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new("fb394f3d-ccf1-42ee-bbb3-f9b845d5681d");
    public const uint MF_SOURCE_READER_ALL_STREAMS = 0xFFFFFFFE;
    public const uint MF_SOURCE_READER_FIRST_VIDEO_STREAM = 0xFFFFFFFC;
    public const uint MF_SOURCE_READERF_ENDOFSTREAM = 0x2;
    public const uint MF_SOURCE_READERF_CURRENTMEDIATYPECHANGED = 0x20;
}

/// <summary>Media Foundation error codes the stand-in returns (mferror.h).</summary>
internal static class MFErrors
{
    internal const uint MF_E_BUFFERTOOSMALL = 0xC00D36B1;
    internal const uint MF_E_INVALIDMEDIATYPE = 0xC00D36B4, MF_E_NOTACCEPTING = 0xC00D36B5, MF_E_NO_MORE_TYPES = 0xC00D36B9;
    internal const uint MF_E_INVALIDTYPE = 0xC00D36BD, MF_E_UNSUPPORTED_BYTESTREAM_TYPE = 0xC00D36C4, MF_E_UNSUPPORTED_TIME_FORMAT = 0xC00D36C5;
    internal const uint MF_E_NO_SAMPLE_TIMESTAMP = 0xC00D36C8, MF_E_NO_SAMPLE_DURATION = 0xC00D36C9, MF_E_ATTRIBUTENOTFOUND = 0xC00D36E6;
    internal const uint MF_E_TOPO_CODEC_NOT_FOUND = 0xC00D5212, MF_E_TRANSFORM_TYPE_NOT_SET = 0xC00D6D60, MF_E_TRANSFORM_STREAM_CHANGE = 0xC00D6D61;
    internal const uint MF_E_TRANSFORM_NEED_MORE_INPUT = 0xC00D6D72;
}

public enum _MFVideoTransferMatrix { MFVideoTransferMatrix_Unknown = 0 }
public enum _MFNominalRange { MFNominalRange_Unknown = 0 }

public interface IMFAttributes
{
    HRESULT GetUINT32(Guid key, out uint value);
    HRESULT GetUINT64(Guid key, out ulong value);
    HRESULT GetGUID(Guid key, out Guid value);
    HRESULT GetBlobSize(Guid key, out uint size);
    HRESULT GetBlob(Guid key, byte[] buffer, int bufferSize, nint blobSize);
    HRESULT SetUINT32(Guid key, uint value);
    HRESULT SetUINT64(Guid key, ulong value);
    HRESULT SetGUID(Guid key, Guid value);
    HRESULT SetBlob(Guid key, byte[] buffer, int bufferSize);
}

public interface IMFMediaType : IMFAttributes;

public interface IMFSample : IMFAttributes
{
    HRESULT GetSampleTime(out long time);
    HRESULT SetSampleTime(long time);
    HRESULT GetSampleDuration(out long duration);
    HRESULT SetSampleDuration(long duration);
    HRESULT AddBuffer(IMFMediaBuffer buffer);
    HRESULT ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
}

public interface IMFMediaBuffer
{
    HRESULT Lock(out IntPtr buffer, out uint maxLength, out uint currentLength);
    HRESULT Unlock();
    HRESULT SetCurrentLength(uint length);
}

/// <summary>An attribute store: typed values by key, MF_E_ATTRIBUTENOTFOUND or MF_E_INVALIDTYPE when absent or of another type.</summary>
internal class MFAttributes : IMFAttributes
{
    private readonly Dictionary<Guid, object> values = [];

    private HRESULT Get<T>(Guid key, out T value)
    {
        var found = values.TryGetValue(key, out var item);
        value = item is T typed ? typed : default!;
        return !found ? MFErrors.MF_E_ATTRIBUTENOTFOUND : item is T ? HRESULTS.S_OK : MFErrors.MF_E_INVALIDTYPE;
    }

    private HRESULT Set(Guid key, object value) { values[key] = value; return HRESULTS.S_OK; }
    public HRESULT GetUINT32(Guid key, out uint value) => Get(key, out value);
    public HRESULT GetUINT64(Guid key, out ulong value) => Get(key, out value);
    public HRESULT GetGUID(Guid key, out Guid value) => Get(key, out value);
    public HRESULT SetUINT32(Guid key, uint value) => Set(key, value);
    public HRESULT SetUINT64(Guid key, ulong value) => Set(key, value);
    public HRESULT SetGUID(Guid key, Guid value) => Set(key, value);
    public HRESULT SetBlob(Guid key, byte[] buffer, int bufferSize) => Set(key, buffer.AsSpan(0, bufferSize).ToArray());

    public HRESULT GetBlobSize(Guid key, out uint size)
    {
        var result = Get<byte[]>(key, out var blob);
        size = (uint)(blob?.Length ?? 0);
        return result;
    }

    /// <summary>
    /// blobSize is ignored and never written. The Media Foundation call stores the blob's size
    /// through that pointer when it is given one.
    /// </summary>
    public HRESULT GetBlob(Guid key, byte[] buffer, int bufferSize, nint blobSize)
    {
        var result = Get<byte[]>(key, out var blob);
        if (result.IsError) return result;
        if (blob.Length > bufferSize) return unchecked((int)0x8007007A); // E_NOT_SUFFICIENT_BUFFER
        blob.CopyTo(buffer, 0);
        return HRESULTS.S_OK;
    }
}

internal sealed class MFMediaType : MFAttributes, IMFMediaType
{
    /// <summary>A video type: major type, subtype, frame size and default stride.</summary>
    internal static MFMediaType Video(Guid subtype, int width, int height, int stride)
    {
        var type = new MFMediaType();
        type.SetGUID(MFConstants.MF_MT_MAJOR_TYPE, MFConstants.MFMediaType_Video);
        type.SetGUID(MFConstants.MF_MT_SUBTYPE, subtype);
        type.SetSize(MFConstants.MF_MT_FRAME_SIZE, (uint)width, (uint)height);
        type.SetUINT32(MFConstants.MF_MT_DEFAULT_STRIDE, (uint)stride);
        return type;
    }
}

internal sealed class MFSample : MFAttributes, IMFSample
{
    private readonly List<IMFMediaBuffer> buffers = [];
    private long? time, duration;

    public HRESULT GetSampleTime(out long value) { value = time ?? 0; return time is null ? MFErrors.MF_E_NO_SAMPLE_TIMESTAMP : HRESULTS.S_OK; }
    public HRESULT SetSampleTime(long value) { time = value; return HRESULTS.S_OK; }
    public HRESULT GetSampleDuration(out long value) { value = duration ?? 0; return duration is null ? MFErrors.MF_E_NO_SAMPLE_DURATION : HRESULTS.S_OK; }
    public HRESULT SetSampleDuration(long value) { duration = value; return HRESULTS.S_OK; }
    /// <summary>
    /// Buffers are only listed here. ConvertToContiguousBuffer below throws through Single when the
    /// sample holds no buffer or several. Media Foundation's call instead copies several buffers
    /// into one new contiguous buffer.
    /// </summary>
    public HRESULT AddBuffer(IMFMediaBuffer buffer) { buffers.Add(buffer); return HRESULTS.S_OK; }

    /// <summary>The project's samples hold one buffer each, which is handed back as it is.</summary>
    public HRESULT ConvertToContiguousBuffer(out IMFMediaBuffer buffer) { buffer = buffers.Single(); return HRESULTS.S_OK; }
}

/// <summary>A managed array, pinned while locked.</summary>
internal sealed class MFMemoryBuffer(uint maxLength) : IMFMediaBuffer
{
    internal readonly byte[] Data = new byte[maxLength];
    private GCHandle pin;
    private int locks;
    private uint current;

    public HRESULT Lock(out IntPtr buffer, out uint maxLength, out uint currentLength)
    {
        if (locks++ == 0) pin = GCHandle.Alloc(Data, GCHandleType.Pinned);
        (buffer, maxLength, currentLength) = (pin.AddrOfPinnedObject(), (uint)Data.Length, current);
        return HRESULTS.S_OK;
    }

    public HRESULT Unlock()
    {
        if (locks == 0) return unchecked((int)0x8000FFFF); // E_UNEXPECTED
        if (--locks == 0) pin.Free();
        return HRESULTS.S_OK;
    }

    public HRESULT SetCurrentLength(uint length)
    {
        if (length > Data.Length) return HRESULTS.E_INVALIDARG;
        current = length;
        return HRESULTS.S_OK;
    }
}

public static class MFExtensions
{
    public static void WithLock(this IComObject<IMFMediaBuffer> buffer, Action<IntPtr, uint, uint> action) =>
        buffer.WithLock((pointer, maximum, current) => { action(pointer, maximum, current); return 0; });

    public static T WithLock<T>(this IComObject<IMFMediaBuffer> buffer, Func<IntPtr, uint, uint, T> func)
    {
        buffer.Object.Lock(out var pointer, out var maximum, out var current).ThrowOnError();
        try { return func(pointer, maximum, current); }
        finally { buffer.Object.Unlock(); }
    }

    public static void SetCurrentLength(this IComObject<IMFMediaBuffer> buffer, uint length) => buffer.Object.SetCurrentLength(length).ThrowOnError();
    public static void AddBuffer(this IComObject<IMFSample> sample, IComObject<IMFMediaBuffer> buffer) => sample.Object.AddBuffer(buffer.Object).ThrowOnError();

    public static IComObject<IMFMediaBuffer> ConvertToContiguousBuffer(this IComObject<IMFSample> sample)
    {
        sample.Object.ConvertToContiguousBuffer(out var buffer).ThrowOnError();
        return new ComObject<IMFMediaBuffer>(buffer);
    }

    /// <summary>Sizes and ratios are packed as MF packs them: the first value in the high 32 bits.</summary>
    public static void SetSize(this IMFAttributes attributes, Guid key, uint width, uint height) => attributes.SetUINT64(key, ((ulong)width << 32) | height).ThrowOnError();
    public static void SetRatio(this IMFAttributes attributes, Guid key, uint numerator, uint denominator) => attributes.SetSize(key, numerator, denominator);

    public static bool TryGetSize(this IMFAttributes attributes, Guid key, out uint width, out uint height)
    {
        var found = attributes.GetUINT64(key, out var packed).IsSuccess;
        (width, height) = ((uint)(packed >> 32), (uint)packed);
        return found;
    }

    public static Guid GetGuid(this IMFAttributes attributes, Guid key)
    {
        attributes.GetGUID(key, out var value).ThrowOnError();
        return value;
    }

    public static int GetInt32(this IMFAttributes attributes, Guid key, int defaultValue) =>
        attributes.GetUINT32(key, out var value).IsSuccess ? unchecked((int)value) : defaultValue;
}

public static class MFFunctions
{
    /// <summary>Quiets FFmpeg's log, as Media Foundation's decoders report nothing on the console.</summary>
    public static HRESULT MFStartup() { FFmpeg.av_log_set_level(-8); return HRESULTS.S_OK; }
    /// <summary>
    /// This does nothing here, while Media Foundation's MFShutdown shuts the platform down.
    /// </summary>
    public static HRESULT MFShutdown() => HRESULTS.S_OK;
    public static IComObject<IMFSample> MFCreateSample() => new ComObject<IMFSample>(new MFSample());
    public static IComObject<IMFMediaBuffer> MFCreateMemoryBuffer(uint maxLength) => new ComObject<IMFMediaBuffer>(new MFMemoryBuffer(maxLength));

    /// <summary>There is no Direct3D device here to share with a decoder.</summary>
    public static IComObject<IMFDXGIDeviceManager> MFCreateDXGIDeviceManager(out uint resetToken) =>
        throw new COMException("Direct3D is not available.", HRESULTS.E_NOTIMPL);

    public static IComObject<IMFByteStream> MFCreateMFByteStreamOnStream(Stream stream) => new ComObject<IMFByteStream>(new MFStreamByteStream(stream));

    /// <summary>
    /// attributes is ignored. The reader always converts the first video stream to RGB32 as if
    /// video processing were enabled. Media Foundation's reader converts YUV video to RGB32 only
    /// when MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING is set.
    /// </summary>
    public static IComObject<IMFSourceReader> MFCreateSourceReaderFromByteStream(IMFByteStream byteStream, IMFAttributes? attributes)
    {
        SourceReader.Create(byteStream, out var reader).ThrowOnError();
        return new ComObject<IMFSourceReader>(reader);
    }
}

public static class Functions
{
    public static HRESULT MFCreateMediaType(out IMFMediaType mediaType) { mediaType = new MFMediaType(); return HRESULTS.S_OK; }
    public static HRESULT MFCreateAttributes(out IMFAttributes attributes, uint initialSize) { attributes = new MFAttributes(); return HRESULTS.S_OK; }

    public static HRESULT MFCreateVirtualCamera(
        __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0001 type,
        __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0002 lifetime,
        __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0003 access,
        string friendlyName,
        string sourceId,
        Guid[]? categories,
        uint categoryCount,
        out IMFVirtualCamera virtualCamera)
    {
        // Every argument is ignored and the call always succeeds. The Windows call registers a
        // camera for the given source and fails where the system does not support virtual cameras.
        virtualCamera = new VirtualCamera();
        return HRESULTS.S_OK;
    }
}
