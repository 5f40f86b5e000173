/*
 * Watches running processes for a name starting with a compatibility prefix and reports changes.
 * Start polls once on the calling thread and then arms a timer that polls at the interval. Each
 * poll takes a process snapshot and records the first matching name under a lock. It raises
 * Changed only when the match differs, and raises Polled after every accepted poll. Stop and
 * Dispose halt the timer, and the running and disposed flags make late callbacks return without
 * updating anything.
 */
using System.Diagnostics;
using Timer = System.Threading.Timer;

namespace TeltaRia.Desktop;

internal sealed class CompatibilityAppMonitor : IDisposable
{
    internal static readonly string[] ProcessNamePrefixes = ["Discord"];

    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(3);

    private readonly Func<IReadOnlyCollection<string>> runningProcessNames;
    private readonly TimeSpan interval;
    private readonly Timer timer;
    private readonly object gate = new();
    private string? detected;
    private bool running;
    private bool disposed;

    public CompatibilityAppMonitor(TimeSpan? interval = null,
        Func<IReadOnlyCollection<string>>? runningProcessNames = null)
    {
        this.interval = interval ?? DefaultInterval;
        this.runningProcessNames = runningProcessNames ?? SnapshotProcessNames;
        // No due time is given, so the timer stays idle until Start arms it.
        timer = new Timer(_ => Poll());
    }

    public event Action<string?>? Changed;

    public event Action? Polled;

    public string? Detected { get { lock (gate) return detected; } }

    public void Start()
    {
        lock (gate)
        {
            if (disposed || running) return;
            running = true;
        }
        // The first poll runs before the timer is armed. The flags are checked again because Stop
        // or Dispose may have run in between.
        Poll();
        lock (gate)
            if (running && !disposed) timer.Change(interval, interval);
    }

    public void Stop()
    {
        lock (gate)
        {
            running = false;
            // Clearing detected does not raise Changed, so after the next Start any match is
            // reported as a change.
            detected = null;
            if (!disposed) timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }

    internal string? Poll()
    {
        string? match;
        // Enumeration errors return the previous result instead of reporting a change.
        try { match = Match(runningProcessNames()); }
        catch (Exception exception)
            when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            { return Detected; }
        bool changed;
        lock (gate)
        {
            if (!running || disposed) return detected;
            // Names are compared case-insensitively. A null match after an earlier detection
            // reports the app as gone.
            changed = !string.Equals(detected, match, StringComparison.OrdinalIgnoreCase);
            detected = match;
        }
        // Events are raised outside the lock, on the timer thread or on the thread that called
        // Start.
        if (changed) Changed?.Invoke(match);
        Polled?.Invoke();
        return match;
    }

    /// <summary>
    /// Returns the first name that starts with any prefix, ignoring case, so a process named
    /// "DiscordX" matches. Returns null when none match.
    /// </summary>
    internal static string? Match(IEnumerable<string> processNames) => processNames.FirstOrDefault(name =>
        ProcessNamePrefixes.Any(prefix => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));

    private static IReadOnlyCollection<string> SnapshotProcessNames()
    {
        var processes = Process.GetProcesses();
        // The names are copied out before every Process object is disposed.
        try { return processes.Select(process => process.ProcessName).ToArray(); }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            running = false;
        }
        timer.Dispose();
    }
}
