/*
 * Chooses the frame that goes out while the phone composes the background. Enable, SetPending and
 * Waiting clear the expected state, and Confirm stores the state the phone confirmed. Compose
 * checks each frame's metadata against that state (session token, revision, capture generation)
 * and checks that the frame is no older than MaximumMaskAge. A matching frame is rotated and
 * cropped by the confirmed view and copied as the held scene. On a miss, the held scene is
 * repeated for up to MaximumSceneHold if frames are still compatible; otherwise the safe
 * compositor renders the desired view.
 */
using System.Drawing;
using TeltaRia.Video;

namespace TeltaRia.Desktop;

internal sealed class PhoneBackgroundOutputGate : IDisposable
{
    // Short protection for ordinary scheduling hitches. This is not a catch-up buffer: beyond
    // it the safe background replaces the held scene.
    internal static readonly TimeSpan MaximumSceneHold = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Supplies the timestamps that Compose, CanPublish and the held-scene checks compare through
    /// Elapsed.
    /// </summary>
    private readonly IBackgroundClock clock;
    /// <summary>
    /// Produces the fallback frame whenever no confirmed phone frame or held scene can be used;
    /// TurnOff disposes it.
    /// </summary>
    private readonly BackgroundCompositor safe = new();
    /// <summary>
    /// Last state passed by Confirm; while it is null, no phone frame counts as compatible.
    /// </summary>
    private PhoneBackgroundState? expected;
    /// <summary>
    /// Copy of the latest accepted frame: heldAt is the clock time of the copy, and heldSequence
    /// and heldDecodedAt identify the source frame so it is not copied twice.
    /// </summary>
    private DecodedVideoFrame? heldScene;
    private long heldAt;
    private long heldSequence;
    private long heldDecodedAt;
    /// <summary>
    /// Scratch buffer passed by ref to DigitalZoom.Apply and reused across frames.
    /// </summary>
    private byte[] cropped = [];
    /// <summary>
    /// View used by the safe fallback until SetPending or Confirm replaces it.
    /// </summary>
    private PhoneBackgroundView desired = new(1, 0.5, 0.5, 0);
    /// <summary>
    /// Read for every output frame, so a capture can start or stop between frames.
    /// </summary>
    private readonly Func<ProcessingDebugCapture?>? readDebugCapture;

    internal PhoneBackgroundOutputGate(
        IBackgroundClock clock,
        Func<ProcessingDebugCapture?>? readDebugCapture = null)
    {
        this.clock = clock;
        this.readDebugCapture = readDebugCapture;
    }
    internal bool Enabled { get; private set; }
    internal BackgroundStatus Status { get; private set; } = new(BackgroundState.Off, "Background is off", false);
    internal PhoneBackgroundState? Expected => expected;
    internal event Action<BackgroundStatus>? StatusChanged;

    internal void Enable(PhoneBackgroundView view)
    {
        Enabled = true;
        SetPending(view);
    }
    /// <summary>
    /// Drops the held scene so nothing composed before the new image is repeated.
    /// </summary>
    internal void SetImage(Bitmap image) { ClearScene(); safe.SetImage(image); }
    internal void SetPending(PhoneBackgroundView view)
    {
        // With expected cleared, Compose falls back to the safe background until Confirm runs.
        desired = view; expected = null; ClearScene();
        SetStatus(BackgroundState.Preparing, "Preparing phone background (prototype)…");
    }
    internal void Waiting()
    {
        expected = null; ClearScene();
        SetStatus(BackgroundState.WaitingForStream, "Phone background starts when your camera connects");
    }
    internal void Confirm(PhoneBackgroundState state)
    {
        // An identical state from repeated polling returns early, so the held scene survives.
        if (!Enabled || expected == state) return;
        if (!state.Enabled || !state.Supported || state.View is null ||
            state.State is "failed" or "unavailable" or "unsupported")
        {
            Fail(string.IsNullOrWhiteSpace(state.Message)
                ? "Phone background is unavailable. Retry or turn it off."
                : state.Message);
            return;
        }
        // The old held scene belongs to an earlier revision; the status stays Preparing until
        // Compose accepts a matching frame.
        ClearScene();
        expected = state;
        desired = state.View;
        SetStatus(BackgroundState.Preparing, "Waiting for the confirmed phone background frame…");
    }
    internal void Fail(string message)
    {
        expected = null; ClearScene(); SetStatus(BackgroundState.Failed, message);
    }
    internal void Invalidate()
    {
        expected = null; ClearScene();
        // A Failed status is kept so its message is not overwritten.
        if (Enabled && Status.State != BackgroundState.Failed)
            SetStatus(BackgroundState.Preparing, "Waiting for a fresh phone background…");
    }
    internal void ClearScene()
    {
        heldScene = null; heldAt = heldSequence = heldDecodedAt = 0;
    }
    internal void TurnOff()
    {
        Enabled = false;
        expected = null;
        ClearScene();
        safe.Dispose();
        cropped = [];
        SetStatus(BackgroundState.Off, "Background is off");
    }

