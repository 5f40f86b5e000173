/*
 * Holds two fixed colour schemes, light and dark, each naming thirteen roles such as canvas, text,
 * accent and error, parsed from HTML hex strings. For picks one from the app appearance, and
 * settings controls take a palette through ApplyPalette to restyle themselves.
 */
using System.Drawing;

namespace TeltaRia.Desktop;

internal sealed record DesktopPalette(Color Canvas, Color Surface, Color Input, Color Text,
    Color Secondary, Color Border, Color Accent, Color OnAccent, Color Selection, Color OnSelection,
    Color Error, Color Success, Color Hover)
{
    internal static readonly DesktopPalette Light = new(
        Hex("#F3F5F7"), Hex("#FFFFFF"), Hex("#F6F8FA"), Hex("#172126"), Hex("#586570"),
        Hex("#D4DDE3"), Hex("#147D87"), Color.White, Hex("#DCEFF1"), Hex("#14626D"),
        Hex("#AF342E"), Hex("#256A48"), Hex("#E8EEF1"));
    internal static readonly DesktopPalette Dark = new(
        Hex("#15191D"), Hex("#20262C"), Hex("#181E24"), Hex("#EDF2F6"), Hex("#A8B5C0"),
        Hex("#3B4852"), Hex("#55CAD4"), Hex("#122429"), Hex("#254950"), Hex("#B5F2F5"),
        Hex("#FF9C94"), Hex("#87D7AC"), Hex("#303B44"));

    /// <summary>
    /// FromHtml parses the #RRGGBB strings above into opaque colours.
    /// </summary>
    private static Color Hex(string value) => ColorTranslator.FromHtml(value);

    /// <summary>
    /// Every appearance value except Dark maps to Light.
    /// </summary>
    internal static DesktopPalette For(AppAppearance appearance) =>
        appearance == AppAppearance.Dark ? Dark : Light;
}

internal interface ISettingsThemeControl
{
    void ApplyPalette(DesktopPalette palette);
}
