/*
 * Records here carry a phone-side background session: a state snapshot, per-frame flags, the
 * framing view and optional diagnostics, plus the transport contract that produces snapshots.
 * Claim, configure and read each return a fresh PhoneBackgroundState, while upload returns
 * nothing. Snapshot equality covers only the positional values, so diagnostics never make two
 * snapshots differ.
 */
using System.Text.Json.Serialization;

namespace TeltaRia.Desktop;

internal sealed record PhoneBackgroundState(string SessionId, long SessionToken, long Revision,
    long CaptureGeneration, bool Enabled, string State, string Message,
    PhoneBackgroundView View, bool Supported = true, string? AssetHash = null)
{
    /// <summary>
    /// Null whenever Supported is true; otherwise Message, unless it is null, empty or whitespace,
    /// in which case the fixed text is used (Supported false with Message "  " yields the fallback
    /// sentence).
    /// </summary>
    internal string? UnavailableReason => Supported ? null
        : string.IsNullOrWhiteSpace(Message) ? "This phone cannot process backgrounds. Use Computer processing." : Message;

    // Descriptive-only and optional; not part of equality.
    // Declared last with a default so init-only construction and deconstruction stay unchanged.
    public PhoneBackgroundDiagnostics? Diagnostics { get; init; }

    /// <summary>
    /// Tuple equality over the ten positional members, with View compared by record value equality
    /// and Diagnostics left out.
    /// </summary>
    public bool Equals(PhoneBackgroundState? other)
        => other is not null
            && (SessionId, SessionToken, Revision, CaptureGeneration, Enabled, State, Message, View, Supported, AssetHash)
            == (other.SessionId, other.SessionToken, other.Revision, other.CaptureGeneration, other.Enabled,
                other.State, other.Message, other.View, other.Supported, other.AssetHash);

    /// <summary>
    /// Hashes exactly the members Equals compares, so equal snapshots hash alike; a new positional
    /// member must be added to both tuples.
    /// </summary>
    public override int GetHashCode()
        => (SessionId, SessionToken, Revision, CaptureGeneration, Enabled, State, Message, View, Supported, AssetHash)
            .GetHashCode();
}

// Defensively decodes the phone's segmentation diagnostics. The stage/error/exception vocabularies
// are closed: any unknown token degrades to a fixed non-identifying value, and numeric fields are
// clamped.
internal sealed record PhoneBackgroundDiagnostics
{
    public string Stage { get; }
    public string ErrorCode { get; }
    public string ExceptionType { get; }
    public int InitializationAttempt { get; }
    public bool RendererInitialized { get; }
    public bool SegmenterInitialized { get; }
    public int ModelInputWidth { get; }
    public int ModelInputHeight { get; }

    /// <summary>
    /// System.Text.Json builds instances through this constructor, matching parameters to JSON
    /// properties by name; with get-only properties, every deserialized value passes the filters
    /// below.
    /// </summary>
    [JsonConstructor]
    public PhoneBackgroundDiagnostics(string stage, string errorCode, string exceptionType,
        int initializationAttempt, bool rendererInitialized, bool segmenterInitialized,
        int modelInputWidth, int modelInputHeight)
    {
        // Matching is exact and case-sensitive, and null fails every pattern, so "Inference" or a
        // missing stage both become "unknown".
        Stage = stage is "egl_setup" or "inference" or "mask_read" or "gl_setup" or "segmenter_create"
            or "ready" or "mask_upload" or "worker_wait" or "scene_compose" or "encoder_submit"
            ? stage : "unknown";
        ErrorCode = errorCode is "none" or "protobuf_schema" or "model_asset" or "model_metadata"
            or "worker_timeout" or "gpu_delegate" or "input_format" or "model_output"
            or "gpu_render" or "unexpected" ? errorCode : "unexpected";
        ExceptionType = exceptionType is "none" or "mediapipe" or "illegal_argument" or "illegal_state"
            or "io" or "runtime" or "security" or "other" ? exceptionType : "other";
        // A value of -3 becomes 0, and 2_000_000 becomes 1_000_000.
        InitializationAttempt = Math.Clamp(initializationAttempt, 0, 1_000_000);
        RendererInitialized = rendererInitialized;
        SegmenterInitialized = segmenterInitialized;
        // A reported width of 10000 is stored as 8192, and a negative width as 0.
        ModelInputWidth = Math.Clamp(modelInputWidth, 0, 8192);
        ModelInputHeight = Math.Clamp(modelInputHeight, 0, 8192);
    }
}

internal sealed record PhoneBackgroundFrame(long SessionToken, long Revision,
    long CaptureGeneration, bool Enabled, bool Composed, bool Safe);

internal sealed record PhoneBackgroundView(double CropZoom, double FocusX, double FocusY, int ManualRotation);

internal interface IPhoneBackgroundTransport
{
    Task<PhoneBackgroundState> ClaimAsync(Guid sessionId, CancellationToken cancellation);

    Task UploadAsync(Guid sessionId, string hash, byte[] image, CancellationToken cancellation);

    Task<PhoneBackgroundState> ConfigureAsync(Guid sessionId, long revision, bool enabled, string? hash,
        PhoneBackgroundView view, CancellationToken cancellation);

    Task<PhoneBackgroundState> ReadAsync(Guid sessionId, CancellationToken cancellation);
}
