/*
 * One snapshot of receive, decode and bitrate rates, drops and decode time.
 */
namespace TeltaRia.Desktop;

internal sealed record StreamMetrics(
    double ReceivedFramesPerSecond,
    double DecodedFramesPerSecond,
    double MegabitsPerSecond,
    long DroppedFrames,
    double DecodeMilliseconds,
    StreamPipelineMetrics? Pipeline = null,
    long ReportedAt = 0);