    // Uses the confirmed view while the phone frame matches the expected state; otherwise the
    // last matching scene is repeated briefly before falling back to the safe background.
    internal DecodedVideoFrame Compose(
        DecodedVideoFrame frame,
        long decodedAt,
        out DecodedVideoFrame? approvedWide,
        out PhoneBackgroundView confirmedView)
    {
        // Defaults for the held and safe paths: no wide frame, and the desired view.
        approvedWide = null;
        confirmedView = desired;
        var metadata = frame.PhoneBackground;
        var age = clock.Elapsed(decodedAt, clock.Timestamp);
        // For example, an expected revision of 5 and a frame at revision 4 leave compatible false,
        // which clears the held scene and returns the safe frame.
        bool compatible = expected is { } state && metadata is not null &&
            metadata.Enabled && metadata.Composed && metadata.SessionToken == state.SessionToken &&
            metadata.Revision == state.Revision &&
            metadata.CaptureGeneration == state.CaptureGeneration;
        // A negative age, where decodedAt lies ahead of the clock, is rejected as well as one that
        // is too old.
        if (compatible && expected?.View is { } confirmed && age >= TimeSpan.Zero &&
            age <= BackgroundOutputGate.MaximumMaskAge)
        {
            confirmedView = confirmed;
            // Rotations wrap: 270 plus 180 gives 450, which becomes 90.
            var rotated = frame with { RotationDegrees = (frame.RotationDegrees + confirmed.ManualRotation) % 360 };
            var adjusted = DigitalZoom.Apply(rotated, confirmed.CropZoom, confirmed.FocusX, confirmed.FocusY, ref cropped);
            approvedWide = rotated;
            // A frame marked Safe is still returned, but it is not held, and it clears any held
            // scene.
            bool catchingUp = metadata!.Safe;
            // Keep a copy of the latest matching rotated/cropped frame so a short miss can
            // repeat it.
            if (!catchingUp && (heldScene is null || heldSequence != frame.Sequence || heldDecodedAt != decodedAt))
            {
                var buffer = heldScene?.Nv12;
                // The buffer is reused when the size matches, so the held scene keeps its own
                // pixels without allocating on every frame.
                if (buffer?.Length != adjusted.Nv12.Length) buffer = new byte[adjusted.Nv12.Length];
                adjusted.Nv12.CopyTo(buffer, 0);
                heldScene = adjusted with { Nv12 = buffer };
                heldAt = clock.Timestamp; heldSequence = frame.Sequence; heldDecodedAt = decodedAt;
            }
            if (catchingUp) ClearScene();
            SetStatus(catchingUp ? BackgroundState.WaitingForStream : BackgroundState.Active,
                catchingUp ? "Phone background is catching up…" : "Phone background active (prototype)");
            RecordDebugOutput(
                catchingUp ? ProcessingDebugDecision.PhoneSafeBackground : ProcessingDebugDecision.PhoneHeld,
                catchingUp ? ProcessingDebugReason.PhoneCatchingUp : 0, frame.Width, frame.Height,
                age.TotalMilliseconds);
            return adjusted;
        }
        // Only Active drops to Recovering; other states are left as they are.
        if (Status.State == BackgroundState.Active)
            SetStatus(BackgroundState.Recovering, "Waiting for a fresh confirmed phone frame…");
        if (!compatible) ClearScene();
        // The held scene is repeated only when frames are compatible and only the age check
        // failed, and only if it was copied within MaximumSceneHold; one copied 300 ms ago falls
        // through to the safe frame.
        if (compatible && heldScene is { } held)
        {
            var sceneAge = clock.Elapsed(heldAt, clock.Timestamp);
            if (sceneAge >= TimeSpan.Zero && sceneAge <= MaximumSceneHold)
            {
                RecordDebugOutput(
                    ProcessingDebugDecision.PhoneHeld, ProcessingDebugReason.MaskStale,
                    frame.Width, frame.Height, age.TotalMilliseconds, sceneAge.TotalMilliseconds);
                return held;
            }
        }
        var wideScene = frame with { RotationDegrees = (frame.RotationDegrees + desired.ManualRotation) % 360 };
        var safeFrame = safe.Compose(wideScene, desired.CropZoom, desired.FocusX, desired.FocusY, null);
        // The reason is Failure if the status is Failed, otherwise MaskStale if frames were
        // compatible, otherwise PhoneWaiting.
        RecordDebugOutput(
            ProcessingDebugDecision.SafeBackground,
            Status.State == BackgroundState.Failed ? ProcessingDebugReason.Failure :
            compatible ? ProcessingDebugReason.MaskStale : ProcessingDebugReason.PhoneWaiting,
            frame.Width, frame.Height, age.TotalMilliseconds);
        return safeFrame;
    }

