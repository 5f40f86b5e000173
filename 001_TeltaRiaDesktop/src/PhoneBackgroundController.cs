namespace TeltaRia.Desktop;

// Keeps one latest-configuration worker that also polls the phone's state. Queuing a later
// configuration invalidates older results before they can be applied.
internal sealed class PhoneBackgroundController : IDisposable
{
    private sealed record Request(
        long Version,
        bool Enabled,
        string? Hash,
        byte[]? Image,
        PhoneBackgroundView View,
        bool Reclaim,
        TaskCompletionSource Completion);

    private readonly object sync = new();
    private readonly CancellationTokenSource cancellation = new();
    private readonly SemaphoreSlim available = new(0, 1);
    private readonly IPhoneBackgroundTransport transport;
    private Request? pending;
    private long version;
    private long revision;
    private bool disposed;
    private readonly Task worker;
    private volatile bool hasClaimed;

    internal PhoneBackgroundController(
        IPhoneBackgroundTransport transport,
        Guid? session = null)
    {
        this.transport = transport;
        this.SessionId = session ?? Guid.NewGuid();
        // Constructors cannot be async, but the worker must begin when the controller is
        // created rather than waiting for another caller to submit a request.
        worker = Task.Run(RunAsync);
    }

    internal event Action<long, PhoneBackgroundState>? Confirmed;

    internal event Action<long, Exception>? Failed;

    internal Guid SessionId { get; }
    // True only after this controller has claimed the phone's background session.
    internal bool HasClaimed => hasClaimed;
    internal long Version => Interlocked.Read(ref version);
    internal Task Completion => worker;

    // Only the latest configuration is applied. Queuing a newer request cancels the completion
    // of a request that has not been picked up by the worker yet.
    internal Task QueueAsync(
        bool enabled,
        string? hash,
        byte[]? image,
        PhoneBackgroundView view,
        bool reclaim = false)
    {
        lock (sync)
        {
            if (disposed) return Task.FromCanceled(new CancellationToken(true));
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            long id = Interlocked.Increment(ref version);
            // A reclaim flag survives replacement, so a burst that supersedes a reclaim request
            // still resets the claim and upload.
            bool resetOwnership = reclaim || pending?.Reclaim == true;
            // The superseded request is never processed; its caller observes cancellation rather
            // than a result.
            pending?.Completion.TrySetCanceled();
            pending = new Request(id, enabled, hash, image, view, resetOwnership, completion);
            // Ensure at most one available token. This prevents a rapid burst from causing the
            // worker to drain several obsolete requests before reaching the current state.
            if (available.CurrentCount == 0) available.Release();
            return completion.Task;
        }
    }

