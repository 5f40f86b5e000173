/*
 * Decodes H.264 access units into tightly packed NV12 byte arrays using the Windows Media
 * Foundation H.264 transform, optionally backed by a hardware D3D11 device. The constructor
 * creates and configures the transform and then signals the start of streaming. If input or output
 * setup fails while a hardware device is attached, it rebuilds everything in software. Decode
 * prepends codec configuration to key frames, submits one sample and drains any ready output. It
 * matches each output to queued capture metadata by timestamp. A process-wide reference count
 * keeps Media Foundation started while any decoder holds a lease.
 */
using System.Buffers.Binary;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;
using DirectN;
using Device = DirectN.ID3D11Device;
using DeviceManager = DirectN.IMFDXGIDeviceManager;
using MediaBuffer = DirectN.IMFMediaBuffer;
using MediaType = DirectN.IMFMediaType;
using Sample = DirectN.IMFSample;
using Transform = DirectN.IMFTransform;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

/// <summary>
/// Has no locking of its own: Decode, Reset and Dispose all share the transform, the layout fields
/// and the metadata queue.
/// </summary>
internal sealed class MediaFoundationH264Decoder : IH264FrameDecoder
{
    /// <summary>
    /// Decode throws H264DecoderStalledException when enqueuing pushes the queue past this count,
    /// which happens on the 121st unmatched entry.
    /// </summary>
    private const int MaxPendingMetadata = 120;
    private static readonly Guid LowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    /// <summary>
    /// Caller data for one submitted access unit. Known is false when an output could not be
    /// matched by exact timestamp, so the values are a best guess.
    /// </summary>
    private readonly record struct FrameMetadata(
        long Sequence,
        long CapturedAtNanos,
        int RotationDegrees,
        bool Known = true);

    private ComObject<Transform> decoder;
    private IComObject<Device>? d3dDevice;
    private IComObject<DeviceManager>? dxgiDeviceManager;
    private readonly Queue<FrameMetadata> pendingMetadata = new();
    private readonly int frameRate;
    /// <summary>
    /// Byte size of an NV12 frame at the requested size: luma is width*height and chroma adds half
    /// of that. For 1920x1080 this is 3,110,400 bytes. It serves as a floor for output buffer
    /// sizes.
    /// </summary>
    private readonly int expectedLength;
    private readonly byte[] codecConfiguration;
    private readonly IDisposable mediaFoundationLifetime;
    /// <summary>
    /// Starts as the requested size but is replaced by the display aperture size each time NV12
    /// output is configured, so emitted frames report the cropped size.
    /// </summary>
    private int width;
    private int height;
    /// <summary>
    /// Decoder storage layout. The coded size can exceed the display area, and the stride can
    /// exceed the coded width.
    /// </summary>
    private int outputStride;
    private int codedWidth;
    private int codedHeight;
    private Rectangle displayArea;
    private bool nv12OutputConfigured;
    private bool disposed;
    private VideoColorInfo colorInfo = VideoColorInfo.Bt709Limited;

