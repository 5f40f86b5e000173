/*
 * Defines the decoded frame record and the decoder contract that turns one H.264 access unit into
 * a list of frames. Each frame carries an NV12 buffer, its size, sequence number, capture time,
 * rotation and optional phone background.
 */
using TeltaRia.Video;

namespace TeltaRia.Desktop;

internal sealed record DecodedVideoFrame(
    byte[] Nv12,
    int Width,
    int Height,
    long Sequence,
    long CapturedAtNanos,
    int RotationDegrees,
    VideoColorInfo ColorInfo = default,
    PhoneBackgroundFrame? PhoneBackground = null,
    // Measured at decoder handoff.
    long DecodedAt = 0,
    long SourceGeneration = 0,
    bool SourceMetadataKnown = true);

internal interface IH264FrameDecoder : IDisposable
{
    void Reset();

    IReadOnlyList<DecodedVideoFrame> Decode(byte[] accessUnit, long sequence, long capturedAtNanos,
        int rotationDegrees, bool keyFrame);
}