    private async Task RunAsync()
    {
        PhoneBackgroundState? claimed = null;
        PhoneBackgroundState? confirmed = null;
        Request? applied = null;
        string? uploaded = null;
        try
        {
            while (!cancellation.IsCancellationRequested)
            {
                // The 750 ms timeout doubles as the poll interval; false here means no request
                // arrived in that time.
                bool woken = await available.WaitAsync(
                    TimeSpan.FromMilliseconds(750), cancellation.Token).ConfigureAwait(false);
                Request? request;
                lock (sync)
                {
                    request = pending;
                    pending = null;
                }

                if (request is null)
                {
                    // With no new request, poll the phone's state once a claimed configuration
                    // has been applied and is still the current one.
                    if (!woken && claimed is not null && applied is not null &&
                        applied.Version == Version)
                    {
                        try
                        {
                            var state = await transport.ReadAsync(SessionId, cancellation.Token).ConfigureAwait(false);
                            // Checks against the revision last sent, so a phone that moved on or
                            // restarted its capture is reported as a failure.
                            Validate(state, claimed, applied, revision);
                            // Confirm each observed status change rather than retaining a
                            // sticky state. Tokens, revision, and view remain locked to the
                            // requested configuration above.
                            if (state != confirmed && applied.Version == Version)
                            {
                                confirmed = state;
                                Confirmed?.Invoke(applied.Version, state);
                            }
                        }
                        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                        {
                            return;
                        }
                        catch (Exception ex)
                        {
                            // Clearing the confirmed state makes the next good poll raise
                            // Confirmed again after a failure.
                            confirmed = null;
                            if (applied.Version == Version) Failed?.Invoke(applied.Version, ex);
                        }
                    }
                    continue;
                }

                try
                {
                    // Claim the session before uploading or configuring. A reclaim drops the
                    // previous claim and upload.
                    if (request.Reclaim)
                    {
                        claimed = null;
                        uploaded = null;
                    }

                    // The claim is kept across requests and only fetched again after a reclaim, so
                    // one session token covers later uploads.
                    claimed ??= await transport.ClaimAsync(SessionId, cancellation.Token).ConfigureAwait(false);
                    // A missing or non-positive token is treated as a phone build without this
                    // protocol. A refused claim is not kept, so the next request claims again.
                    if (claimed.SessionToken <= 0)
                    {
                        claimed = null;
                        throw new InvalidDataException("Install the new Android prototype to use phone background processing.");
                    }
                    hasClaimed = true;
                    // A disabled request may still proceed on an unavailable phone, so turning the
                    // background off keeps working.
                    if (request.Enabled && claimed.UnavailableReason is { } claimFailure)
                    {
                        claimed = null;
                        throw new InvalidDataException(claimFailure);
                    }

                    // Never move the revision backwards; the phone may already hold a higher one
                    // from an earlier claim.
                    revision = Math.Max(revision, claimed.Revision);

                    PhoneBackgroundState state;
                    // Upload only when the asset differs from the last one sent in this claim;
                    // images are capped at 20 MiB.
                    if (request.Enabled && uploaded != request.Hash)
                    {
                        if (!BackgroundSettings.IsAssetId(request.Hash) || request.Image is not { Length: > 0 and <= 20 * 1024 * 1024 })
                        {
                            throw new InvalidDataException("Choose a valid background image for the phone.");
                        }
                        await transport.UploadAsync(
                            SessionId, request.Hash, request.Image, cancellation.Token).ConfigureAwait(false);
                        uploaded = request.Hash;
                    }

                    // Each configure uses a fresh, strictly increasing revision; checked makes
                    // overflow throw instead of wrapping.
                    long nextRevision = checked(++revision);
                    state = await transport.ConfigureAsync(
                        SessionId,
                        nextRevision,
                        request.Enabled,
                        request.Hash,
                        request.View,
                        cancellation.Token).ConfigureAwait(false);

                    // Applied is only updated after validation, so polling keeps comparing against
                    // the last confirmed request.
                    Validate(state, claimed, request, nextRevision);
                    applied = request;
                    confirmed = state;
                    // Events fire only for the newest version; the completion is still resolved
                    // for the caller of this request.
                    if (request.Version == Version) Confirmed?.Invoke(request.Version, state);
                    request.Completion.TrySetResult();
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    request.Completion.TrySetCanceled();
                    return;
                }
                catch (Exception ex)
                {
                    // A failure after an accepted claim leaves claim and upload in place, so the
                    // next request retries without reclaiming unless asked.
                    if (request.Version == Version) Failed?.Invoke(request.Version, ex);
                    request.Completion.TrySetException(ex);
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
    }

    private void Validate(
        PhoneBackgroundState state,
        PhoneBackgroundState claim,
        Request request,
        long expectedRevision)
    {
        if (request.Enabled && state.UnavailableReason is { } reason)
        {
            throw new InvalidDataException(reason);
        }

        if (state.SessionToken != claim.SessionToken ||
            state.Revision != expectedRevision ||
            state.Enabled != request.Enabled ||
            state.View != request.View ||
            state.CaptureGeneration <= 0 ||
            !Guid.TryParse(state.SessionId, out Guid observedId) ||
            observedId != SessionId ||
            (request.Enabled && state.AssetHash != request.Hash))
        {
            throw new InvalidDataException("The phone did not confirm the requested background view. Retry phone processing.");
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (disposed) return;
            disposed = true;
            // The pending request is cancelled under the lock so no later QueueAsync can replace
            // it after disposal.
            pending?.Completion.TrySetCanceled();
            pending = null;
        }
        cancellation.Cancel();
        // Dispose the wait primitives only after the worker has stopped, without blocking the
        // calling thread.
        _ = worker.ContinueWith(
            _ =>
            {
                // Disposing these before the worker exits could make WaitAsync or the token throw
                // ObjectDisposedException.
                available.Dispose();
                cancellation.Dispose();
            },
            TaskScheduler.Default);
    }
}