    public MediaFoundationH264Decoder(
        int width,
        int height,
        int frameRate,
        byte[] codecConfiguration,
        bool preferHardware = true)
    {
        // Accepts sizes from 2x2 up to 3840x2160.
        if (width < 2 || width > 3840 || height < 2 || height > 2160)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        // NV12 chroma is subsampled 2x2, so odd sizes cannot map to whole chroma samples.
        if ((width & 1) != 0 || (height & 1) != 0)
        {
            throw new InvalidDataException("H.264 dimensions must be even for NV12 output.");
        }

        this.width = width;
        this.height = height;
        this.frameRate = frameRate;
        // Copied so later changes to the caller's array do not alter what is prepended to key
        // frames.
        this.codecConfiguration = codecConfiguration.ToArray();
        expectedLength = checked(width * height * 3) / 2;
        // Takes a shared Media Foundation lease. The catch below returns it, with the transform and
        // any device, if construction fails, because Dispose never runs on a half-built object.
        mediaFoundationLifetime = MediaFoundationRuntime.Acquire();
        try
        {
            decoder = CreateDecoder();
            // Applied to each new transform; the software fallback below repeats it because a
            // fresh transform has none of the earlier attributes.
            ConfigureLowLatency();
            if (preferHardware)
            {
                // Swallows its own failures and leaves dxgiDeviceManager null, so the decoder then
                // runs in software.
                ConfigureHardwareDecoding();
            }
            try
            {
                ConfigureInput();
                ConfigureNv12Output();
            }
            catch when (dxgiDeviceManager is not null)
            {
                // Reached only when a hardware device was attached. The failed transform and
                // device are released, and a software transform is configured from scratch. A
                // second failure goes to the outer catch.
                decoder.Dispose();
                DisposeHardwareDecoding();
                decoder = CreateDecoder();
                ConfigureLowLatency();
                ConfigureInput();
                ConfigureNv12Output();
            }
            // Streaming notices must follow input and output type configuration.
            decoder.Object.ProcessMessage(_MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, 0)
                .ThrowOnError();
            decoder.Object.ProcessMessage(_MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0)
                .ThrowOnError();
        }
        catch
        {
            // decoder can still be null here if the first CreateDecoder call threw.
            decoder?.Dispose();
            DisposeHardwareDecoding();
            mediaFoundationLifetime.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Activates the Microsoft H.264 decoder transform by CLSID and wraps it so that Dispose
    /// releases it.
    /// </summary>
    private static ComObject<Transform> CreateDecoder()
    {
        var decoderType = ComClasses.GetTypeFromCLSID(DirectN.MFConstants.CLSID_CMSH264DecoderMFT)!;
        return new ComObject<Transform>((Transform)Activator.CreateInstance(decoderType)!, true);
    }

    /// <summary>
    /// Flushing discards input and output held by the transform. The metadata queue is cleared with
    /// it so stale entries cannot match later frames. Start-of-stream is then sent again.
    /// </summary>
    public void Reset()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        decoder.Object.ProcessMessage(_MFT_MESSAGE_TYPE.MFT_MESSAGE_COMMAND_FLUSH, 0).ThrowOnError();
        pendingMetadata.Clear();
        decoder.Object.ProcessMessage(_MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_START_OF_STREAM, 0)
            .ThrowOnError();
    }

    /// <summary>
    /// Returns zero or more frames, which may belong to earlier access units. The arguments are
    /// used as fallback metadata when nothing queued matches.
    /// </summary>
    public IReadOnlyList<DecodedVideoFrame> Decode(
        byte[] accessUnit,
        long sequence,
        long capturedAtNanos,
        int rotationDegrees,
        bool keyFrame)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var input = accessUnit;
        // Key frames carry the codec configuration in front. For example, 30 configuration bytes
        // plus a 5,000-byte unit give a 5,030-byte input.
        if (keyFrame && codecConfiguration.Length != 0)
        {
            input = GC.AllocateUninitializedArray<byte>(
                codecConfiguration.Length + accessUnit.Length);
            Buffer.BlockCopy(codecConfiguration, 0, input, 0, codecConfiguration.Length);
            Buffer.BlockCopy(accessUnit, 0, input, codecConfiguration.Length, accessUnit.Length);
        }

        var frames = new List<DecodedVideoFrame>(2);
        var attempts = 0;
        const uint MfNotAccepting = 0xC00D36B5;
        while (true)
        {
            // Times are in 100 ns units. Capture nanoseconds are divided by 100, and the duration
            // is 10,000,000 / frameRate, so 30 fps gives 333,333.
            var submitted = Submit(
                input,
                capturedAtNanos / 100L,
                10_000_000L / frameRate,
                keyFrame);
            // On MfNotAccepting, ready output is drained and the submission is retried. Decode
            // throws if a drain yields nothing or on the fifth rejection, so Submit runs at most
            // five times.
            if (submitted.Value != unchecked((int)MfNotAccepting))
            {
                submitted.ThrowOnError();
                break;
            }

            var drained = ReadAvailableOutput(sequence, capturedAtNanos, rotationDegrees);
            if (drained.Count == 0 || ++attempts > 4)
            {
                throw new InvalidDataException(
                    "The Windows H.264 decoder would not accept the next frame.");
            }
            frames.AddRange(drained);
        }
        // Enqueued only after the transform accepts the input, so the queue order follows
        // submission order, which TakeMetadata relies on.
        pendingMetadata.Enqueue(new FrameMetadata(
            sequence,
            capturedAtNanos,
            rotationDegrees));
        if (pendingMetadata.Count > MaxPendingMetadata)
        {
            throw new H264DecoderStalledException(
                "The H.264 decoder stopped producing frames.");
        }
        // Output ready right after this submission is collected too. When nothing matches, the
        // current arguments stand in as the fallback.
        frames.AddRange(ReadAvailableOutput(sequence, capturedAtNanos, rotationDegrees));
        return frames;
    }