    private void RecordDebugOutput(
        ProcessingDebugDecision decision,
        ProcessingDebugReason reason,
        int width,
        int height,
        double ageMs,
        double? sceneAgeMs = null)
    {
        var capture = readDebugCapture?.Invoke();
        // Records only when a capture exists and is running.
        if (capture is not { IsRunning: true }) return;
        capture.Record(new ProcessingDebugSample(
            ProcessingDebugKind.OutputFrame,
            Processing: BackgroundProcessing.Phone,
            State: Status.State,
            Width: width,
            Height: height,
            Decision: decision,
            Reason: reason,
            FrameAgeMs: ProcessingDebugCapture.Number(ageMs),
            SceneAgeMs: ProcessingDebugCapture.Number(sceneAgeMs)));
    }

    /// <summary>
    /// Repeats Compose's match and age rules, and also requires Enabled and a status other than
    /// Failed; the Safe flag is not checked.
    /// </summary>
    internal bool CanPublish(DecodedVideoFrame frame, long decodedAt) =>
        Enabled && expected is { } state && frame.PhoneBackground is { } metadata &&
        metadata.Enabled && metadata.Composed && metadata.SessionToken == state.SessionToken &&
        metadata.Revision == state.Revision &&
        metadata.CaptureGeneration == state.CaptureGeneration &&
        clock.Elapsed(decodedAt, clock.Timestamp) is { } age &&
        age >= TimeSpan.Zero && age <= BackgroundOutputGate.MaximumMaskAge &&
        Status.State != BackgroundState.Failed;

    /// <summary>
    /// Matches by reference, so only the exact object Compose returned as the held scene counts.
    /// </summary>
    internal bool IsHeldScene(DecodedVideoFrame frame) => ReferenceEquals(frame, heldScene);
    internal bool IsHeldSceneCurrent(DecodedVideoFrame frame) =>
        IsHeldScene(frame) && expected is not null &&
        clock.Elapsed(heldAt, clock.Timestamp) is { } age &&
        age >= TimeSpan.Zero && age <= MaximumSceneHold;

    /// <summary>
    /// Record equality removes duplicate updates, so StatusChanged fires only on a real change.
    /// </summary>
    private void SetStatus(BackgroundState state, string message)
    {
        var next = new BackgroundStatus(state, message, false);
        if (next == Status) return;
        Status = next;
        StatusChanged?.Invoke(next);
    }

    public void Dispose() => TurnOff();
}
