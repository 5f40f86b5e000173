/*
 * Bundles a decoded frame with epoch tags, decode timestamp and optional buffer delay.
 */
namespace TeltaRia.Desktop;

internal sealed record BackgroundInput(
    DecodedVideoFrame Frame,
    long SourceEpoch,
    long EffectEpoch,
    long DecodedAt,
    int BufferMilliseconds = 0);
