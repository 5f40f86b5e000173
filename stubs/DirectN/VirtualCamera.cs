// Stands in for DirectN's Media Foundation virtual camera (MFCreateVirtualCamera, IMFVirtualCamera): a plain camera that accepts Start and Remove.
namespace DirectN;

public enum __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0001 { MFVirtualCameraType_SoftwareInProcess = 0 }
public enum __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0002 { MFVirtualCameraLifetime_System = 1 }
public enum __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0003 { MFVirtualCameraAccess_CurrentUser = 0 }

public interface IMFVirtualCamera
{
    HRESULT Start(object? callback);
    HRESULT Remove();
}

/// <summary>No camera device exists here: frames reach viewers through the shared frame file alone.</summary>
internal sealed class VirtualCamera : IMFVirtualCamera
{
    public HRESULT Start(object? callback) => HRESULTS.S_OK;
    public HRESULT Remove() => HRESULTS.S_OK;
}
