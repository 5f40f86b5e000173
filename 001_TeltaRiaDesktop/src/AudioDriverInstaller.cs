namespace TeltaRia.Desktop;

/// <summary>
/// Speaker sharing captures the current Windows output as it is, so there is no audio driver to
/// install: <c>--install-audio</c> succeeds with nothing to do.
/// </summary>
internal static class AudioDriverInstaller
{
    internal static int Install() => 0;
}
