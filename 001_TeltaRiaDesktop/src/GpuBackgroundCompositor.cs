/*
 * Blends a cropped region of an NV12 video frame over an NV12 background image on the GPU, using a
 * soft alpha mask that is bilinearly resampled to the crop. Compose checks the buffer sizes,
 * creates or resizes the GPU buffers, uploads the frame, re-sends the background, mask and
 * per-axis sampling table only when they change, runs the compute shader, and copies the result
 * back into the caller's array. All Direct3D work is routed onto an MTA thread, and a thread that
 * is not MTA blocks until a thread-pool thread finishes the call. The device, context, shader and
 * cached buffers are shared across calls and released together in Dispose.
 */
using DirectN;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TeltaRia.Desktop;

internal sealed class GpuBackgroundCompositor : IDisposable
{
    /// <summary>
    /// Each thread writes one packed 32-bit word, which is four output bytes, so the last word may
    /// cover fewer than Length bytes. Luma bytes blend with the mask alpha interpolated at their
    /// own pixel. Chroma bytes sit in interleaved UV rows at half resolution, so they use the
    /// rounded average of the four luma-pixel alphas they cover. The blend rounds to nearest: for
    /// fg 200, bg 100 and alpha 128, (25600 + 12700 + 127) / 255 gives 150.
    /// </summary>
    private const string Shader = """
ByteAddressBuffer Source : register(t0);
ByteAddressBuffer Background : register(t1);
ByteAddressBuffer Mask : register(t2);
ByteAddressBuffer Axes : register(t3);
RWByteAddressBuffer Output : register(u0);
cbuffer Parameters : register(b0) {
    uint SourceWidth, SourceHeight, CropX, CropY;
    uint Width, Height, MaskWidth, MaskHeight;
    uint Swapped, Length, Reserved0, Reserved1;
};
uint ByteAt(ByteAddressBuffer data, uint offset) { return (data.Load(offset & ~3u) >> ((offset & 3u) * 8u)) & 255u; }
uint Alpha(uint x, uint y) {
    uint3 ax = Axes.Load3(x * 12u);
    uint3 ay = Axes.Load3((Width + y) * 12u);
    uint low0 = Swapped != 0 ? ax.x * MaskWidth + ay.x : ay.x * MaskWidth + ax.x;
    uint high0 = Swapped != 0 ? ax.y * MaskWidth + ay.x : ay.x * MaskWidth + ax.y;
    uint low1 = Swapped != 0 ? ax.x * MaskWidth + ay.y : ay.y * MaskWidth + ax.x;
    uint high1 = Swapped != 0 ? ax.y * MaskWidth + ay.y : ay.y * MaskWidth + ax.y;
    precise float a = asfloat(Mask.Load(low0 * 4u));
    precise float b = asfloat(Mask.Load(high0 * 4u));
    precise float c = asfloat(Mask.Load(low1 * 4u));
    precise float d = asfloat(Mask.Load(high1 * 4u));
    precise float top = a + (b - a) * asfloat(ax.z);
    precise float bottom = c + (d - c) * asfloat(ax.z);
    precise float alpha = top + (bottom - top) * asfloat(ay.z);
    precise float scaled = alpha * 255.0f;
    return (uint)round(clamp(scaled, 0.0f, 255.0f));
}
uint Blend(uint offset) {
    uint luma = Width * Height;
    uint sourceOffset, alpha;
    if (offset < luma) {
        uint x = offset % Width, y = offset / Width;
        sourceOffset = (CropY + y) * SourceWidth + CropX + x;
        alpha = Alpha(x, y);
    } else {
        uint uv = offset - luma;
        uint x = (uv % Width) & ~1u, y = (uv / Width) * 2u;
        sourceOffset = SourceWidth * SourceHeight + (CropY / 2u + y / 2u) * SourceWidth + CropX + (uv % Width);
        alpha = (Alpha(x, y) + Alpha(x + 1u, y) + Alpha(x, y + 1u) + Alpha(x + 1u, y + 1u) + 2u) / 4u;
    }
    uint fg = ByteAt(Source, sourceOffset), bg = ByteAt(Background, offset);
    return (fg * alpha + bg * (255u - alpha) + 127u) / 255u;
}
[numthreads(64, 1, 1)]
void main(uint3 id : SV_DispatchThreadID) {
    uint offset = id.x * 4u;
    if (offset >= Length) return;
    uint packed = 0;
    [unroll] for (uint b = 0; b < 4u; b++)
        if (offset + b < Length) packed |= Blend(offset + b) << (b * 8u);
    Output.Store(offset, packed);
}
""";
    private readonly IComObject<ID3D11Device> device;
    private readonly IComObject<ID3D11DeviceContext> context;
    private readonly IComObject<ID3D11ComputeShader> shader;
    private readonly IComObject<ID3D11Buffer> constants;
    private Buffer? sourceBuffer;
    private Buffer? backgroundBuffer;
    private Buffer? maskBuffer;
    private Buffer? axesBuffer;
    private Buffer? outputBuffer;
    private Buffer? stagingBuffer;
    /// <summary>
    /// Compose rebuilds the axis table only when one of these values changes, so a steady stream of
    /// same-sized frames reuses it.
    /// </summary>
    private (int Width, int Height, int Rotation, BackgroundGeometry Crop, int MaskWidth, int MaskHeight)? axesKey;
    /// <summary>
    /// The last background array and mask sent to the GPU, compared by reference: changes made in
    /// place to the same array are not sent again.
    /// </summary>
    private byte[]? uploadedBackground;
    private BackgroundMask? uploadedMask;
    private bool disposed;