    /// <summary>
    /// Returns the ProcessInput result without throwing so Decode can detect the not-accepting case
    /// itself. Setup failures before that call do throw.
    /// </summary>
    private HRESULT Submit(
        byte[] data,
        long sampleTime,
        long sampleDuration,
        bool keyFrame)
    {
        using var sample = MFFunctions.MFCreateSample()!;
        using var buffer = MFFunctions.MFCreateMemoryBuffer((uint)data.Length)!;
        buffer.WithLock((pointer, maximum, _) =>
        {
            if (maximum < data.Length)
            {
                throw new InvalidDataException("The H.264 input buffer was too small.");
            }
            Marshal.Copy(data, 0, pointer, data.Length);
        });
        // A new memory buffer's current length starts at zero, so it must be set to tell the
        // transform how many bytes are valid.
        buffer.SetCurrentLength((uint)data.Length);
        sample.AddBuffer(buffer);
        var timestamp = sample.Object.SetSampleTime(sampleTime);
        timestamp.ThrowOnError();
        var duration = sample.Object.SetSampleDuration(sampleDuration);
        duration.ThrowOnError();
        if (keyFrame)
        {
            // Marks key frames as clean points so the transform can start decoding from them.
            var clean = sample.Object.SetUINT32(
                DirectN.MFConstants.MFSampleExtension_CleanPoint,
                1);
            clean.ThrowOnError();
        }
        return decoder.Object.ProcessInput(0, sample.Object, 0);
    }

    /// <summary>
    /// Declares H.264 video at the requested size with a frameRate/1 frame rate and square pixels.
    /// The media type is released even if a setter fails.
    /// </summary>
    private void ConfigureInput()
    {
        DirectN.Functions.MFCreateMediaType(out var type).ThrowOnError();
        try
        {
            type.SetGUID(
                    DirectN.MFConstants.MF_MT_MAJOR_TYPE,
                    DirectN.MFConstants.MFMediaType_Video)
                .ThrowOnError();
            type.SetGUID(
                    DirectN.MFConstants.MF_MT_SUBTYPE,
                    DirectN.MFConstants.MFVideoFormat_H264)
                .ThrowOnError();
            type.SetSize(DirectN.MFConstants.MF_MT_FRAME_SIZE, (uint)width, (uint)height);
            type.SetRatio(DirectN.MFConstants.MF_MT_FRAME_RATE, (uint)frameRate, 1);
            type.SetRatio(DirectN.MFConstants.MF_MT_PIXEL_ASPECT_RATIO, 1, 1);
            decoder.Object.SetInputType(0, type, 0).ThrowOnError();
        }
        finally
        {
            if (Marshal.IsComObject(type)) Marshal.ReleaseComObject(type);
        }
    }

    /// <summary>
    /// Sets the LowLatencyMode attribute on the transform's attribute store and releases the store
    /// afterwards.
    /// </summary>
    private void ConfigureLowLatency()
    {
        decoder.Object.GetAttributes(out var attributes).ThrowOnError();
        try
        {
            attributes.SetUINT32(LowLatencyMode, 1).ThrowOnError();
        }
        finally
        {
            if (Marshal.IsComObject(attributes)) Marshal.ReleaseComObject(attributes);
        }
    }

