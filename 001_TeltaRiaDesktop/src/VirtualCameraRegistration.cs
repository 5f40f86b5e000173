/*
 * Registers the TeltaRia webcam with Windows Media Foundation and checks the COM host it depends
 * on. TryRegister and TryRemove both build an IMFVirtualCamera through DirectN with identical
 * type, lifetime, access, name and CLSID, then start or remove it. Before creating the camera, the
 * HKLM InprocServer32 entry must point into Program Files at a VirtualCamera.dll whose assembly
 * version equals this app's. The installer reuses the version check, regsvr32 runner, elevation
 * check and registry lookup.
 */
using System.Diagnostics;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using DirectN;
using Microsoft.Win32;

namespace TeltaRia.Desktop;

/// <summary>Outcome of registering the Windows Media Foundation virtual camera.</summary>
internal readonly record struct VirtualCameraRegistrationResult(
    bool Success,
    string? Error,
    bool Cancelled = false,
    bool RestartRequired = false);

/// <summary>
/// Registers and removes the TeltaRia virtual webcam with Windows Media Foundation.
/// Requires Windows 11 (build 22000 or later) and the
/// <c>TeltaRia.VirtualCamera.comhost.dll</c> registered from Program Files.
/// </summary>
internal static class VirtualCameraRegistration
{
    /// <summary>COM CLSID of the media source in TeltaRia.VirtualCamera.dll.</summary>
    internal const string SourceClsid = "16ae0afa-ed3e-41db-95b5-31c1c50a1156";

    /// <summary>File name of the virtual camera's COM host.</summary>
    internal const string ComHostFileName = "TeltaRia.VirtualCamera.comhost.dll";

    /// <summary>
    /// The braced CLSID here must stay identical to SourceClsid. RegisteredComHostPath reads this
    /// key's default value.
    /// </summary>
    private const string InprocServerKeyPath = @"SOFTWARE\Classes\CLSID\{16ae0afa-ed3e-41db-95b5-31c1c50a1156}\InprocServer32";

