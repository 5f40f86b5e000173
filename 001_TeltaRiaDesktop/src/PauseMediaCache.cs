/*
 * Holds the chosen pause file's bytes with its first frame already fitted, so playback can reuse
 * the bytes without rereading. Load reads the file unless bytes are passed in, then decodes an
 * image or, for any other content setting, a video's first frame.
 */
namespace TeltaRia.Desktop;

/// <summary>The currently selected pause content and its fitted first frame.</summary>
internal sealed class PauseMediaCache : IDisposable
{
    internal const long MaximumFileBytes = 100 * 1024 * 1024;
    public PauseMediaCache(byte[] data, Bitmap firstFrame) { Data = data; FirstFrame = firstFrame; }
    internal byte[] Data { get; }
    internal Bitmap FirstFrame { get; }
    internal Size Size => FirstFrame.Size;

    internal static PauseMediaCache Load(FreezeSettings settings, Size size, byte[]? cachedData = null)
    {
        var data = cachedData ?? ReadFile(settings.MediaPath);
        // Checked here as well because cachedData skips ReadFile's checks.
        if (data.Length > MaximumFileBytes) throw new InvalidDataException("Choose a pause file of 100 MB or smaller.");
        var firstFrame = settings.Content == FreezeContent.Image ? PauseMedia.LoadImage(data, size) : LoopingPauseVideo.FirstFrame(data, size);
        return new PauseMediaCache(data, firstFrame);
    }

    internal static byte[] ReadFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is <= 0 or > MaximumFileBytes) throw new InvalidDataException("Choose a nonempty pause file of 100 MB or smaller.");
        var data = new byte[checked((int)stream.Length)];
        stream.ReadExactly(data);
        // An extra byte after filling the buffer means the file grew since its length was read.
        if (stream.ReadByte() != -1) throw new IOException("The pause file changed while loading. Choose it again.");
        return data;
    }

    /// <summary>
    /// Only the bitmap is released; Data stays usable.
    /// </summary>
    public void Dispose() => FirstFrame.Dispose();
}
