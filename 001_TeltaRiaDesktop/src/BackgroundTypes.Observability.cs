/*
 * Declares the data used for background-processing diagnostics: one flat record that can hold any
 * measurement, plus enums that label what a sample is, why a decision was made and what failed.
 * Every sample field except its kind is nullable with a null default, so one type serves all
 * sample kinds and a sample fills in only what applies. A separate pair of records exposes
 * debug-capture control as callbacks and reports its status as a read-only snapshot.
 */
namespace TeltaRia.Desktop;

/// <summary>
/// Null means "not reported", which stays distinct from a measured zero. New fields can take a null
/// default so existing calls that pass named arguments keep compiling, but any call passing
/// arguments by position would shift onto the wrong field if one were inserted before its slot.
/// </summary>
internal sealed record ProcessingDebugSample(
    ProcessingDebugKind Kind,
    BackgroundProcessing? Processing = null,
    BackgroundQuality? Quality = null,
    BackgroundState? State = null,
    BackgroundProcessor? Processor = null,
    bool? Enabled = null,
    bool? KeepChair = null,
    bool? GpuRequested = null,
    bool? Calibrate = null,
    int? Width = null,
    int? Height = null,
    int? TargetFps = null,
    int? SelectedFps = null,
    int? AeMinFps = null,
    int? AeMaxFps = null,
    ProcessingDebugDecision? Decision = null,
    ProcessingDebugReason? Reason = null,
    double? MaskAgeMs = null,
    double? FrameAgeMs = null,
    double? SceneAgeMs = null,
    double? ForegroundCoverage = null,
    double? RawForegroundCoverage = null,
    double? MeanAlpha = null,
    double? MaximumAlpha = null,
    int? SourceWidth = null,
    int? SourceHeight = null,
    int? RotationDegrees = null,
    uint? ColorMatrix = null,
    uint? ColorRange = null,
    double? PreprocessingMs = null,
    double? InferenceMs = null,
    double? RefinementMs = null,
    double? ChairPreprocessingMs = null,
    double? ChairInferenceMs = null,
    ProcessingDebugProvider? ChairProvider = null,
    double? CompositionMs = null,
    double? AlphaSamplingMs = null,
    ProcessingDebugProvider? Provider = null,
    ProcessingDebugProvider? InputProvider = null,
    ProcessingDebugProvider? CompositionProvider = null,
    int? DeviceIndex = null,
    bool? InferenceFallback = null,
    bool? InputFallback = null,
    bool? CompositionFallback = null,
    long? Inferences = null,
    long? ReplacedInputs = null,
    int? RecoveryAttempts = null,
    double? CpuPercent = null,
    long? WorkingSetBytes = null,
    int? Gen2Collections = null,
    double? GcPauseMs = null,
    double? AllocatedBytesPerSecond = null,
    double? ReceivedFps = null,
    double? DecodedFps = null,
    double? DecodeMs = null,
    double? MegabitsPerSecond = null,
    long? DroppedFrames = null,
    StreamPipelineMetrics? StreamPipeline = null,
    double? StreamMetricsAgeMs = null,
    int? BufferMilliseconds = null,
    double? BufferWaitMs = null,
    bool? MaskMatched = null,
    long? BufferedFrameDrops = null,
    double? LatestInputAgeMs = null,
    double? InputGapMs = null,
    ProcessingDebugStage? FailureStage = null,
    ProcessingDebugFailure? Failure = null,
    int? FailureHResult = null,
    bool? PhoneSupported = null,
    PhoneBackgroundDiagnostics? PhoneDiagnostics = null);

/// <summary>
/// Kind is the only value a sample must supply.
/// </summary>
internal enum ProcessingDebugKind { Settings, CaptureRequest, Phone, PhoneState, Inference, Anomaly, ManualOutput, OutputFrame, Process, Failure }

internal enum ProcessingDebugStage { EngineSetup, Inference, Refinement, Output, PhoneCapability, ProcessSampling }

/// <summary>
/// Unknown is first, so default(ProcessingDebugFailure) is Unknown rather than a specific cause.
/// </summary>
internal enum ProcessingDebugFailure { Unknown, MissingFile, MissingNativeLibrary, InvalidData, Unauthorized, Canceled, NativeRuntime, Io, PhoneUnsupported }

/// <summary>
/// Members take their numbers from their order, so reordering any enum here changes the numeric
/// value stored or compared for each member.
/// </summary>
internal enum ProcessingDebugDecision { FreshMask, SceneBridge, InputGapHold, Safety, SafeBackground, PhoneHeld, PhoneSafeBackground }

/// <summary>
/// Cpu is the zero value and therefore the default.
/// </summary>
internal enum ProcessingDebugProvider { Cpu, Gpu, DirectML, Direct3D11, OpenCV }

// Zero is a healthy mask: a held phone frame reports it as a literal 0.
internal enum ProcessingDebugReason { MaskHealthy, MaskStale, MaskMissing, InputGapHold, Interrupted, Paused, ModeNeedsCamera, NoBackgroundSelected, UnavailableSafety, PreparingSafety, PhoneCatchingUp, PhoneWaiting, Failure }

// None means the capture is still running.
internal enum ProcessingDebugStop { None, Manual, Automatic, ByteLimit, WriteFailure, Shutdown }

/// <summary>
/// Start, Stop and OpenFolder return nothing, so a caller sees their effect only by calling Read
/// for a fresh state.
/// </summary>
internal sealed record ProcessingDebugActions(Func<ProcessingDebugState> Read, Action Start, Action Stop, Action OpenFolder);

/// <summary>
/// An immutable snapshot: it does not change once created, so a caller must read again to observe
/// progress such as RemainingSeconds.
/// </summary>
internal sealed record ProcessingDebugState(bool Running, bool Finishing, int RemainingSeconds, bool Failed, bool CanOpenFolder, bool HasCapture);
