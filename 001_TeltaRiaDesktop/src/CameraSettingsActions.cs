/*
 * Bundles camera-setting callbacks into one immutable record, whose last four members default to
 * null and need a null check before use.
 */
namespace TeltaRia.Desktop;

/// <summary>
/// Focus and camera zoom return tasks to await, while crop zoom is set and read synchronously.
/// </summary>
internal sealed record CameraSettingsActions(
    Func<CameraControlsState> ReadState,
    Func<string> UnavailableReason,
    Func<string, bool, Task> SetFocus,
    Func<double, Task> SetCameraZoom,
    Action<double> SetCropZoom,
    Func<double> ReadCropZoom,
    Func<ZoomMode>? ReadZoomMode = null,
    Action<ZoomMode>? SetZoomMode = null,
    Func<bool>? CanAdjustCrop = null,
    Func<object?>? ReadSession = null);
