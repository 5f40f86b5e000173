namespace TeltaRia.Desktop;

internal sealed record DeviceSetupStatus(
    string Camera,
    bool CanRepairCamera,
    string Audio,
    bool AudioReady,
    bool CanInstallAudio);

/// <summary>Synchronous device reads and asynchronous setup actions invoked by the UI.</summary>
internal sealed record SettingsActions(
    Func<DeviceSetupStatus> ReadDevices,
    Func<Task<string>> RepairCamera,
    Func<Task<string>> InstallAudio,
    Action<bool>? CaptureShortcut = null);
