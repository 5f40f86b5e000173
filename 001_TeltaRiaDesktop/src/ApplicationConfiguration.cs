using System.Runtime.InteropServices;

namespace TeltaRia.Desktop;

/// <summary>
/// What newer WinForms generates from the project file; its default DPI mode, system aware, is
/// on .NET Framework the process setting made before the first window.
/// </summary>
internal static class ApplicationConfiguration
{
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    internal static void Initialize()
    {
        SetProcessDPIAware();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
