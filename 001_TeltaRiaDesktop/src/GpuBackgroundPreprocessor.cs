/*
 * Converts one NV12 video frame into a small planar-free RGB float image on the GPU, rotated and
 * bilinearly resized to the requested size. Fill uploads the frame, rebuilds the per-column and
 * per-row sampling tables only when the geometry changes, fills the constant buffer, dispatches
 * the compute shader and copies the result back through a staging buffer into the caller's span.
 * The device, context, shader and buffers are shared state owned by this instance and used only
 * when BackgroundGpuApartment.IsCurrent is true; calls from elsewhere are rerun through Task.Run
 * and waited on.
 */
using System.IO;
using System.Runtime.InteropServices;
using DirectN;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

internal sealed class GpuBackgroundPreprocessor : IDisposable
{
    /// <summary>
    /// Each thread writes one output pixel as three floats in 0..1 at byte offset index*12. Source
    /// is NV12: the luma plane is SourceWidth*SourceHeight bytes, followed by interleaved Cb/Cr
    /// pairs at half vertical resolution, so (sx &amp; ~1) picks the even byte of the pair. ByteAt
    /// loads the aligned 32-bit word and shifts out one byte because ByteAddressBuffer only reads
    /// whole words. Axes holds Width x-entries and then Height y-entries, each 12 bytes of low
    /// index, high index and float weight.
    /// </summary>
    private const string Shader = """
        ByteAddressBuffer Source : register(t0);
        ByteAddressBuffer Axes : register(t1);
        RWByteAddressBuffer Output : register(u0);
        cbuffer Parameters : register(b0) {
            uint SourceWidth, SourceHeight, Width, Height;
            int Rotation, YOffset, Yy, Bu, Gu, Gv, Rv, Reserved;
        };
        int ByteAt(uint offset) { return (int)((Source.Load(offset & ~3u) >> ((offset & 3u) * 8u)) & 255u); }
        float3 Rgb(uint ox, uint oy) {
            uint sx = ox, sy = oy;
            if (Rotation == 90) { sx = oy; sy = SourceHeight - 1u - ox; }
            else if (Rotation == 180) { sx = SourceWidth - 1u - ox; sy = SourceHeight - 1u - oy; }
            else if (Rotation == 270) { sx = SourceWidth - 1u - oy; sy = ox; }
            uint uv = SourceWidth * SourceHeight + sy / 2u * SourceWidth + (sx & ~1u);
            int luminance = Yy * (ByteAt(sy * SourceWidth + sx) - YOffset);
            int cb = ByteAt(uv) - 128, cr = ByteAt(uv + 1u) - 128;
            // These signed fixed-point conversions and per-neighbor clamps
            // exactly match VideoColorConverter.RgbCoefficients.ConvertPixel.
            int r = clamp((luminance + Rv * cr + 32768) >> 16, 0, 255);
            int g = clamp((luminance + Gu * cb + Gv * cr + 32768) >> 16, 0, 255);
            int b = clamp((luminance + Bu * cb + 32768) >> 16, 0, 255);
            return float3(r, g, b);
        }
        [numthreads(64, 1, 1)]
        void main(uint3 id : SV_DispatchThreadID) {
            uint index = id.x;
            if (index >= Width * Height) return;
            uint x = index % Width, y = index / Width;
            uint3 ax = Axes.Load3(x * 12u), ay = Axes.Load3((Width + y) * 12u);
            precise float3 a = Rgb(ax.x, ay.x), b = Rgb(ax.y, ay.x);
            precise float3 c = Rgb(ax.x, ay.y), d = Rgb(ax.y, ay.y);
            precise float fx = asfloat(ax.z), fy = asfloat(ay.z);
            precise float3 top = a + (b - a) * fx;
            precise float3 bottom = c + (d - c) * fx;
            precise float3 first = top * (1.0f - fy);
            precise float3 second = bottom * fy;
            precise float3 result = (first + second) / 255.0f;
            Output.Store3(index * 12u, asuint(result));
        }
        """;
    private readonly IComObject<ID3D11Device> device;
    private readonly IComObject<ID3D11DeviceContext> context;
    private readonly IComObject<ID3D11ComputeShader> shader;
    /// <summary>
    /// Holds the 48-byte Parameters block (four uints and eight ints), bound as register b0.
    /// </summary>
    private readonly IComObject<ID3D11Buffer> constants;
    private GpuBackgroundCompositor.Buffer? sourceBuffer, axesBuffer, outputBuffer, stagingBuffer;
    /// <summary>
    /// Geometry the axes buffer was last built for; a different key forces a rebuild.
    /// </summary>
    private (int SourceWidth, int SourceHeight, int Rotation, int Width, int Height)? axesKey;
    private bool disposed;

