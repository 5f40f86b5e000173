/*
 * Keeps the installed virtual camera component current across updates. A restart marker file,
 * scheduled for deletion at the next boot, records that Windows must restart before an update
 * takes effect. Activation reads which camera module files the FrameServer service process has
 * loaded. If any of them live outside the destination directory, it stops and restarts that
 * service and checks again. Version cleanup deletes older version directories whose names and
 * contents match their payload fingerprint, deleting files through exclusive handles so a
 * directory is removed only when all its files can be.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TeltaRia.Desktop;

internal static class CameraComponentMaintenance
{
    /// <summary>
    /// 3010 is the well-known Windows code for success with a reboot required.
    /// </summary>
    internal const int RestartRequiredExitCode = 3010;
    internal const string RestartMessage =
        "Restart Windows to finish updating the TeltaRia camera. "
        + "The phone preview can still be used.";

    internal static string RestartMarker => Path.Combine(
        VirtualCameraInstaller.InstallRoot, "camera", "restart-required");

    /// <summary>
    /// This is true while the marker exists. The marker is removed by ClearActivationPending, or by
    /// Windows at the next boot.
    /// </summary>
    internal static bool RestartRequired => File.Exists(RestartMarker);

    internal static void MarkActivationPending()
    {
        VirtualCameraInstaller.EnsureNoReparsePoints(RestartMarker);
        File.WriteAllText(RestartMarker, RestartMessage);
        // MoveFileEx with a null destination and flag 4 (delay until reboot) registers the marker
        // for deletion when Windows next starts, so the pending state clears itself after a
        // restart.
        if (!MoveFileEx(RestartMarker, null, 4))
            throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    internal static void ClearActivationPending()
    {
        VirtualCameraInstaller.EnsureNoReparsePoints(RestartMarker);
        File.Delete(RestartMarker);
    }

    internal static bool TryActivate(string destination, out string details)
    {
        try
        {
            // The host is disposed on every path. Any failure, including failure to open the
            // service, becomes a false result with a message.
            using var host = new FrameServerHost();
            return Activate(host, destination, out details);
        }
        catch (Exception exception)
        {
            details = "Camera service refresh could not finish: " + exception.Message;
            return false;
        }
    }

    internal static bool Activate(ICameraHost host, string destination, out string details)
    {
        // A loaded module counts as current only when its directory equals the destination,
        // compared case-insensitively after full-path normalisation. An empty list, as returned
        // when the service is stopped, also passes.
        if (host.LoadedCameraPaths().All(path => string.Equals(
                Path.GetDirectoryName(Path.GetFullPath(path)),
                Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)))
        {
            details = "Windows has no older TeltaRia camera component loaded.";
            return true;
        }
        // Restart runs only when an older module is loaded. Success is judged by reading the
        // loaded paths again, not by Restart's result alone.
        if (!host.Restart() || !host.LoadedCameraPaths().All(path =>
                string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),
                Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase)))
        {
            details = "Windows is still holding the previous camera component. "
                + "Restart Windows to finish updating the TeltaRia camera. "
                + "The phone preview can still be used.";
            return false;
        }
        details = "The Windows camera service was refreshed to use the updated TeltaRia component.";
        return true;
    }

    internal static int CleanUnusedVersions(string versionsRoot, string registeredDirectory, Action<string> log)
    {
        VirtualCameraInstaller.EnsureNoReparsePoints(versionsRoot);
        if (!Directory.Exists(versionsRoot)) return 0;
        // Both paths are normalised and stripped of any trailing separator, so the string
        // comparisons below can match.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(versionsRoot));
        string registered = Path.TrimEndingDirectorySeparator(Path.GetFullPath(registeredDirectory));
        int removed = 0;
        foreach (string path in Directory.EnumerateDirectories(root))
        {
            List<SafeFileHandle> handles = [];
            try
            {
                string fullPath = Path.GetFullPath(path);
                string name = Path.GetFileName(fullPath);
                // Only direct children of the root are considered, and only those that are not the
                // registered version and whose names are 64 hex digits. Anything else is left
                // untouched.
                if (!string.Equals(Path.GetDirectoryName(fullPath), root,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fullPath, registered, StringComparison.OrdinalIgnoreCase)
                    || name.Length != 64 || !name.All(char.IsAsciiHexDigit)) continue;
                VirtualCameraInstaller.EnsureNoReparsePoints(fullPath);
                var files = Directory.GetFileSystemEntries(fullPath);
                // The directory must hold exactly as many entries as the payload list, each
                // carrying a payload name, and the payload fingerprint must equal the directory
                // name. A directory with extra or changed files is kept.
                if (files.Length != VirtualCameraInstaller.PayloadFileNames.Length
                    || files.Any(file =>
                        !VirtualCameraInstaller.PayloadFileNames.Contains(Path.GetFileName(file),
                            StringComparer.OrdinalIgnoreCase))) continue;
                foreach (var file in files) VirtualCameraInstaller.EnsureNoReparsePoints(file);
                if (!string.Equals(VirtualCameraInstaller.PayloadFingerprint(fullPath), name,
                        StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var file in files)
                {
                    // Each file is opened with read and delete access, no sharing, OPEN_EXISTING,
                    // and without following reparse points, so no other process can hold it open
                    // meanwhile. One failed open abandons this directory.
                    var handle = CreateFile(file, 0x80000000 | 0x00010000, 0, 0,
                        3, 0x00200000, 0);
                    if (handle.IsInvalid)
                    {
                        int error = Marshal.GetLastWin32Error();
                        handle.Dispose();
                        throw new Win32Exception(error);
                    }
                    handles.Add(handle);
                }
                foreach (var handle in handles)
                {
                    // FileDispositionInfo set to 1 marks the file for deletion when its handle
                    // closes. Nothing is deleted until every handle has been marked.
                    int info = 1;
                    if (!SetFileInformationByHandle(handle, 4, ref info, sizeof(int)))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                // Closing the handles deletes the files, leaving an empty directory for the
                // non-recursive delete.
                foreach (var handle in handles) handle.Dispose();
                Directory.Delete(fullPath, false);
                removed++;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or Win32Exception)
            {
                // On failure, the delete mark is cleared on handles that are still open, so
                // closing them in finally leaves the files in place. The directory is then logged
                // and the loop moves on.
                foreach (var handle in handles.Where(handle => !handle.IsClosed))
                {
                    int disposition = 0;
                    SetFileInformationByHandle(handle, 4, ref disposition, sizeof(int));
                }
                log("Retained older camera files at " + path + ": " + exception.Message);
            }
            finally
            {
                foreach (var handle in handles) handle.Dispose();
            }
        }
        // The count includes only directories that were actually deleted.
        return removed;
    }

    /// <summary>
    /// Holds the service control manager handle and the FrameServer service handle. The constructor
    /// closes the manager handle if the service cannot be opened.
    /// </summary>
    private sealed class FrameServerHost : ICameraHost, IDisposable
    {
        private readonly nint manager;
        private readonly nint service;

        internal FrameServerHost()
        {
            manager = OpenSCManager(null, null, 0x0001);
            if (manager == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Requests only stop, start and query-status rights.
            service = OpenService(manager, "FrameServer", 0x0020 | 0x0010 | 0x0004);
            if (service == 0)
            {
                int error = Marshal.GetLastWin32Error();
                CloseServiceHandle(manager);
                throw new Win32Exception(error);
            }
        }

        private ServiceStatus Status()
        {
            // Level 0 is SC_STATUS_PROCESS_INFO, which fills the ServiceStatus layout, including
            // the process id.
            if (!QueryServiceStatusEx(service, 0, out var status,
                    Marshal.SizeOf<ServiceStatus>(), out _))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return status;
        }

        public string[] LoadedCameraPaths()
        {
            var status = Status();
            // State 1 is stopped, so nothing is loaded. Any other state than 4 (running), or
            // running with no process id, raises an IOException, which TryActivate turns into a
            // false result.
            if (status.State == 1) return [];
            if (status.State != 4 || status.ProcessId == 0)
                throw new IOException("The camera service is changing state.");
            using var process = Process.GetProcessById((int)status.ProcessId);
            // Returns the full file paths of modules in the service process that carry either
            // camera module name, matched case-insensitively.
            return process.Modules.Cast<ProcessModule>()
                .Where(module => module.ModuleName.Equals(
                    "TeltaRia.VirtualCamera.dll",
                    StringComparison.OrdinalIgnoreCase)
                    || module.ModuleName.Equals(
                        "TeltaRia.VirtualCamera.comhost.dll",
                        StringComparison.OrdinalIgnoreCase))
                .Select(module => module.FileName)
                .ToArray();
        }

        public bool Restart()
        {
            var status = Status();
            if (status.State == 1) return true;
            // The running process is held so that completion is recognised by its exit, not merely
            // by the service reaching the running state.
            using var original = Process.GetProcessById((int)status.ProcessId);
            // Sends stop (control 1) and ignores the result. It then polls every 200 ms for up to
            // 20 seconds, starting the service whenever it is seen stopped, until the old process
            // has exited and a running state with a process id appears.
            ControlService(service, 1, out _);
            var wait = Stopwatch.StartNew();
            while (wait.Elapsed < TimeSpan.FromSeconds(20))
            {
                var current = Status();
                if (current.State == 1) StartService(service, 0, 0);
                if (original.HasExited && current.State == 4 && current.ProcessId != 0)
                    return true;
                Thread.Sleep(200);
            }
            return false;
        }

        public void Dispose()
        {
            CloseServiceHandle(service);
            CloseServiceHandle(manager);
        }
    }

    /// <summary>
    /// The two service operations Activate relies on: reading the loaded module paths and
    /// restarting with a completion result.
    /// </summary>
    internal interface ICameraHost
    {
        string[] LoadedCameraPaths();
        bool Restart();
    }

    /// <summary>
    /// Matches the SERVICE_STATUS_PROCESS field order; its marshalled size is passed to
    /// QueryServiceStatusEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint Type; public uint State; public uint ControlsAccepted;
        public uint Win32ExitCode; public uint ServiceExitCode; public uint CheckPoint;
        public uint WaitHint; public uint ProcessId; public uint Flags;
    }
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenService(nint manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatusEx(nint service, int level,
        out ServiceStatus status, int size, out int needed);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(nint service, uint control, out ServiceStatus status);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool StartService(nint service, int count, nint arguments);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool MoveFileEx(string existing, string? destination, uint flags);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file,
        int infoClass, ref int info, int size);
}