    /// <summary>
    /// Creates a hardware D3D11 device with video support and turns on multithread protection. It
    /// then shares the device through a DXGI device manager and hands that manager to the
    /// transform. Any failure releases what was built.
    /// </summary>
    private void ConfigureHardwareDecoding()
    {
        try
        {
            var flags = DirectN.D3D11_CREATE_DEVICE_FLAG.D3D11_CREATE_DEVICE_VIDEO_SUPPORT;
            d3dDevice = DirectN.D3D11Functions.D3D11CreateDevice(
                null,
                DirectN.D3D_DRIVER_TYPE.D3D_DRIVER_TYPE_HARDWARE,
                flags,
                null,
                7);
            if (d3dDevice.Object is not DirectN.ID3D10Multithread multithread)
            {
                throw new NotSupportedException(
                    "The display driver does not expose D3D multithread protection.");
            }
            multithread.SetMultithreadProtected(true);
            dxgiDeviceManager = MFFunctions.MFCreateDXGIDeviceManager(out var resetToken);
            dxgiDeviceManager.Object.ResetDevice(d3dDevice.Object, resetToken).ThrowOnError();

            // The raw manager pointer is valid only inside this callback, which is why the message
            // is sent from within it.
            dxgiDeviceManager.WithComPointer(pointer => decoder.Object.ProcessMessage(
                _MFT_MESSAGE_TYPE.MFT_MESSAGE_SET_D3D_MANAGER,
                pointer).ThrowOnError());
        }
        catch
        {
            DisposeHardwareDecoding();
        }
    }

    /// <summary>
    /// Safe to call repeatedly because both fields are nulled; the manager is released before the
    /// device.
    /// </summary>
    private void DisposeHardwareDecoding()
    {
        dxgiDeviceManager?.Dispose();
        dxgiDeviceManager = null;
        d3dDevice?.Dispose();
        d3dDevice = null;
    }

    /// <summary>
    /// Walks the output types the transform offers, up to 64 of them, and takes the first NV12 one.
    /// It then reads back the current type for the real coded size, stride, aperture and color. It
    /// runs at construction and again when ReadAvailableOutput sees a format change.
    /// </summary>
    private void ConfigureNv12Output()
    {
        MediaType type = default!;
        for (uint index = 0; index < 64; index++)
        {
            var result = decoder.Object.GetOutputAvailableType(0, index, out type);
            if (result.IsError)
            {
                break;
            }
            try
            {
                var subtype = type.GetGuid(DirectN.MFConstants.MF_MT_SUBTYPE);
                if (subtype != DirectN.MFConstants.MFVideoFormat_NV12)
                {
                    // continue still runs the finally below, so skipped types are released.
                    continue;
                }
                decoder.Object.SetOutputType(0, type, 0).ThrowOnError();
                decoder.Object.GetOutputCurrentType(0, out var current).ThrowOnError();
                try
                {
                    if (!current.TryGetSize(
                        DirectN.MFConstants.MF_MT_FRAME_SIZE,
                        out var actualWidth,
                        out var actualHeight))
                    {
                        throw new InvalidDataException(
                            "Windows returned an NV12 type without dimensions.");
                    }
                    codedWidth = checked((int)actualWidth);
                    codedHeight = checked((int)actualHeight);
                    if (codedWidth is < 2 or > 3840 || codedHeight is < 2 or > 2160
                        || ((codedWidth | codedHeight) & 1) != 0)
                    {
                        throw new InvalidDataException(
                            "Windows returned unsupported NV12 storage dimensions.");
                    }
                    // Math.Abs turns a negative stride into a positive byte step. When the
                    // attribute is missing, the coded width is used.
                    outputStride = Math.Abs(current.GetInt32(
                        DirectN.MFConstants.MF_MT_DEFAULT_STRIDE,
                        codedWidth));
                    if (outputStride < codedWidth)
                    {
                        throw new InvalidDataException("Windows returned an invalid NV12 stride.");
                    }
                    displayArea = ReadDisplayArea(current, codedWidth, codedHeight);
                    width = displayArea.Width;
                    height = displayArea.Height;
                    var matrix = current.GetInt32(
                        DirectN.MFConstants.MF_MT_YUV_MATRIX,
                        (int)_MFVideoTransferMatrix.MFVideoTransferMatrix_Unknown);
                    var range = current.GetInt32(
                        DirectN.MFConstants.MF_MT_VIDEO_NOMINAL_RANGE,
                        (int)_MFNominalRange.MFNominalRange_Unknown);
                    // Unknown (zero) matrix and range values are replaced with 1 and 2 instead of
                    // being passed on as zero.
                    colorInfo = new VideoColorInfo(
                        matrix == 0 ? 1u : checked((uint)matrix),
                        range == 0 ? 2u : checked((uint)range));
                }
                finally
                {
                    if (Marshal.IsComObject(current)) Marshal.ReleaseComObject(current);
                }
                // Set only after a complete configuration; from then on, output samples get a
                // buffer allocated.
                nv12OutputConfigured = true;
                return;
            }
            finally
            {
                if (Marshal.IsComObject(type)) Marshal.ReleaseComObject(type);
            }
        }
        throw new NotSupportedException("Windows did not offer NV12 output for the H.264 stream.");
    }

