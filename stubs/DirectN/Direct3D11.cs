// Stands in for DirectN's Direct3D 11 and DXGI interop: there is no GPU here, so no device is created and no adapter is listed.
using System.Runtime.InteropServices;

namespace DirectN;

public static class D3D11Functions
{
    public const uint D3D11_SDK_VERSION = 7;
    private const int DXGI_ERROR_UNSUPPORTED = unchecked((int)0x887A0004);

    public static IComObject<ID3D11Device> D3D11CreateDevice(IDXGIAdapter? adapter, D3D_DRIVER_TYPE driverType, D3D11_CREATE_DEVICE_FLAG flags,
        D3D_FEATURE_LEVEL[]? featureLevels = null, uint sdkVersion = D3D11_SDK_VERSION) => throw NoDevice();

    public static IComObject<ID3D11Device> D3D11CreateDevice(IDXGIAdapter? adapter, D3D_DRIVER_TYPE driverType, D3D11_CREATE_DEVICE_FLAG flags,
        out IComObject<ID3D11DeviceContext> context, D3D_FEATURE_LEVEL[]? featureLevels = null, uint sdkVersion = D3D11_SDK_VERSION) => throw NoDevice();

    private static COMException NoDevice() => new("No Direct3D 11 adapter is available.", DXGI_ERROR_UNSUPPORTED);
}

public static class DXGIFunctions
{
    public static IComObject<IDXGIFactory1> CreateDXGIFactory1() => new ComObject<IDXGIFactory1>(new AdapterlessFactory());

    private sealed class AdapterlessFactory : IDXGIFactory1
    {
        public HRESULT EnumAdapters1(uint index, out IDXGIAdapter1 adapter)
        {
            adapter = null!;
            return 0x887A0002; // DXGI_ERROR_NOT_FOUND
        }
    }
}

public interface IDXGIFactory1 { HRESULT EnumAdapters1(uint index, out IDXGIAdapter1 adapter); }
public interface IDXGIAdapter;
public interface IDXGIAdapter1 : IDXGIAdapter { HRESULT GetDesc1(out DXGI_ADAPTER_DESC1 desc); }
public struct DXGI_ADAPTER_DESC1 { public string Description; public uint Flags; }

public interface ID3D11Device
{
    HRESULT CreateBuffer(ref D3D11_BUFFER_DESC desc, nint initialData, out ID3D11Buffer buffer);
    HRESULT CreateShaderResourceView(ID3D11Resource resource, nint desc, out ID3D11ShaderResourceView view);
    HRESULT CreateUnorderedAccessView(ID3D11Resource resource, nint desc, out ID3D11UnorderedAccessView view);
    HRESULT CreateComputeShader(nint bytecode, nint bytecodeLength, object? classLinkage, out ID3D11ComputeShader shader);
    HRESULT GetDeviceRemovedReason();
}

public interface ID3D11DeviceContext
{
    void UpdateSubresource(ID3D11Resource resource, uint subresource, nint box, nint data, uint rowPitch, uint depthPitch);
    void CSSetShader(ID3D11ComputeShader? shader, object[]? classInstances, uint classInstanceCount);
    void CSSetConstantBuffers(uint startSlot, uint count, ID3D11Buffer?[] buffers);
    void CSSetShaderResources(uint startSlot, uint count, ID3D11ShaderResourceView?[] views);
    void CSSetUnorderedAccessViews(uint startSlot, uint count, ID3D11UnorderedAccessView?[] views, uint[]? initialCounts);
    void Dispatch(uint x, uint y, uint z);
    void CopyResource(ID3D11Resource destination, ID3D11Resource source);
    HRESULT Map(ID3D11Resource resource, uint subresource, D3D11_MAP mapType, uint flags, nint mapped);
    void Unmap(ID3D11Resource resource, uint subresource);
    void ClearState();
}

public interface ID3D10Multithread { bool SetMultithreadProtected(bool protect); }
public interface IMFDXGIDeviceManager { HRESULT ResetDevice(object device, uint resetToken); }
public interface ID3D11Resource;
public interface ID3D11Buffer : ID3D11Resource;
public interface ID3D11ComputeShader;
public interface ID3D11ShaderResourceView;
public interface ID3D11UnorderedAccessView;

public struct D3D11_BUFFER_DESC { public uint ByteWidth; public D3D11_USAGE Usage; public uint BindFlags, CPUAccessFlags, MiscFlags; }
public struct D3D11_MAPPED_SUBRESOURCE { public IntPtr pData; }

public enum D3D_DRIVER_TYPE { D3D_DRIVER_TYPE_HARDWARE = 1 }
public enum D3D_FEATURE_LEVEL { D3D_FEATURE_LEVEL_11_0 = 0xB000 }
[Flags] public enum D3D11_CREATE_DEVICE_FLAG { D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20, D3D11_CREATE_DEVICE_VIDEO_SUPPORT = 0x800 }
public enum D3D11_USAGE { D3D11_USAGE_DEFAULT = 0, D3D11_USAGE_STAGING = 3 }
[Flags] public enum D3D11_BIND_FLAG { D3D11_BIND_CONSTANT_BUFFER = 0x4, D3D11_BIND_SHADER_RESOURCE = 0x8, D3D11_BIND_UNORDERED_ACCESS = 0x80 }
[Flags] public enum D3D11_CPU_ACCESS_FLAG { D3D11_CPU_ACCESS_READ = 0x20000 }
[Flags] public enum D3D11_RESOURCE_MISC_FLAG { D3D11_RESOURCE_MISC_BUFFER_ALLOW_RAW_VIEWS = 0x20 }
public enum D3D11_MAP { D3D11_MAP_READ = 1 }
public enum DXGI_FORMAT { DXGI_FORMAT_R32_TYPELESS = 39 }
public enum D3D_SRV_DIMENSION { D3D_SRV_DIMENSION_BUFFEREX = 11 }
public enum D3D11_UAV_DIMENSION { D3D11_UAV_DIMENSION_BUFFER = 1 }
[Flags] public enum D3D11_BUFFEREX_SRV_FLAG { D3D11_BUFFEREX_SRV_FLAG_RAW = 0x1 }
[Flags] public enum D3D11_BUFFER_UAV_FLAG { D3D11_BUFFER_UAV_FLAG_RAW = 0x1 }
