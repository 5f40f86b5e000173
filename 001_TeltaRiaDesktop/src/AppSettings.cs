/*
 * Stores the desktop app's settings as one immutable record, persisted as camel-cased JSON under
 * the local application data folder. Save writes a temporary file and swaps it in, keeping a
 * GUID-named backup of the old file during the swap. Load reads the file, or, when it is missing,
 * the newest readable backup, and falls back to defaults. Both take a per-path lock striped over a
 * small pool, so they serialize within the process. Validate checks connection and stream values
 * before use, and the extension classes map the enums to display labels and protocol strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TeltaRia.Desktop;

/// <summary>
/// Positional record whose parameter defaults are the out-of-the-box settings; JSON deserialization
/// binds through this constructor, so properties absent from the file take these values.
/// </summary>
internal sealed record AppSettings(
    string Address = "",
    int Port = 4747,
    string PairingCode = "",
    StreamResolution Resolution = StreamResolution.FullHd1080,
    StreamFrameRate FrameRate = StreamFrameRate.Fps30,
    CameraLens Camera = CameraLens.Back,
    bool StartWithWindows = true,
    AppAppearance Appearance = AppAppearance.Auto,
    int RotationDegrees = 0,
    bool WebcamEnabled = true,
    bool MicrophoneEnabled = false,
    bool SpeakerEnabled = false,
    int SpeakerVolume = 80,
    CameraFormatMode CameraFormat = CameraFormatMode.Automatic,
    double Zoom = 1,
    double FocusX = 0.5,
    double FocusY = 0.5,
    FreezeSettings? Freeze = null,
    bool AutoDiscovery = true,
    string? PhoneDeviceId = null,
    bool AutoIpRecovery = true,
    ZoomMode ZoomMode = ZoomMode.Crop,
    BackgroundSettings? Background = null,
    bool Mirror = false)
{
    internal static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TeltaRia");
    private static readonly string FilePath = Path.Combine(DirectoryPath, "settings.json");

    /// <summary>
    /// Sixteen lock objects shared by all paths; two different paths can land on the same gate,
    /// which only costs some extra waiting.
    /// </summary>
    private static readonly object[] FileGates = [.. Enumerable.Range(0, 16).Select(_ => new object())];

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Any failure on the way, including an unreadable or malformed main file, ends in a fresh
    /// default record rather than an exception.
    /// </summary>
    public static AppSettings Load(string? filePath = null)
    {
        filePath ??= FilePath;
        try
        {
            filePath = Path.GetFullPath(filePath);
            lock (FileGate(filePath))
            {
                if (File.Exists(filePath))
                {
                    // A file holding the JSON literal null deserializes to null, so defaults are
                    // used instead.
                    return ReadSettingsFile(filePath) ?? new AppSettings();
                }

                // Backups exist only when a previous save stopped mid-swap; the newest by write
                // time is tried first, and one that fails to read or parses to null falls through
                // to the next.
                foreach (var recoveryPath in RecoveryBackups(filePath).OrderByDescending(File.GetLastWriteTimeUtc))
                {
                    try
                    {
                        if (ReadSettingsFile(recoveryPath) is { } settings)
                        {
                            return settings;
                        }
                    }
                    catch (Exception exception) when (
                        exception is IOException or UnauthorizedAccessException or JsonException)
                    {
                    }
                }

                return new AppSettings();
            }
        }
        catch
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// Writes a temporary copy and swaps it in, keeping the old file as a GUID-named backup until
    /// the swap has finished, so an interrupted save leaves a file or a backup that Load recovers.
    /// </summary>
    public void Save(string? filePath = null)
    {
        // The full path is used for locking so relative and absolute spellings of one file share a
        // gate.
        filePath = Path.GetFullPath(filePath ?? FilePath);
        lock (FileGate(filePath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
            var temporary = $"{filePath}.{Guid.NewGuid():N}.tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(this, JsonOptions));
            // File.Replace moves the temporary file over the target and renames the old target to
            // a fresh backup name that RecoveryBackups will match.
            if (File.Exists(filePath)) File.Replace(temporary, filePath, $"{filePath}.{Guid.NewGuid():N}.backup");
            else File.Move(temporary, filePath);
            // Once the swap succeeds, every matching backup, including leftovers from earlier
            // interrupted saves, is removed; ToArray finishes the enumeration before deleting.
            foreach (var backup in RecoveryBackups(filePath).ToArray()) File.Delete(backup);
        }
    }

    /// <summary>
    /// Sharing Read and Delete lets other readers open the file and lets it be replaced or deleted
    /// while this stream is open.
    /// </summary>
    internal static FileStream OpenSettingsRead(string filePath) => new(
        filePath,
        FileMode.Open,
        FileAccess.Read,
        FileShare.Read | FileShare.Delete);

    private static AppSettings? ReadSettingsFile(string path)
    {
        using var stream = OpenSettingsRead(path);
        using var reader = new StreamReader(stream);
        return JsonSerializer.Deserialize<AppSettings>(reader.ReadToEnd(), JsonOptions);
    }

    /// <summary>
    /// Matches only names of the form settings file name, dot, 32 hex digits, ".backup", so
    /// unrelated files with a similar prefix are ignored.
    /// </summary>
    private static IEnumerable<string> RecoveryBackups(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!Directory.Exists(directory))
        {
            yield break;
        }

        var prefix = Path.GetFileName(path) + ".";
        foreach (var candidate in Directory.EnumerateFiles(directory, prefix + "*.backup"))
        {
            var name = Path.GetFileName(candidate);
            if (name.Length == prefix.Length + 32 + ".backup".Length &&
                Guid.TryParseExact(name[prefix.Length..^".backup".Length], "N", out _))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// The mask clears the sign bit so the modulo is never negative; a hash of -5 becomes
    /// 2147483643, which selects gate 11.
    /// </summary>
    private static object FileGate(string path)
    {
        // Windows paths are case-insensitive, so spellings of the same settings
        // file share one gate.
        return FileGates[(StringComparer.OrdinalIgnoreCase.GetHashCode(path) & int.MaxValue) % FileGates.Length];
    }

    /// <summary>
    /// Returns the first problem as a user-facing message, or null when every check passes; checks
    /// run in a fixed order, so only one message is reported at a time.
    /// </summary>
    public string? Validate()
    {
        var parsed = System.Net.IPAddress.TryParse(Address?.Trim(), out var address);
        var quad = Address?.Trim().Split('.') ?? [];
        if (!parsed || address!.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || quad.Length != 4)
        {
            return "Enter the IPv4 address shown on your phone.";
        }
        var octets = address.GetAddressBytes();
        // Accepts the private ranges 10/8, 172.16/12 and 192.168/16 plus link-local 169.254/16.
        var local = octets[0] == 10
            || (octets[0] == 172 && octets[1] is >= 16 and <= 31)
            || (octets[0] == 192 && octets[1] == 168)
            || (octets[0] == 169 && octets[1] == 254);
        if (!local)
        {
            return "Use the local USB or Wi-Fi address shown on your phone.";
        }
        if (Port is < 1 or > 65_535)
        {
            return "The port must be between 1 and 65535.";
        }
        // A null code makes the length comparison true, so All is never called on null.
        if (PairingCode?.Length != 6 || !PairingCode.All(char.IsAsciiDigit))
        {
            return "Enter the 6-digit pairing code shown on your phone.";
        }
        if (!Enum.IsDefined(FrameRate))
        {
            return "Choose 24, 30, or 60 fps.";
        }
        if (!Enum.IsDefined(Resolution))
        {
            return "Choose a supported output quality.";
        }
        if (!Enum.IsDefined(Camera))
        {
            return "Choose the front or back camera.";
        }
        if (RotationDegrees is not (0 or 90 or 180 or 270))
        {
            return "Choose a supported camera rotation.";
        }
        if (SpeakerVolume is < 0 or > 100)
        {
            return "Choose a speaker volume between 0 and 100.";
        }
        if (!Enum.IsDefined(CameraFormat))
        {
            return "Choose a supported camera format.";
        }
        if (!Enum.IsDefined(ZoomMode))
        {
            return "Choose Crop or Phone zoom.";
        }
        // NaN fails both range comparisons, so the IsFinite test is what rejects it.
        if (Zoom is < 1 or > 2.5 || !double.IsFinite(Zoom))
        {
            return "Choose a zoom between 1× and 2.5×.";
        }
        if (FocusX is < 0 or > 1 || FocusY is < 0 or > 1 || !double.IsFinite(FocusX) || !double.IsFinite(FocusY))
        {
            return "Choose a valid zoom focus position.";
        }
        return null;
    }
}

internal static class StreamResolutionExtensions
{
    /// <summary>
    /// Values outside the enum fall back to the 720p text, matching the other two mappings.
    /// </summary>
    public static string Label(this StreamResolution value) => value switch
    {
        StreamResolution.Sd480 => "480p",
        StreamResolution.Hd720 => "720p",
        StreamResolution.FullHd1080 => "Full HD",
        StreamResolution.UltraHd4K => "4K",
        _ => "720p",
    };

    public static string ProtocolValue(this StreamResolution value) => value switch
    {
        StreamResolution.Sd480 => "480p",
        StreamResolution.Hd720 => "720p",
        StreamResolution.FullHd1080 => "1080p",
        StreamResolution.UltraHd4K => "4k",
        _ => "720p",
    };

    /// <summary>
    /// Pixel size for each quality; 480p uses 854 wide to keep a 16:9 frame.
    /// </summary>
    public static System.Drawing.Size Dimensions(this StreamResolution value) => value switch
    {
        StreamResolution.Sd480 => new System.Drawing.Size(854, 480),
        StreamResolution.Hd720 => new System.Drawing.Size(1280, 720),
        StreamResolution.FullHd1080 => new System.Drawing.Size(1920, 1080),
        StreamResolution.UltraHd4K => new System.Drawing.Size(3840, 2160),
        _ => new System.Drawing.Size(1280, 720),
    };
}

internal static class StreamFrameRateExtensions
{
    /// <summary>
    /// Uses the enum's numeric value, so Fps30 gives "30 fps".
    /// </summary>
    public static string Label(this StreamFrameRate value) => $"{(int)value} fps";
    /// <summary>
    /// Invariant culture keeps the protocol string as plain ASCII digits whatever the system
    /// locale.
    /// </summary>
    public static string ProtocolValue(this StreamFrameRate value) =>
        ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture);
}

internal static class CameraLensExtensions
{
    public static string Label(this CameraLens value) => value == CameraLens.Front ? "Front camera" : "Back camera";
    public static string ProtocolValue(this CameraLens value) => value == CameraLens.Front ? "front" : "back";
}

/// <summary>
/// Stored in the settings JSON as its ordinal number, since no string enum converter is configured,
/// so reordering members changes what saved files mean.
/// </summary>
internal enum StreamResolution { Sd480, Hd720, FullHd1080, UltraHd4K }

// The numeric value is the frame rate itself.
internal enum StreamFrameRate { Fps24 = 24, Fps30 = 30, Fps60 = 60 }

internal enum CameraLens { Front, Back }

internal enum CameraFormatMode { Automatic, Standard, Compatibility }

internal enum ZoomMode { Crop, Phone }

internal enum AppAppearance { Auto, Light, Dark }
