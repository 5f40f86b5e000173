/*
 * Pairs a background state with a message and an optional optimized flag.
 */
namespace TeltaRia.Desktop;

internal sealed record BackgroundStatus(BackgroundState State, string Message, bool Optimized = false);
