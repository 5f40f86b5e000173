namespace TeltaRia.Desktop;

// A read-only summary of stream timing gaps, drops and decoder state.
internal sealed record StreamPipelineMetrics(
    double MaximumPacketArrivalGapMs,
    double MaximumCaptureDeltaMs,
    double MaximumDecodeGapMs,
    double MaximumDeliveryGapMs,
    long SenderSequenceGapDrops,
    long CompressedQueueDrops,
    long CompressedResyncs,
    bool AwaitingKeyFrame,
    long DecodedOutputDrops,
    bool SoftwareDecodeRequested);