    /// <summary>
    /// The device and its resources are made on an MTA thread, and Compose and Dispose also run
    /// there.
    /// </summary>
    internal GpuBackgroundCompositor()
    {
        (device, context, shader, constants) = BackgroundGpuApartment.Create(CreateResources);
    }

    private static (IComObject<ID3D11Device> Device, IComObject<ID3D11DeviceContext> Context, IComObject<ID3D11ComputeShader> Shader, IComObject<ID3D11Buffer> Constants) CreateResources()
    {
        // Asks for a hardware device at feature level 11_0, the level that cs_5_0 compute shaders
        // need.
        var device = D3D11Functions.D3D11CreateDevice(null, D3D_DRIVER_TYPE.D3D_DRIVER_TYPE_HARDWARE,
            D3D11_CREATE_DEVICE_FLAG.D3D11_CREATE_DEVICE_BGRA_SUPPORT,
            out var context, [D3D_FEATURE_LEVEL.D3D_FEATURE_LEVEL_11_0]);
        try
        {
            var shader = CompileShader(device.Object, Shader);
            try
            {
                // The constant buffer is as large as Parameters: 12 uints, or 48 bytes, a multiple
                // of 16 as constant buffers require.
                var parameters = new D3D11_BUFFER_DESC
                {
                    ByteWidth = (uint)Marshal.SizeOf<Parameters>(),
                    Usage = D3D11_USAGE.D3D11_USAGE_DEFAULT,
                    BindFlags = (uint)D3D11_BIND_FLAG.D3D11_BIND_CONSTANT_BUFFER
                };
                ID3D11Buffer parameterBuffer = null!;
                device.Object.CreateBuffer(ref parameters, 0, out parameterBuffer!).ThrowOnError();
                return (device, context, shader,
                    new ComObject<ID3D11Buffer>(parameterBuffer, true));
            }
            catch { shader.Dispose(); throw; }
        }
        catch { context.Dispose(); device.Dispose(); throw; }
    }