    /// <summary>
    /// Calls ProcessOutput until it returns the result checked below that ends the loop. Each
    /// iteration either allocates a sample or lets the transform supply one, copies the NV12 data
    /// into a managed array and attaches metadata.
    /// </summary>
    private IReadOnlyList<DecodedVideoFrame> ReadAvailableOutput(
        long sequence,
        long capturedAtNanos,
        int rotationDegrees)
    {
        var outputInfo = default(_MFT_OUTPUT_STREAM_INFO);
        var frames = new List<DecodedVideoFrame>(2);
        while (true)
        {
            decoder.Object.GetOutputStreamInfo(0, out outputInfo).ThrowOnError();
            var providesSamples =
                (outputInfo.dwFlags &
                 (uint)_MFT_OUTPUT_STREAM_INFO_FLAGS.MFT_OUTPUT_STREAM_PROVIDES_SAMPLES) != 0;
            IComObject<Sample>? sample = providesSamples ? null : MFFunctions.MFCreateSample();
            IComObject<MediaBuffer>? buffer = null;
            if (!providesSamples && nv12OutputConfigured)
            {
                // Uses the largest of the transform's stated minimum, expectedLength and
                // stride*codedHeight*1.5. With stride 1920 and coded height 1088 the last is
                // 3,133,440 bytes.
                buffer = MFFunctions.MFCreateMemoryBuffer(Math.Max(
                    outputInfo.cbSize,
                    (uint)Math.Max(
                        expectedLength,
                        checked(outputStride * codedHeight * 3) / 2)));
                sample!.AddBuffer(buffer);
            }

            var data = new _MFT_OUTPUT_DATA_BUFFER[1];
            var output = (HRESULT)HRESULTS.E_FAIL;
            try
            {
                if (sample is null)
                {
                    output = decoder.Object.ProcessOutput(0, 1, data, out _);
                }
                else
                {
                    sample.WithComPointer(pointer =>
                    {
                        data[0].pSample = pointer;
                        output = decoder.Object.ProcessOutput(0, 1, data, out _);
                    });
                }
            }
            finally
            {
                // Only the local buffer wrapper is released here; the buffer stays attached to the
                // sample.
                buffer?.Dispose();
            }
            // This result ends draining, and the frames collected so far are returned.
            if (output.Value == unchecked((int)0xC00D6D72))
            {
                sample?.Dispose();
                break;
            }
            // This result makes the drain re-read the NV12 layout and retry, so the next buffer is
            // sized for the new format.
            if (output.Value == unchecked((int)0xC00D6D61))
            {
                sample?.Dispose();
                ConfigureNv12Output();
                continue;
            }
            if (output.IsError)
            {
                sample?.Dispose();
                output.ThrowOnError();
            }

            IComObject<Sample>? ownedSample = null;
            try
            {
                if (sample is null)
                {
                    // A transform-supplied sample arrives as a raw pointer. The runtime wrapper
                    // takes its own reference, and the returned one is released so the wrapper
                    // owns the only reference held here.
                    var pointer = data[0].pSample;
                    if (pointer == 0)
                    {
                        throw new InvalidDataException(
                            "The hardware H.264 decoder returned no output sample.");
                    }
                    object unknown;
                    try
                    {
                        unknown = Marshal.GetObjectForIUnknown(pointer);
                    }
                    finally
                    {
                        Marshal.Release(pointer);
                    }
                    if (unknown is not Sample owned)
                    {
                        throw new InvalidDataException(
                            "The hardware H.264 decoder returned an invalid output sample.");
                    }
                    ownedSample = new DirectN.ComObject<Sample>(owned, true);
                }
                var emittedSample = ownedSample ?? sample!;
                // One contiguous buffer lets a single lock cover both the luma and chroma planes.
                using var contiguous = emittedSample.ConvertToContiguousBuffer();
                var copied = contiguous.WithLock((pointer, _, currentLength) =>
                    CopyNv12(pointer, checked((int)currentLength)));
                var metadata = TakeMetadata(emittedSample, sequence, capturedAtNanos, rotationDegrees);
                frames.Add(new DecodedVideoFrame(
                    copied,
                    width,
                    height,
                    metadata.Sequence,
                    metadata.CapturedAtNanos,
                    metadata.RotationDegrees,
                    colorInfo,
                    null,
                    0,
                    0,
                    metadata.Known));
            }
            finally
            {
                ownedSample?.Dispose();
                sample?.Dispose();
            }
            if ((data[0].dwStatus &
                 (uint)_MFT_OUTPUT_DATA_BUFFER_FLAGS.MFT_OUTPUT_DATA_BUFFER_INCOMPLETE) != 0)
            {
                continue;
            }
        }
        return frames;
    }

