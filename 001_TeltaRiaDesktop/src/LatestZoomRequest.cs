/*
 * Each request stores the newest value, adds a numbered waiter and restarts a UI timer. When the
 * timer fires, one apply call runs with the latest value. Every waiter numbered up to the version
 * seen when it started is then completed with that call's outcome on the owner's thread. Requests
 * made during an apply stay pending and restart the timer afterwards, so only one apply runs at a
 * time.
 */
namespace TeltaRia.Desktop;

/// <summary>Coalesces rapid zoom changes to the newest target and completes only covered callers.</summary>
internal sealed class LatestZoomRequest<T> : IDisposable
{
	private readonly Control owner;
	private readonly Func<T, Task> apply;
	private readonly System.Windows.Forms.Timer debounce;
	private readonly List<(long Version, TaskCompletionSource Completion)> waiters = [];
	private T? latest;
	private long version;
	private bool running;
	private bool disposed;

	internal bool IsPending => waiters.Count != 0;

	internal LatestZoomRequest(Control owner, Func<T, Task> apply, int debounceMilliseconds = 150)
	{
		this.owner = owner;
		this.apply = apply;
		debounce = new System.Windows.Forms.Timer { Interval = debounceMilliseconds };
		debounce.Tick += DrainAsync;
	}

	internal Task RequestAsync(T value)
	{
		ObjectDisposedException.ThrowIf(disposed, this);
		latest = value;
		var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		// Versions start at 1; if requests 1 and 2 precede a tick and 3 arrives mid-apply, 1 and 2
		// complete and 3 triggers another round.
		waiters.Add((++version, completion));
		// Stopping before starting resets the interval, so a burst of requests spaced closer than
		// the interval fires only once.
		debounce.Stop();
		debounce.Start();
		return completion.Task;
	}

	private async void DrainAsync(object? sender, EventArgs args)
	{
		debounce.Stop();
		if (disposed || running || waiters.Count == 0) return;
		running = true;
		// The version is captured before awaiting, so requests added during apply are not
		// completed with an older value.
		long observed = version;
		var requested = latest!;
		Exception? failure = null;
		try {
			await apply(requested);
		} catch (Exception exception) {
			failure = exception;
		}
		if (disposed || owner.IsDisposed) return;
		try {
		// Waiters are completed and removed on the owner's thread, the same thread where
		// RequestAsync adds them.
		await owner.InvokeAsync(() => {
			if (disposed) return;
			foreach (var waiter in waiters.Where(item => item.Version <= observed).ToArray()) {
				waiters.Remove(waiter);
				if (failure is null) waiter.Completion.TrySetResult();
				else waiter.Completion.TrySetException(failure);
			}
			running = false;
			if (waiters.Count != 0) {
				debounce.Stop();
				debounce.Start();
			}
		});
		} catch (ObjectDisposedException) {
			return;
		}
	}

	public void Dispose()
	{
		disposed = true;
		debounce.Dispose();
		// Callers still waiting are failed rather than left waiting forever.
		foreach (var waiter in waiters)
			waiter.Completion.TrySetException(new IOException("The camera control was closed before zoom finished."));
		waiters.Clear();
	}
}