    internal unsafe void Compose(DecodedVideoFrame source, BackgroundGeometry crop,
        BackgroundMask mask, byte[] background, byte[] destination)
    {
        // A caller that is not on an MTA thread runs the same call on the thread pool and waits
        // for it to finish.
        if (!BackgroundGpuApartment.IsCurrent)
        {
            Task.Run(() => Compose(source, crop, mask, background, destination)).GetAwaiter().GetResult();
            return;
        }
        ObjectDisposedException.ThrowIf(disposed, this);
        // An NV12 frame is a full-size luma plane followed by a half-height interleaved UV plane:
        // for 1920x1080 that is 3110400 bytes.
        int nv12Bytes = checked(source.Width * source.Height * 3) / 2;
        int outputBytes = checked(crop.Width * crop.Height * 3) / 2;
        // All sizes are checked before any upload, because Buffer.Upload needs the exact length
        // and the shader reads without bounds checks.
        if (source.Nv12.Length != nv12Bytes || background.Length != outputBytes ||
            destination.Length != outputBytes || mask.Width is < 1 or > 512 ||
            mask.Height is < 1 or > 512 || mask.Alpha.Length != checked(mask.Width * mask.Height))
            throw new InvalidDataException("GPU background buffers do not match the source geometry.");
        Ensure(ref sourceBuffer, nv12Bytes, BufferKind.Input);
        Ensure(ref backgroundBuffer, outputBytes, BufferKind.Input);
        Ensure(ref maskBuffer, checked(mask.Alpha.Length * sizeof(float)), BufferKind.Input);
        Ensure(ref outputBuffer, outputBytes, BufferKind.Output);
        Ensure(ref stagingBuffer, outputBytes, BufferKind.Readback);
        // The frame changes on every call, so it is always uploaded. The background and mask are
        // uploaded only when a new object arrives or Ensure has recreated an input buffer.
        sourceBuffer!.Upload(context.Object, source.Nv12);
        if (!ReferenceEquals(uploadedBackground, background))
        {
            backgroundBuffer!.Upload(context.Object, background);
            uploadedBackground = background;
        }
        if (!ReferenceEquals(uploadedMask, mask))
        {
            maskBuffer!.Upload(context.Object, MemoryMarshal.AsBytes(mask.Alpha.AsSpan()));
            uploadedMask = mask;
        }
        var key = (source.Width, source.Height, source.RotationDegrees, crop, mask.Width, mask.Height);
        if (axesKey != key)
        {
            // At 90 or 270 degrees the output's horizontal axis follows the mask's rows, so the
            // mask's lengths are swapped. The reverse flags mirror the axes that the rotation
            // turns around.
            bool swapped = source.RotationDegrees is 90 or 270;
            var axes = new Axis[crop.Width + crop.Height];
            Map(axes.AsSpan(0, crop.Width), crop.X, source.Width, swapped ? mask.Height : mask.Width,
                source.RotationDegrees is 180 or 270);
            Map(axes.AsSpan(crop.Width), crop.Y, source.Height, swapped ? mask.Width : mask.Height,
                source.RotationDegrees is 90 or 180);
            // The axis buffer holds crop.Width horizontal entries followed by crop.Height vertical
            // ones, 12 bytes each, matching the shader's reads at x * 12 and (Width + y) * 12.
            Ensure(ref axesBuffer, checked(axes.Length * Marshal.SizeOf<Axis>()), BufferKind.Input);
            axesBuffer!.Upload(context.Object, MemoryMarshal.AsBytes(axes.AsSpan()));
            axesKey = key;
        }
        var parameters = new Parameters
        {
            SourceWidth = (uint)source.Width,
            SourceHeight = (uint)source.Height,
            CropX = (uint)crop.X,
            CropY = (uint)crop.Y,
            Width = (uint)crop.Width,
            Height = (uint)crop.Height,
            MaskWidth = (uint)mask.Width,
            MaskHeight = (uint)mask.Height,
            Swapped = source.RotationDegrees is 90 or 270 ? 1u : 0,
            Length = (uint)outputBytes
        };
        // Parameters must keep the same field order as the shader's cbuffer, because its bytes are
        // copied into the constant buffer as they are.
        context.Object.UpdateSubresource(constants.Object, 0, 0, (nint)(&parameters), 0, 0);
        context.Object.CSSetShader(shader.Object, null, 0);
        context.Object.CSSetConstantBuffers(0, 1, [constants.Object]);
        context.Object.CSSetShaderResources(0, 4,
            [sourceBuffer.View!, backgroundBuffer!.View!, maskBuffer!.View!, axesBuffer!.View!]);
        context.Object.CSSetUnorderedAccessViews(0, 1, [outputBuffer!.Output!], null);
        // Each thread group of 64 threads covers 256 bytes, so the count is rounded up: 3110400
        // bytes needs 12150 groups.
        context.Object.Dispatch((uint)((outputBytes + 255) / 256), 1, 1);
        // The output view and input views are unbound after the dispatch, so the next call can
        // rebind the buffers and Dispose can release them.
        context.Object.CSSetUnorderedAccessViews(0, 1, new ID3D11UnorderedAccessView[1], null);
        context.Object.CSSetShaderResources(0, 4, new ID3D11ShaderResourceView[4]);
        // A default-usage buffer cannot be read by the CPU, so the result is copied to the staging
        // buffer and read there. Map waits until the GPU work has finished.
        context.Object.CopyResource(stagingBuffer!.Resource.Object, outputBuffer.Resource.Object);
        D3D11_MAPPED_SUBRESOURCE mapped = default;
        context.Object.Map(stagingBuffer.Resource.Object, 0,
            D3D11_MAP.D3D11_MAP_READ, 0, (nint)(&mapped)).ThrowOnError();
        try
        {
            Marshal.Copy(mapped.pData, destination, 0, outputBytes);
        }
        finally { context.Object.Unmap(stagingBuffer.Resource.Object, 0); }
        // Throws if the device was lost during the frame, so a removed device raises an error.
        device.Object.GetDeviceRemovedReason().ThrowOnError();
    }

