/*
 * Immutable records describe a camera's focus and zoom controls, its capture plan, and a combined
 * state holding the lens, a revision value and a switching flag.
 */
namespace TeltaRia.Desktop
{
    internal sealed record CameraControlsState(string Focus, bool FocusSupported, bool FocusLockSupported, string FocusState, double Zoom, double MinZoom, double MaxZoom);
    internal sealed record CameraCapturePlan(int RequestedFps, int SelectedFps, int Width, int Height, int AeMinFps, int AeMaxFps);
    /// <summary>
    /// Controls, Background and CapturePlan default to null, so a state can be created without
    /// them.
    /// </summary>
    internal sealed record CameraState(CameraLens Camera, long Revision, bool Switching, CameraControlsState Controls = null, PhoneBackgroundState Background = null, CameraCapturePlan CapturePlan = null);
}
