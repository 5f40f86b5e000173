/*
 * Exposes Stopwatch's high-resolution tick counter behind IBackgroundClock, so durations between
 * two captured timestamps can be computed or replaced.
 */
using System;
using System.Diagnostics;

namespace TeltaRia.Desktop;

internal sealed class BackgroundClock : IBackgroundClock
{
    public long Timestamp => Stopwatch.GetTimestamp();

    public TimeSpan Elapsed(long earlier, long later) => Stopwatch.GetElapsedTime(earlier, later);
}

internal interface IBackgroundClock
{
    long Timestamp { get; }

    TimeSpan Elapsed(long earlier, long later);
}