    /// <summary>
    /// Fills one axis of the sampling table by mapping pixel centres onto mask centres, clamped to
    /// the mask's edges. With sourceLength 1920 and maskLength 256, index 1000 gives 1000.5 * 256 /
    /// 1920 - 0.5 = 132.9, so Low is 132, High is 133 and Weight is 0.9. Index 0 gives a negative
    /// value, which clamps to Low 0 and Weight 0.
    /// </summary>
    private static void Map(Span<Axis> axes, int offset, int sourceLength, int maskLength, bool reverse)
    {
        for (int i = 0; i < axes.Length; i++)
        {
            int source = reverse ? sourceLength - 1 - (offset + i) : offset + i;
            double exact = Math.Clamp((source + .5) * maskLength / sourceLength - .5, 0, maskLength - 1);
            int low = (int)exact;
            axes[i] = new Axis
            {
                Low = (uint)low,
                High = (uint)Math.Min(maskLength - 1, low + 1),
                Weight = (float)(exact - low)
            };
        }
    }

    /// <summary>
    /// Keeps a buffer when its byte size still matches and otherwise replaces it. A new input
    /// buffer holds none of the earlier data, so the upload caches are cleared to force the
    /// background and mask to be sent again.
    /// </summary>
    private void Ensure(ref Buffer? buffer, int bytes, BufferKind kind)
    {
        if (buffer?.Bytes == bytes) return;
        buffer?.Dispose();
        // The field is set to null before the new buffer is made, so that if construction throws,
        // it does not keep the buffer that was just disposed.
        buffer = null;
        buffer = new Buffer(device.Object, bytes, kind);
        if (kind == BufferKind.Input)
        {
            uploadedBackground = null;
            uploadedMask = null;
        }
    }

    /// <summary>
    /// Wraps one Direct3D buffer together with the raw shader-resource view or unordered-access
    /// view its role needs. Readback buffers have neither view.
    /// </summary>
    internal sealed class Buffer : IDisposable
    {
        /// <summary>
        /// Mirrors the native shader-resource view description for a raw extended buffer, with
        /// Reserved padding it to the native size. It is passed to Direct3D by pointer.
        /// </summary>
        private struct ShaderView
        {
            public DXGI_FORMAT Format;
            public D3D_SRV_DIMENSION Dimension;
            public uint First, Count, Flags, Reserved;
        }

        /// <summary>
        /// Mirrors the native unordered-access view description for a raw buffer, and is passed by
        /// pointer.
        /// </summary>
        private struct OutputView
        {
            public DXGI_FORMAT Format;
            public D3D11_UAV_DIMENSION Dimension;
            public uint First, Count, Flags;
        }