    internal GpuBackgroundPreprocessor()
    {
        (device, context, shader, constants) = BackgroundGpuApartment.Create(CreateResources);
    }

    /// <summary>
    /// Creates a hardware feature-level 11.0 device, compiles the shader and creates the constant
    /// buffer; the nested catches dispose whatever was already created before rethrowing, so a
    /// failure leaks nothing.
    /// </summary>
    private static (IComObject<ID3D11Device>, IComObject<ID3D11DeviceContext>, IComObject<ID3D11ComputeShader>, IComObject<ID3D11Buffer>)
        CreateResources()
    {
        var device = D3D11Functions.D3D11CreateDevice(
            null,
            D3D_DRIVER_TYPE.D3D_DRIVER_TYPE_HARDWARE,
            D3D11_CREATE_DEVICE_FLAG.D3D11_CREATE_DEVICE_BGRA_SUPPORT,
            out var ctx,
            [D3D_FEATURE_LEVEL.D3D_FEATURE_LEVEL_11_0],
            D3D11Functions.D3D11_SDK_VERSION);
        try
        {
            var compiled = GpuBackgroundCompositor.CompileShader(device.Object, Shader);
            try
            {
                var description = new D3D11_BUFFER_DESC
                {
                    ByteWidth = 48,
                    Usage = D3D11_USAGE.D3D11_USAGE_DEFAULT,
                    BindFlags = (uint)D3D11_BIND_FLAG.D3D11_BIND_CONSTANT_BUFFER,
                };
                ID3D11Buffer buffer;
                device.Object.CreateBuffer(ref description, 0, out buffer).ThrowOnError();
                return (device, ctx, compiled, new ComObject<ID3D11Buffer>(buffer));
            }
            catch { compiled.Dispose(); throw; }
        }
        catch { ctx.Dispose(); device.Dispose(); throw; }
    }

    internal unsafe void Fill(
        DecodedVideoFrame frame,
        int width,
        int height,
        Span<float> destination)
    {
        // A Span cannot be captured by a lambda, so the work runs on a temporary array that is
        // copied back once the blocking wait returns.
        if (!BackgroundGpuApartment.IsCurrent)
        {
            var copy = new float[destination.Length];
            Task.Run(() => Fill(frame, width, height, copy)).GetAwaiter().GetResult();
            copy.CopyTo(destination);
            return;
        }
        ObjectDisposedException.ThrowIf(disposed, this);
        // Both source sides must be even because chroma is subsampled 2x2, and the NV12 size must
        // be width*height*3/2 bytes; checked arithmetic turns overflow into an exception instead
        // of a wrong comparison.
        if (frame.Width < 2 || frame.Width > 3840 ||
            frame.Height < 2 || frame.Height > 2160 ||
            (frame.Width & 1) != 0 || (frame.Height & 1) != 0 ||
            frame.RotationDegrees is not (0 or 90 or 180 or 270) ||
            width is < 1 or > 512 ||
            height is < 1 or > 512 ||
            destination.Length != checked(width * height * 3) ||
            frame.Nv12.Length != checked(frame.Width * frame.Height * 3) / 2)
        {
            throw new InvalidDataException("GPU preprocessing buffers do not match the model or source geometry.");
        }
        // Buffers are only reallocated when Ensure finds them too small or missing, so
        // steady-state frames reuse them.
        int floatBytes = checked(destination.Length * sizeof(float));
        GpuBackgroundCompositor.Buffer.Ensure(
            ref sourceBuffer, device.Object, frame.Nv12.Length, GpuBackgroundCompositor.BufferKind.Input);
        GpuBackgroundCompositor.Buffer.Ensure(
            ref outputBuffer, device.Object, floatBytes, GpuBackgroundCompositor.BufferKind.Output);
        GpuBackgroundCompositor.Buffer.Ensure(
            ref stagingBuffer, device.Object, floatBytes, GpuBackgroundCompositor.BufferKind.Readback);
        sourceBuffer!.Upload(context.Object, frame.Nv12);

        var key = (frame.Width, frame.Height, frame.RotationDegrees, width, height);
        if (axesKey != key)
        {
            // At 90 or 270 degrees the output x axis runs along the source height, so the two axis
            // lengths swap.
            bool swap = frame.RotationDegrees is 90 or 270;
            var axes = new Axis[width + height];
            Map(axes.AsSpan(0, width), swap ? frame.Height : frame.Width);
            Map(axes.AsSpan(width), swap ? frame.Width : frame.Height);
            GpuBackgroundCompositor.Buffer.Ensure(
                ref axesBuffer, device.Object, axes.Length * 12, GpuBackgroundCompositor.BufferKind.Input);
            axesBuffer!.Upload(context.Object, MemoryMarshal.AsBytes(axes.AsSpan()));
            axesKey = key;
        }

        var coefficients = VideoColorConverter.GetRgbCoefficients(frame.ColorInfo);
        var parameters = new Parameters
        {
            SourceWidth = (uint)frame.Width,
            SourceHeight = (uint)frame.Height,
            Width = (uint)width,
            Height = (uint)height,
            Rotation = frame.RotationDegrees,
            YOffset = coefficients.YOffset,
            Yy = coefficients.Yy,
            Bu = coefficients.Bu,
            Gu = coefficients.Gu,
            Gv = coefficients.Gv,
            Rv = coefficients.Rv,
        };
        context.Object.UpdateSubresource(constants.Object, 0, 0, (nint)(&parameters), 0, 0);
        context.Object.CSSetShader(shader.Object, null, 0);
        context.Object.CSSetConstantBuffers(0, 1, [constants.Object]);
        context.Object.CSSetShaderResources(0, 2, [sourceBuffer.View, axesBuffer!.View]);
        context.Object.CSSetUnorderedAccessViews(0, 1, [outputBuffer!.Output], null);
        // Rounds up to whole 64-thread groups, for example 512x512 gives 262144 pixels and 4096
        // groups; the shader returns early for indices past Width*Height.
        context.Object.Dispatch((uint)((width * height + 63) / 64), 1, 1);
        // Unbinds the output and input views so the output buffer is no longer bound as a UAV when
        // it is copied and the next call starts with no stale bindings.
        context.Object.CSSetUnorderedAccessViews(0, 1, new ID3D11UnorderedAccessView?[1], null);
        context.Object.CSSetShaderResources(0, 2, new ID3D11ShaderResourceView?[2]);
        context.Object.CopyResource(stagingBuffer!.Resource.Object, outputBuffer.Resource.Object);
        var map = default(D3D11_MAPPED_SUBRESOURCE);
        context.Object.Map(
            stagingBuffer.Resource.Object, 0, D3D11_MAP.D3D11_MAP_READ, 0, (nint)(&map)).ThrowOnError();
        try
        {
            fixed (float* destinationPointer = &destination.GetPinnableReference())
                Buffer.MemoryCopy(map.pData.ToPointer(), destinationPointer, floatBytes, floatBytes);
        }
        finally { context.Object.Unmap(stagingBuffer.Resource.Object, 0); }
        // Surfaces a lost or reset device as an exception after the read instead of returning
        // silently bad data.
        device.Object.GetDeviceRemovedReason().ThrowOnError();
    }