    /// <summary>
    /// Drops queued entries whose 100 ns time is earlier than the output's and returns an exact
    /// match with Known true. With queued times 100, 133 and 166 and an output time of 133, it
    /// discards 100 and returns 133. Otherwise the oldest entry is returned with Known false, or
    /// the caller's values if the queue is empty.
    /// </summary>
    private FrameMetadata TakeMetadata(
        IComObject<Sample> emittedSample,
        long sequence,
        long capturedAtNanos,
        int rotationDegrees)
    {
        var emissionTime = emittedSample.Object.GetSampleTime(out var time);
        if (emissionTime.IsSuccess)
        {
            while (pendingMetadata.Count > 0
                && pendingMetadata.Peek().CapturedAtNanos / 100L < time)
            {
                pendingMetadata.Dequeue();
            }
            if (pendingMetadata.Count > 0 && pendingMetadata.Peek().CapturedAtNanos / 100L == time)
            {
                return pendingMetadata.Dequeue();
            }
        }
        if (pendingMetadata.Count > 0)
        {
            return pendingMetadata.Dequeue() with { Known = false };
        }

        return new FrameMetadata(sequence, capturedAtNanos, rotationDegrees, false);
    }

    /// <summary>
    /// Binds the current storage layout, which can change when the output is reconfigured.
    /// </summary>
    private byte[] CopyNv12(nint source, int currentLength)
        => CopyNv12Area(source, currentLength, codedWidth, codedHeight, outputStride, displayArea);