        private IComObject<ID3D11ShaderResourceView>? view;
        private IComObject<ID3D11UnorderedAccessView>? output;
        private byte[]? padded;
        internal int Bytes { get; }
        internal IComObject<ID3D11Buffer> Resource { get; }
        internal ID3D11ShaderResourceView? View => view?.Object;
        internal ID3D11UnorderedAccessView? Output => output?.Object;

        internal unsafe Buffer(ID3D11Device device, int bytes, BufferKind kind)
        {
            Bytes = bytes;
            var description = new D3D11_BUFFER_DESC
            {
                ByteWidth = (uint)((bytes + 3) & ~3),
                Usage = kind == BufferKind.Readback ? D3D11_USAGE.D3D11_USAGE_STAGING : D3D11_USAGE.D3D11_USAGE_DEFAULT,
                BindFlags = kind switch { BufferKind.Input => (uint)D3D11_BIND_FLAG.D3D11_BIND_SHADER_RESOURCE,
                    BufferKind.Output => (uint)D3D11_BIND_FLAG.D3D11_BIND_UNORDERED_ACCESS, _ => 0u },
                CPUAccessFlags = kind == BufferKind.Readback ? (uint)D3D11_CPU_ACCESS_FLAG.D3D11_CPU_ACCESS_READ : 0u,
                MiscFlags = kind == BufferKind.Readback ? 0u : (uint)D3D11_RESOURCE_MISC_FLAG.D3D11_RESOURCE_MISC_BUFFER_ALLOW_RAW_VIEWS
            };
            ID3D11Buffer buffer = null!;
            device.CreateBuffer(ref description, 0, out buffer!).ThrowOnError();
            Resource = new ComObject<ID3D11Buffer>(buffer, true);
            // Resource already exists at this point, so Dispose can release it if creating a view
            // fails.
            try
            {
                if (kind == BufferKind.Input)
                {
                    var shaderView = new ShaderView
                    {
                        Format = DXGI_FORMAT.DXGI_FORMAT_R32_TYPELESS,
                        Dimension = D3D_SRV_DIMENSION.D3D_SRV_DIMENSION_BUFFEREX,
                        Count = description.ByteWidth / 4,
                        Flags = (uint)D3D11_BUFFEREX_SRV_FLAG.D3D11_BUFFEREX_SRV_FLAG_RAW
                    };
                    ID3D11ShaderResourceView shader = null!;
                    device.CreateShaderResourceView(Resource.Object, (nint)(&shaderView), out shader).ThrowOnError();
                    view = new ComObject<ID3D11ShaderResourceView>(shader, true);
                }
                else if (kind == BufferKind.Output)
                {
                    var unorderedView = new OutputView
                    {
                        Format = DXGI_FORMAT.DXGI_FORMAT_R32_TYPELESS,
                        Dimension = D3D11_UAV_DIMENSION.D3D11_UAV_DIMENSION_BUFFER,
                        Count = description.ByteWidth / 4,
                        Flags = (uint)D3D11_BUFFER_UAV_FLAG.D3D11_BUFFER_UAV_FLAG_RAW
                    };
                    ID3D11UnorderedAccessView unordered = null!;
                    device.CreateUnorderedAccessView(Resource.Object, (nint)(&unorderedView),
                        out unordered).ThrowOnError();
                    output = new ComObject<ID3D11UnorderedAccessView>(unordered, true);
                }
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// The whole buffer is replaced on every upload. When Bytes is not a multiple of 4, the
        /// data is first copied into a reusable array of the rounded-up size, and its tail bytes
        /// are never written after allocation.
        /// </summary>
        internal unsafe void Upload(ID3D11DeviceContext context, ReadOnlySpan<byte> bytes)
        {
            if (bytes.Length != Bytes) throw new InvalidDataException("GPU upload length changed.");
            if ((Bytes & 3) != 0)
            {
                padded ??= new byte[(Bytes + 3) & ~3];
                bytes.CopyTo(padded);
                bytes = padded;
            }
            fixed (byte* data = bytes)
                context.UpdateSubresource(Resource.Object, 0, 0, (nint)data, 0, 0);
        }

        /// <summary>
        /// Replaces a buffer whose byte size differs from bytes, in the same way as the
        /// compositor's own Ensure but without clearing any upload cache.
        /// </summary>
        internal static void Ensure(ref Buffer? buffer, ID3D11Device device, int bytes, BufferKind kind)
        {
            if (buffer?.Bytes == bytes) return;
            buffer?.Dispose();
            buffer = null;
            buffer = new Buffer(device, bytes, kind);
        }

        public void Dispose() { output?.Dispose(); view?.Dispose(); Resource.Dispose(); }
    }

    internal enum BufferKind { Input, Output, Readback }

    private struct Parameters
    {
        public uint SourceWidth, SourceHeight, CropX, CropY;
        public uint Width, Height, MaskWidth, MaskHeight;
        public uint Swapped, Length, Reserved0, Reserved1;
    }

    private struct Axis
    {
        public uint Low, High;
        public float Weight;
    }

    [DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int D3DCompile(byte[] source, nuint length, string? name,
        nint defines, nint include, string entry, string target, uint flags, uint effectsFlags,
        out IShaderBlob code, out IShaderBlob? errors);

    /// <summary>
    /// A minimal view of the compiler's output blob, used to read the bytecode and the error text.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("8BA5FB08-5195-40E2-AC58-0D989C3A0102")]
    private interface IShaderBlob
    {
        [PreserveSig] nint GetBufferPointer();
        [PreserveSig] nuint GetBufferSize();
    }

    /// <summary>
    /// Compiles the HLSL text for entry point main with profile cs_5_0 and creates a compute shader
    /// from the bytecode. On failure the message holds the compiler's error log, or the HRESULT in
    /// hex when there is no log.
    /// </summary>
    internal static IComObject<ID3D11ComputeShader> CompileShader(ID3D11Device device, string sourceCode)
    {
        byte[] source = Encoding.UTF8.GetBytes(sourceCode);
        int hr = D3DCompile(source, (nuint)source.Length, null, 0, 0, "main", "cs_5_0",
            1u << 13, 0, out var code, out var errors);
        try
        {
            if (hr < 0)
            {
                string? log = errors is not null
                    ? Marshal.PtrToStringUTF8(errors.GetBufferPointer(), checked((int)errors.GetBufferSize()))?.TrimEnd('\0')
                    : $"0x{hr:X8}";
                throw new InvalidOperationException("GPU background shader compilation failed: " + log);
            }
            device.CreateComputeShader(code.GetBufferPointer(), (nint)code.GetBufferSize(), null, out var shader)
                .ThrowOnError();
            return new ComObject<ID3D11ComputeShader>(shader, true);
        }
        finally
        {
            // Both blobs are released on every path, including after a successful shader creation.
            if (errors is not null) Marshal.ReleaseComObject(errors);
            if (code is not null) Marshal.ReleaseComObject(code);
        }
    }

    /// <summary>
    /// Runs on an MTA thread in the same way Compose does, and does nothing after the first call.
    /// Even if ClearState throws, the finally block still releases every buffer and then the
    /// constants, shader, context and device.
    /// </summary>
    public void Dispose()
    {
        if (!BackgroundGpuApartment.IsCurrent)
        {
            Task.Run(Dispose).GetAwaiter().GetResult();
            return;
        }
        if (disposed) return;
        disposed = true;
        try { context.Object.ClearState(); }
        finally
        {
            sourceBuffer?.Dispose(); backgroundBuffer?.Dispose(); maskBuffer?.Dispose();
            axesBuffer?.Dispose(); outputBuffer?.Dispose(); stagingBuffer?.Dispose();
            constants.Dispose(); shader.Dispose(); context.Dispose(); device.Dispose();
        }
    }
}

internal static class BackgroundGpuApartment
{
    /// <summary>
    /// Thread-pool threads are MTA, so the Task.Run fallbacks in this file always land on a thread
    /// where this is true.
    /// </summary>
    internal static bool IsCurrent => Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA;

    /// <summary>
    /// Runs the factory directly on an MTA thread, and otherwise runs it on the thread pool and
    /// blocks until it returns or throws.
    /// </summary>
    internal static T Create<T>(Func<T> create) => IsCurrent
        ? create()
        : Task.Run(create).GetAwaiter().GetResult();
}
