/*
 * Immutable snapshot of camera and microphone permissions, device toggles, volume and echo
 * cancellation.
 */
namespace TeltaRia.Desktop;

internal sealed record DeviceState(
    bool CameraAllowed,
    bool MicrophoneAllowed,
    bool Webcam,
    bool Microphone,
    bool Speaker,
    int Volume,
    bool EchoCancellation);
