/*
 * Holds the background-replacement settings as an immutable record, works out which processor path
 * applies, and repairs or checks the stored values. Normalize fixes out-of-range fields and, when
 * a processor is chosen, reapplies WithProcessor so the GPU and calibration flags agree with it.
 * Validate returns a message for the user, or null when the settings pass. EffectiveProcessor
 * falls back to the two older flags when Processor is null or undefined, and ProcessorOptions
 * turns the result into four flags for processing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TeltaRia.Desktop;

internal readonly record struct BackgroundProcessorOptions(
    bool ForceCpu,
    bool Calibrate,
    bool GpuInput,
    bool GpuComposition);

internal sealed record BackgroundSettings(
    bool Enabled = false,
    string? AssetId = null,
    string? DisplayName = null,
    BackgroundProcessing Processing = BackgroundProcessing.Computer,
    bool KeepChair = false,
    BackgroundQuality Quality = BackgroundQuality.High,
    bool GpuComposition = true,
    bool CalibrateAcceleration = true,
    BackgroundProcessor? Processor = null,
    int BufferMilliseconds = 0)
{
    /// <summary>
    /// Example: with Processor null, GpuComposition true and CalibrateAcceleration false, the
    /// result is Gpu. With GpuComposition false, the result is Legacy whatever the calibration flag
    /// holds.
    /// </summary>
    internal BackgroundProcessor EffectiveProcessor => Processor is { } selected && Enum.IsDefined(selected)
        ? selected
        : GpuComposition
            ? CalibrateAcceleration ? BackgroundProcessor.Automatic : BackgroundProcessor.Gpu
            : BackgroundProcessor.Legacy;

    /// <summary>
    /// Legacy reaches the default arm and copies the stored flags, so calibration follows
    /// CalibrateAcceleration and both GPU flags follow GpuComposition.
    /// </summary>
    internal BackgroundProcessorOptions ProcessorOptions => EffectiveProcessor switch
    {
        BackgroundProcessor.Automatic => new BackgroundProcessorOptions(false, true, true, true),
        BackgroundProcessor.Gpu => new BackgroundProcessorOptions(false, false, true, true),
        BackgroundProcessor.Cpu => new BackgroundProcessorOptions(true, false, false, false),
        _ => new BackgroundProcessorOptions(
            false,
            CalibrateAcceleration,
            GpuComposition,
            GpuComposition),
    };

    /// <summary>
    /// Legacy keeps the existing flags unchanged. An undefined value throws, which is why Normalize
    /// clears undefined processors before it calls this.
    /// </summary>
    internal BackgroundSettings WithProcessor(BackgroundProcessor value) => value switch
    {
        BackgroundProcessor.Automatic => this with
        {
            Processor = value,
            GpuComposition = true,
            CalibrateAcceleration = true,
        },
        BackgroundProcessor.Gpu => this with
        {
            Processor = value,
            GpuComposition = true,
            CalibrateAcceleration = false,
        },
        BackgroundProcessor.Cpu => this with
        {
            Processor = value,
            GpuComposition = false,
            CalibrateAcceleration = false,
        },
        BackgroundProcessor.Legacy => this with { Processor = value },
        _ => throw new ArgumentOutOfRangeException(nameof(value)),
    };

    /// <summary>
    /// Accepts exactly 64 characters of lowercase hex, so an id with uppercase letters fails.
    /// </summary>
    internal static bool IsAssetId(string? value) =>
        value is { Length: 64 } && value.All(character =>
            (character is >= '0' and <= '9') || (character is >= 'a' and <= 'f'));

    internal BackgroundSettings Normalize()
    {
        // DisplayName keeps only its file-name part, cut to 160 characters. Any buffer other than
        // 0, 25 or 50 becomes 0.
        var normalized = this with
        {
            AssetId = IsAssetId(AssetId) ? AssetId : null,
            DisplayName = string.IsNullOrWhiteSpace(DisplayName)
                ? null
                : Path.GetFileName(DisplayName)[..Math.Min(Path.GetFileName(DisplayName).Length, 160)],
            Processing = Enum.IsDefined(Processing) ? Processing : BackgroundProcessing.Computer,
            Quality = Enum.IsDefined(Quality) ? Quality : BackgroundQuality.High,
            Processor = Processor is { } selected && Enum.IsDefined(selected) ? selected : null,
            BufferMilliseconds = BufferMilliseconds is 0 or 25 or 50 ? BufferMilliseconds : 0,
        };
        // Reapplying the processor overwrites stored flags that disagree with it. For example, Gpu
        // with CalibrateAcceleration true becomes false.
        return normalized.Processor is { } value ? normalized.WithProcessor(value) : normalized;
    }

    internal string? Validate(bool requireSelectionForEnable = true)
    {
        // Checks run in order and only the first failure is returned.
        if (AssetId is not null && !IsAssetId(AssetId))
        {
            return "Choose a valid background image.";
        }

        // Passing false lets an enabled record with no image through.
        if (Enabled && requireSelectionForEnable && AssetId is null)
        {
            return "Choose an image before enabling background replacement.";
        }

        return BufferMilliseconds is not (0 or 25 or 50)
            ? "Choose a processing buffer of 0, 25, or 50 ms."
            : null;
    }
}

/// <summary>
/// The last three delegates are optional and default to null.
/// </summary>
internal sealed record BackgroundSettingsActions(
    Func<BackgroundSettings> ReadSettings,
    Func<string> ReadStatus,
    Func<bool> ReadPending,
    Func<BackgroundSettings, string?> SetSettings,
    Func<string, CancellationToken, Task<BackgroundSettings>> ImportImage,
    Func<string, Bitmap?> LoadThumbnail,
    Action Retry,
    Func<bool>? CanRetry = null,
    Func<string?>? PhoneUnavailableReason = null,
    ProcessingDebugActions? Diagnostics = null);

internal enum BackgroundQuality { Balanced, High }

internal enum BackgroundProcessing { Computer, Phone }

// Stored as numbers and indexed by the processor combo, so the values are fixed.
internal enum BackgroundProcessor { Automatic = 0, Gpu = 1, Cpu = 2, Legacy = 3 }

internal enum BackgroundState { Off, WaitingForStream, Preparing, Active, Recovering, Failed }