    /// <summary>
    /// Prefers the pan-scan aperture when enabled, then the minimum display aperture, then the
    /// geometric aperture, and finally the full coded size. Whichever is chosen is validated.
    /// </summary>
    internal static Rectangle ReadDisplayArea(MediaType type, int codedWidth, int codedHeight)
    {
        Rectangle? ReadArea(Guid key)
        {
            // A missing key returns null so the next source is tried, while other errors throw.
            var size = type.GetBlobSize(key, out var byteCount);
            if (size.Value == unchecked((int)0xC00D36E6))
            {
                return null;
            }
            size.ThrowOnError();
            if (byteCount != 16)
            {
                throw new InvalidDataException(
                    "Windows returned an invalid display aperture.");
            }
            var bytes = new byte[16];
            type.GetBlob(key, bytes, bytes.Length, 0).ThrowOnError();
            // The blob holds two 4-byte offsets, each a 16-bit fraction followed by a 16-bit whole
            // value, and then two 32-bit sizes. Only whole-pixel offsets are accepted.
            if (BinaryPrimitives.ReadUInt16LittleEndian(bytes) != 0
                || BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4)) != 0)
            {
                throw new InvalidDataException(
                    "Fractional NV12 display apertures are unsupported.");
            }
            return new Rectangle(
                BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(2)),
                BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(6)),
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(8)),
                BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(12)));
        }

        var area = type.GetInt32(DirectN.MFConstants.MF_MT_PAN_SCAN_ENABLED, 0) != 0
            ? ReadArea(DirectN.MFConstants.MF_MT_PAN_SCAN_APERTURE)
            : null;
        area ??= ReadArea(DirectN.MFConstants.MF_MT_MINIMUM_DISPLAY_APERTURE);
        area ??= ReadArea(DirectN.MFConstants.MF_MT_GEOMETRIC_APERTURE);
        var value = area ?? new Rectangle(0, 0, codedWidth, codedHeight);
        ValidateDisplayArea(value, codedWidth, codedHeight);
        return value;
    }

    /// <summary>
    /// Requires a coded size and area of at least 2, all values even, and the area inside the coded
    /// region. For coded 1920x1088, (0,0,1920,1080) passes but any area with X = 1 fails.
    /// </summary>
    private static void ValidateDisplayArea(Rectangle area, int codedWidth, int codedHeight)
    {
        if (codedWidth < 2 || codedHeight < 2
            || ((codedWidth | codedHeight) & 1) != 0
            || area.X < 0 || area.Y < 0 || area.Width < 2 || area.Height < 2
            || ((area.X | area.Y | area.Width | area.Height) & 1) != 0
            || area.X > codedWidth || area.Y > codedHeight
            || area.Width > codedWidth - area.X || area.Height > codedHeight - area.Y)
        {
            throw new InvalidDataException("Windows returned an unsupported NV12 display aperture.");
        }
    }

    /// <summary>
    /// Expects a luma plane of stride*codedHeight bytes followed directly by an interleaved UV
    /// plane half that size. It returns the area packed with no padding.
    /// </summary>
    internal static byte[] CopyNv12Area(
        nint source,
        int currentLength,
        int codedWidth,
        int codedHeight,
        int stride,
        Rectangle area)
    {
        ValidateDisplayArea(area, codedWidth, codedHeight);
        var sourceLength = checked(stride * codedHeight * 3) / 2;
        if (stride < codedWidth || currentLength < sourceLength)
        {
            throw new InvalidDataException(
                "Windows returned an incomplete NV12 storage buffer.");
        }
        var destinationLength = checked(area.Width * area.Height * 3) / 2;
        // No padding and no crop means one straight copy of the whole frame.
        if (stride == codedWidth && area == new Rectangle(0, 0, codedWidth, codedHeight))
        {
            var same = GC.AllocateUninitializedArray<byte>(destinationLength);
            Marshal.Copy(source, same, 0, destinationLength);
            return same;
        }
        var copied = GC.AllocateUninitializedArray<byte>(destinationLength);
        for (var row = 0; row < area.Height; row++)
        {
            Marshal.Copy(
                source + (area.Y + row) * stride + area.X,
                copied,
                row * area.Width,
                area.Width);
        }
        // Chroma rows start at area.Y/2. Because U and V bytes alternate, area.Width bytes cover
        // area.Width/2 pairs, and the X offset stays unchanged. With stride 2048 and coded height
        // 1088, UV starts at byte 2,228,224.
        var uv = source + stride * codedHeight;
        var uvOffset = area.Width * area.Height;
        for (var row = 0; row < area.Height / 2; row++)
        {
            Marshal.Copy(
                uv + (area.Y / 2 + row) * stride + area.X,
                copied,
                uvOffset + row * area.Width,
                area.Width);
        }
        return copied;
    }

    /// <summary>
    /// Safe to call twice. End-of-stream results are ignored so the transform, device and lease are
    /// always released, in that order.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        decoder.Object.ProcessMessage(_MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_OF_STREAM, 0);
        decoder.Object.ProcessMessage(
            _MFT_MESSAGE_TYPE.MFT_MESSAGE_NOTIFY_END_STREAMING,
            0);
        decoder.Dispose();
        DisposeHardwareDecoding();
        mediaFoundationLifetime.Dispose();
    }
}

/// <summary>
/// Process-wide count of leases. The first Acquire calls MFStartup and the release of the last
/// lease calls MFShutdown, with one lock ordering both.
/// </summary>
internal static class MediaFoundationRuntime
{
    private static readonly object Sync = new();
    private static int references;

    public static IDisposable Acquire()
    {
        lock (Sync)
        {
            if (references == 0)
            {
                DirectN.MFFunctions.MFStartup();
            }
            references++;
        }
        return new Lease();
    }

    private sealed class Lease : IDisposable
    {
        private int released;

        public void Dispose()
        {
            // The exchange makes a second Dispose on the same lease a no-op, so the shared count
            // drops only once per lease.
            if (Interlocked.Exchange(ref released, 1) != 0)
            {
                return;
            }
            lock (Sync)
            {
                if (--references == 0)
                {
                    DirectN.MFFunctions.MFShutdown().ThrowOnError();
                }
            }
        }
    }
}

/// <summary>
/// A separate type for the stall that Decode raises, distinct from the InvalidDataException
/// failures.
/// </summary>
internal sealed class H264DecoderStalledException : Exception
{
    public H264DecoderStalledException(string message) : base(message)
    {
    }
}
