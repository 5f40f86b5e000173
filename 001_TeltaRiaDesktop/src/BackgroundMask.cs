/*
 * Holds a per-pixel alpha result tagged with the source and effect epochs, sequence number and
 * timestamps of its input, plus per-stage timing and fallback details for debugging.
 */
namespace TeltaRia.Desktop;

internal sealed record BackgroundMask(
    float[] Alpha,
    int Width,
    int Height,
    long SourceEpoch,
    long EffectEpoch,
    long Sequence,
    long DecodedAt,
    long CompletedAt);

/// <summary>
/// Every timing and device field is optional, and the input provider defaults to Cpu.
/// </summary>
internal sealed record BackgroundEngineDebugMetrics(
    ProcessingDebugProvider Provider,
    ProcessingDebugProvider InputProvider = ProcessingDebugProvider.Cpu,
    int? DeviceIndex = null,
    double? PreprocessingMs = null,
    double? InferenceMs = null,
    bool InferenceFallback = false,
    bool InputFallback = false,
    ProcessingDebugFailure? FallbackFailure = null,
    int? FallbackHResult = null,
    double? ChairPreprocessingMs = null,
    double? ChairInferenceMs = null,
    ProcessingDebugProvider? ChairProvider = null);