    /// <summary>Whether this system runs Windows 11 (build 22000) or later.</summary>
    public static bool IsSupported =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0);

    /// <summary>
    /// Create and start the TeltaRia virtual camera. Returns false with a user-facing error on failure.
    /// </summary>
    public static bool TryRegister(out string? error)
    {
        error = null;
        if (!IsSupported)
        {
            error = "The TeltaRia webcam device requires Windows 11. The receiver preview still works on Windows 10.";
            return false;
        }

        if (!TryEnsureComServerRegistered(out error))
            return false;

        // stage advances after each step so FriendlyError names the step that threw, creation or
        // start.
        var stage = "create the TeltaRia camera device";
        try
        {
            // Using declarations dispose in reverse order, so this handle is released after the
            // camera object when the method returns.
            using var _ = MediaFoundationRuntime.Acquire();

            // ThrowOnError turns a failing HRESULT into an exception, which the catch below maps
            // to a user message.
            Functions.MFCreateVirtualCamera(
                __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0001.MFVirtualCameraType_SoftwareInProcess,
                __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0002.MFVirtualCameraLifetime_System,
                __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0003.MFVirtualCameraAccess_CurrentUser,
                "TeltaRia",
                "{" + SourceClsid + "}",
                null,
                0,
                out var camera).ThrowOnError();
            using var device = new ComObject<IMFVirtualCamera>(camera);
            stage = "start the TeltaRia camera";
            device.Object.Start(null).ThrowOnError();
            return true;
        }
        catch (Exception exception)
        {
            error = FriendlyError(exception, stage);
            return false;
        }
    }

    /// <summary>Remove the TeltaRia virtual camera device; harmless when absent.</summary>
    public static bool TryRemove(out string? error)
    {
        error = null;
        // Unsupported systems report success because TryRegister never creates a camera there.
        if (!IsSupported)
            return true;

        try
        {
            using var _ = MediaFoundationRuntime.Acquire();
            // The arguments match TryRegister exactly, so Remove acts on the camera that call
            // created.
            Functions.MFCreateVirtualCamera(
                __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0001.MFVirtualCameraType_SoftwareInProcess,
                __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0002.MFVirtualCameraLifetime_System,
                __MIDL___MIDL_itf_mfvirtualcamera_0000_0000_0003.MFVirtualCameraAccess_CurrentUser,
                "TeltaRia",
                "{" + SourceClsid + "}",
                null,
                0,
                out var camera).ThrowOnError();
            using var device = new ComObject<IMFVirtualCamera>(camera);
            device.Object.Remove().ThrowOnError();
            return true;
        }
        catch (Exception exception)
        {
            error = FriendlyError(exception, "remove the TeltaRia camera");
            return false;
        }
    }

    private static bool TryEnsureComServerRegistered(out string? error)
    {
        // A pending restart blocks registration before the registry is even read.
        if (CameraComponentMaintenance.RestartRequired)
        {
            error = "Restart Windows to finish updating the TeltaRia camera. The phone preview can still be used.";
            return false;
        }
        var path = RegisteredComHostPath();
        // The separator suffix forces a real folder boundary. With Program Files at C:\Program
        // Files, a host under C:\Program Files (x86) fails because the next character is a space.
        if (!string.IsNullOrEmpty(path) && path.StartsWith(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return TryValidateCameraVersion(path, out error);
        error = "Choose Set up in TeltaRia to install the camera component. Windows will ask for administrator approval. Preview can still connect.";
        return false;
    }

    /// <summary>
    /// Whether the installed camera component was built for this exact app version
    /// (its AssemblyVersion reads straight from the dll header — no COM activation).
    /// </summary>
    internal static bool TryValidateCameraVersion(string comHostPath, out string? error)
    {
        // Equality covers all four version parts although the message shows three, so a difference
        // only in the fourth part still fails.
        var expected = typeof(VirtualCameraRegistration).Assembly.GetName().Version!;
        var vcam = Path.Combine(Path.GetDirectoryName(comHostPath)!, "TeltaRia.VirtualCamera.dll");
        try
        {
            // GetAssemblyName reads metadata without loading the assembly. A missing file or
            // non-.NET dll throws and gets the generic message.
            var actual = AssemblyName.GetAssemblyName(vcam).Version;
            if (actual == expected)
            {
                error = null;
                return true;
            }
            // actual is null when the dll carries no version; it is then shown as "unknown".
            error = $"The installed TeltaRia camera is version {actual?.ToString(3) ?? "unknown"}; this app requires {expected.ToString(3)}. " +
                "Choose Set up in TeltaRia to update it with the bundled installer. Preview can still connect.";
        }
        catch (Exception)
        {
            error = "The installed TeltaRia camera component could not be verified. Choose Set up to run the bundled installer. Preview can still connect.";
        }
        return false;
    }

    /// <summary>Runs <c>regsvr32.exe /s</c> on the COM host and bounds it to 30s.</summary>
    internal static bool TryRunRegSvr32(string comHostPath, out string? error)
    {
        error = null;
        // regsvr32 comes from the system directory, not the search path. /s suppresses its
        // dialogs, so results surface only through the exit code.
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "regsvr32.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "/s", comHostPath }
        };
        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                error = "Windows could not start regsvr32.exe to register the camera component.";
                return false;
            }
            // A run longer than 30 seconds is killed and reported. A kill failure is ignored
            // because the error is returned anyway.
            if (!process.WaitForExit(30_000))
            {
                try { process.Kill(); }
                catch { }
                error = "regsvr32.exe did not finish registering the TeltaRia camera component.";
                return false;
            }
            if (process.ExitCode != 0)
            {
                error = $"Registering \"{comHostPath}\" failed (regsvr32 exit code {process.ExitCode}).";
                return false;
            }
            return true;
        }
        catch (Exception exception)
        {
            error = "Windows could not register \"" + comHostPath + "\": " + exception.Message;
            return false;
        }
    }

    /// <summary>Whether this process has an elevated (full administrator) token.</summary>
    internal static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // A filtered User Account Control token is not in the Administrators role, so this is true
        // only for an elevated process.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>The comhost.dll path pinned in our protected HKLM registration, or null.</summary>
    internal static string? RegisteredComHostPath()
    {
        using var key = Registry.LocalMachine.OpenSubKey(InprocServerKeyPath);
        // Returns null when the key is absent, its default value is not a string, or the named
        // file no longer exists, so a stale registration reads as none.
        return key?.GetValue(null) is string path && File.Exists(path) ? path : null;
    }

    private static string FriendlyError(Exception exception, string stage)
    {
        // Win32Exception carries its code in NativeErrorCode and other exceptions in HResult. The
        // uint cast lets negative HRESULTs match the hex cases, and the fallback prints all eight
        // hex digits.
        var code = (uint)(exception is Win32Exception native ? native.NativeErrorCode : exception.HResult);
        return code switch
        {
            0x80040154 => $"Windows could not {stage}: the camera component is not registered. Rebuild TeltaRia or run the installer again, then use \"Repair Windows camera\" from the tray menu.",
            0x80070005 => $"Windows could not {stage} (access denied). Check camera permissions in Windows Settings and that no security policy blocks camera access. Use Set up if the camera component needs repair.",
            _ => $"Windows could not {stage}: {exception.Message} (0x{code:X8})"
        };
    }
}