    /// <summary>
    /// Maps each output cell centre to a source coordinate with half-pixel alignment and clamps to
    /// the valid range. Example: sourceLength 1920 into 512 cells gives index 0 at 1.375, so Low 1,
    /// High 2, Weight 0.375; when upscaling 4 into 8, index 0 computes -0.25 and clamps to 0. High
    /// is clamped so the last column never reads past the edge.
    /// </summary>
    private static void Map(Span<Axis> axes, int sourceLength)
    {
        for (int index = 0; index < axes.Length; index++)
        {
            double source = Math.Clamp((index + .5) * sourceLength / axes.Length - .5, 0, sourceLength - 1);
            int low = (int)source;
            axes[index] = new()
            {
                Low = (uint)low,
                High = (uint)Math.Min(sourceLength - 1, low + 1),
                Weight = (float)(source - low),
            };
        }
    }

    public void Dispose()
    {
        // Runs on the same context as Fill; the disposed flag makes repeated calls no-ops.
        if (!BackgroundGpuApartment.IsCurrent) { Task.Run(Dispose).GetAwaiter().GetResult(); return; }
        if (disposed) return;
        disposed = true;
        // ClearState sits in the try so every resource is still released if it throws.
        try { context.Object.ClearState(); }
        finally
        {
            sourceBuffer?.Dispose();
            axesBuffer?.Dispose();
            outputBuffer?.Dispose();
            stagingBuffer?.Dispose();
            constants.Dispose();
            shader.Dispose();
            context.Dispose();
            device.Dispose();
        }
    }

    /// <summary>
    /// Layout must stay 12 bytes with Weight last, matching the shader's Load3 and asfloat on the
    /// third word.
    /// </summary>
    private struct Axis
    {
        public uint Low, High;
        public float Weight;
    }

    /// <summary>
    /// Field order and size must mirror the shader cbuffer exactly; Reserved only pads to 48 bytes.
    /// </summary>
    private struct Parameters
    {
        public uint SourceWidth, SourceHeight, Width, Height;
        public int Rotation, YOffset, Yy, Bu, Gu, Gv, Rv, Reserved;
    }
}
