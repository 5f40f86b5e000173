/*
 * Names and describes the camera format modes and decides whether compatibility formats apply. It
 * also stores that decision as a one-word file beside the shared frame buffer.
 */
namespace TeltaRia.Desktop;

internal static class CameraFormatModes
{
    /// <summary>
    /// An undefined enum value throws instead of producing a label.
    /// </summary>
    internal static string Label(this CameraFormatMode mode) => mode switch
    {
        CameraFormatMode.Automatic => "Automatic",
        CameraFormatMode.Standard => "Standard (all formats)",
        CameraFormatMode.Compatibility => "Compatibility (I420/YUY2)",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    internal static string Summary(this CameraFormatMode mode) => mode switch
    {
        CameraFormatMode.Automatic =>
            "Standard, switching to Compatibility while Discord is running.",
        CameraFormatMode.Standard =>
            "NV12, I420, YUY2 and RGB32. Best for Teams, Zoom, browsers and OBS.",
        CameraFormatMode.Compatibility =>
            "I420 and YUY2 only. Avoids per-frame conversion in Discord.",
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    /// <summary>
    /// Automatic, and any other value, follows whether a compatibility app is running. The two
    /// fixed modes ignore that flag.
    /// </summary>
    internal static bool UsesCompatibility(this CameraFormatMode mode, bool compatibilityAppRunning) =>
        mode switch
        {
            CameraFormatMode.Standard => false,
            CameraFormatMode.Compatibility => true,
            _ => compatibilityAppRunning
        };
}

internal static class CameraFormatProfileFile
{
    public static readonly string DefaultPath = PathFor(SharedFrameBuffer.FilePath);

    /// <summary>
    /// For a buffer at dir\frames.bin, this yields dir\frames.formats.
    /// </summary>
    public static string PathFor(string frameBufferPath) => Path.Combine(
        Path.GetDirectoryName(frameBufferPath)!,
        Path.GetFileNameWithoutExtension(frameBufferPath) + ".formats");

    public static void Write(string path, bool compatibility)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text is written to a sibling .new file first and then moved over the target,
        // overwriting any existing file, so the target is replaced whole rather than written in
        // place.
        string temporaryPath = path + ".new";
        File.WriteAllText(temporaryPath, compatibility ? "compatibility" : "standard");
        File.Move(temporaryPath, path, true);
    }
}
