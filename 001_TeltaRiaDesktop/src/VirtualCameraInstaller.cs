/*
 * Installs the virtual camera component from an elevated run. TryFindPayload finds the eight
 * payload files near the app and checks that their version matches this app. PayloadFingerprint
 * hashes them into the name of a versioned folder under Program Files\TeltaRia. Install holds a
 * machine-wide mutex, installs the .NET 10 runtime first when none is found, and copies and
 * re-verifies the payload. It then registers the COM host through regsvr32, activates it and
 * prunes old version folders. NeedsInstallation runs the same checks read-only.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Microsoft.Win32;

namespace TeltaRia.Desktop;

/// <summary>Installs the offline camera payload and, when needed, the .NET runtime into Program Files and registers the camera.</summary>
internal static class VirtualCameraInstaller
{
    /// <summary>
    /// PayloadFingerprint hashes these names in this order, so reordering, adding or renaming an
    /// entry changes every fingerprint and therefore the install folder name.
    /// </summary>
    internal static readonly string[] PayloadFileNames =
    [
        "TeltaRia.VirtualCamera.comhost.dll",
        "TeltaRia.VirtualCamera.dll",
        "TeltaRia.VirtualCamera.deps.json",
        "TeltaRia.VirtualCamera.runtimeconfig.json",
        "DirectNCore.dll",
        "Microsoft.Windows.SDK.NET.dll",
        "WinRT.Runtime.dll",
        "TeltaRia.Video.dll"
    ];

    internal static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeltaRia");
    internal static string LogPath => Path.Combine(InstallRoot, "camera-install.log");

    internal static bool TryFindPayload(string appDirectory, out string? directory, out string? error)
    {
        // Candidates are tried in turn: for an app in ...\TeltaRia\app, first
        // ...\TeltaRia\app\camera, then ...\TeltaRia\camera. A folder with every file is still
        // skipped when its VirtualCamera.dll version differs from this app's.
        var app = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory));
        foreach (var candidate in new[] { Path.Combine(app, "camera"), Path.Combine(Path.GetDirectoryName(app)!, "camera") })
        {
            bool hasAllFiles() => PayloadFileNames.All(name => File.Exists(Path.Combine(candidate, name)));
            if (!hasAllFiles()) continue;
            if (!VirtualCameraRegistration.TryValidateCameraVersion(Path.Combine(candidate, "TeltaRia.VirtualCamera.comhost.dll"), out _)) continue;
            directory = candidate;
            error = null;
            return true;
        }
        directory = null;
        error = "The camera setup files are missing or do not match this app. Extract the complete TeltaRia ZIP and open app\\TeltaRia.exe again.";
        return false;
    }

    internal static bool NeedsInstallation()
    {
        if (!VirtualCameraRegistration.IsSupported) return false;
        var registered = VirtualCameraRegistration.RegisteredComHostPath();
        if (registered is null || !VirtualCameraRegistration.TryValidateCameraVersion(registered, out _) || !HasMachineRuntime()) return true;
        // Once registration and runtime are valid, setup is needed only when a payload is found
        // whose content differs from the registered folder. A missing payload returns false here.
        return TryFindPayload(AppContext.BaseDirectory, out var source, out _) && !PayloadMatches(source!, Path.GetDirectoryName(registered)!);
    }

    internal static bool PayloadMatches(string source, string installed)
    {
        try { return PayloadFingerprint(source) == PayloadFingerprint(installed); }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Each file adds its UTF-8 name and its own SHA-256 to an outer SHA-256, so both renamed and
    /// changed files alter the result. The output is 64 lowercase hex characters. A missing file
    /// throws from File.OpenRead.
    /// </summary>
    internal static string PayloadFingerprint(string source)
    {
        using var total = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var name in PayloadFileNames)
        {
            total.AppendData(System.Text.Encoding.UTF8.GetBytes(name));
            using var stream = File.OpenRead(Path.Combine(source, name));
            total.AppendData(SHA256.HashData(stream));
        }
        return Convert.ToHexString(total.GetHashAndReset()).ToLowerInvariant();
    }

    internal static bool HasMachineRuntime()
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        using var x64 = machine.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.NETCore.App");
        using var host = machine.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64");
        if (host?.GetValue("InstallLocation") is not string root || x64 is null) return false;
        // A value name counts only if it parses with major 10 and minor 0 and coreclr.dll exists
        // under InstallLocation\shared\Microsoft.NETCore.App\<name>. A registry entry whose files
        // are gone is therefore ignored.
        return x64.GetValueNames().Any(name => Version.TryParse(name, out var version)
            && version.Major == 10 && version.Minor == 0
            && File.Exists(Path.Combine(root, "shared", "Microsoft.NETCore.App", name, "coreclr.dll")));
    }

    internal static string? FindRuntimeInstaller(string appDirectory)
    {
        var app = Path.TrimEndingDirectorySeparator(Path.GetFullPath(appDirectory));
        // The first folder holding any valid installer wins, even if the other folder holds a
        // newer one.
        foreach (var directory in new[] { Path.Combine(app, "prerequisites"), Path.Combine(Path.GetDirectoryName(app)!, "prerequisites") })
        {
            if (!Directory.Exists(directory)) continue;
            // Versions compare numerically, so 10.0.12 ranks above 10.0.9 although it sorts lower
            // as text. An empty result yields a default tuple whose path is null.
            var selected = Directory.EnumerateFiles(directory, "dotnet-runtime-10.0.*-win-x64.exe")
                .Select(path => (path, version: RuntimeInstallerVersion(path)))
                .Where(item => item.version is not null)
                .OrderByDescending(item => item.version!)
                .FirstOrDefault();
            if (selected.path is not null) return selected.path;
        }
        return null;
    }

    private static Version? RuntimeInstallerVersion(string path)
    {
        return Version.TryParse(Path.GetFileName(path).Replace("dotnet-runtime-", "", StringComparison.Ordinal)
            .Replace("-win-x64.exe", "", StringComparison.Ordinal), out var version)
            && version.Major == 10 && version.Minor == 0
            ? version : null;
    }

    internal static int Install()
    {
        // Returns 5 before touching anything on an unsupported OS or without elevation. Any later
        // exception is caught below and returns 1.
        if (!VirtualCameraRegistration.IsSupported || !VirtualCameraRegistration.IsElevated()) return 5;
        Mutex? mutex = null;
        bool owned = false;
        try
        {
            mutex = new Mutex(false, @"Global\TeltaRia.CameraSetup");
            // The Global\ prefix makes the lock span sessions. An abandoned mutex still grants
            // ownership, so a crashed earlier run does not block setup.
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned) throw new IOException("Another TeltaRia camera setup is running. Wait for it to finish and try again.");
            if (!TryFindPayload(AppContext.BaseDirectory, out var source, out var payloadError)) throw new InvalidOperationException(payloadError);
            EnsureNoReparsePoints(InstallRoot);
            Directory.CreateDirectory(InstallRoot);
            var restartRequired = !HasMachineRuntime() && InstallRuntime();
            // Because the folder name is the content fingerprint, identical payloads reuse one
            // folder and changed content gets a new folder beside the old one.
            var version = Path.Combine(InstallRoot, "camera", "versions", PayloadFingerprint(source!));
            EnsureNoReparsePoints(version);
            Directory.CreateDirectory(version);
            foreach (var name in PayloadFileNames)
            {
                var from = Path.Combine(source!, name);
                var to = Path.Combine(version, name);
                EnsureNoReparsePoints(to);
                // A file whose SHA-256 already matches is kept. Anything else is overwritten,
                // which also repairs a partial earlier copy.
                if (File.Exists(to))
                {
                    using var existing = File.OpenRead(to);
                    using var source2 = File.OpenRead(from);
                    if (SHA256.HashData(existing).AsSpan().SequenceEqual(SHA256.HashData(source2))) continue;
                }
                File.Copy(from, to, overwrite: true);
            }
            // The folder is re-fingerprinted after copying, so a bad copy fails before the
            // registration is touched.
            if (!PayloadMatches(source!, version)) throw new IOException("Camera file verification failed. Extract the TeltaRia package again.");
            ConfigureFrameDirectory();
            var oldComHost = VirtualCameraRegistration.RegisteredComHostPath();
            CameraComponentMaintenance.MarkActivationPending();
            if (!VirtualCameraRegistration.TryRunRegSvr32(Path.Combine(version, "TeltaRia.VirtualCamera.comhost.dll"), out var regError))
            {
                // The previous host was captured before regsvr32 ran. It is re-registered only if
                // it lies inside InstallRoot, and the trailing separator keeps a sibling such as
                // TeltaRiaX from matching.
                if (oldComHost is not null && oldComHost.StartsWith(InstallRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    VirtualCameraRegistration.TryRunRegSvr32(oldComHost, out _);
                throw new InvalidOperationException(regError);
            }
            // A zero regsvr32 exit is not enough: the HKLM InprocServer32 value must now name the
            // new comhost, compared case-insensitively.
            if (!string.Equals(VirtualCameraRegistration.RegisteredComHostPath(), Path.Combine(version, "TeltaRia.VirtualCamera.comhost.dll"),
                StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Windows did not retain the camera registration. Try camera setup again.");
            var activated = CameraComponentMaintenance.TryActivate(version, out var activationError);
            var log = new System.Text.StringBuilder(activationError);
            if (activated)
            {
                var cleaned = CameraComponentMaintenance.CleanUnusedVersions(Path.GetDirectoryName(version)!, version, message => log.AppendLine().Append(message));
                log.AppendLine().Append($"Removed {cleaned} unused camera version(s).");
            }
            if (activated && !restartRequired) CameraComponentMaintenance.ClearActivationPending();
            else log.AppendLine().Append("Restart Windows to finish updating the TeltaRia camera. The phone preview can still be used.");
            WriteLog(log.ToString());
            return CameraComponentMaintenance.RestartRequired ? 3010 : 0;
        }
        catch (Exception exception)
        {
            WriteLog(exception.Message);
            return 1;
        }
        finally
        {
            if (owned) mutex!.ReleaseMutex();
            mutex?.Dispose();
        }
    }

    private static bool InstallRuntime()
    {
        var source = FindRuntimeInstaller(AppContext.BaseDirectory)
            ?? throw new FileNotFoundException("The offline .NET 10 runtime is missing. Extract the complete TeltaRia ZIP, including the prerequisites folder.");
        var destinationDirectory = Path.Combine(InstallRoot, "prerequisites");
        EnsureNoReparsePoints(destinationDirectory);
        Directory.CreateDirectory(destinationDirectory);
        var installer = Path.Combine(destinationDirectory, Path.GetFileName(source));
        EnsureNoReparsePoints(installer);
        // The installer is copied into InstallRoot\prerequisites unless it already runs from
        // there. The signature is checked on that copy, which is the file actually started.
        if (!string.Equals(Path.GetFullPath(source), installer, StringComparison.OrdinalIgnoreCase)) File.Copy(source, installer, overwrite: true);
        if (!AuthenticodeTrust.IsMicrosoftSigned(installer))
            throw new InvalidOperationException("The .NET installer does not have a valid Microsoft signature. Download a fresh TeltaRia package.");
        using var process = Process.Start(new ProcessStartInfo(installer)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "/install", "/quiet", "/norestart" }
        }) ?? throw new IOException("Windows could not start the .NET runtime installer.");
        // Waits up to 300,000 ms, five minutes, then kills the installer and its children. Kill
        // errors are ignored because the timeout exception follows anyway.
        if (!process.WaitForExit(300_000))
        {
            try { process.Kill(entireProcessTree: true); } catch { }
            throw new IOException("The .NET runtime installation timed out. Try setup again.");
        }
        var exitCode = process.ExitCode;
        // Both 0 and 3010 pass only if HasMachineRuntime then finds the runtime. Only 3010 makes
        // the caller record a pending restart.
        if (exitCode is not (0 or 3010) || !HasMachineRuntime())
            throw new IOException($"The .NET runtime could not be installed (exit code {process.ExitCode}). Restart Windows and try setup again.");
        return exitCode == 3010;
    }

    private static void ConfigureFrameDirectory()
    {
        EnsureNoReparsePoints(SharedFrameBuffer.DirectoryPath);
        var directory = Directory.CreateDirectory(SharedFrameBuffer.DirectoryPath);
        var security = directory.GetAccessControl();
        // Built-in Users get Modify, inherited by subfolders and files, so non-administrator
        // accounts can create, change and delete entries. SetAccessRule replaces an existing allow
        // rule for that group instead of adding a second one.
        security.SetAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None,
            AccessControlType.Allow));
        directory.SetAccessControl(security);
    }

    internal static void EnsureNoReparsePoints(string path)
    {
        // Walks from the full path up through each parent until GetDirectoryName returns null at
        // the root. Parts that do not exist yet are skipped, so a path can be checked before it is
        // created.
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Camera setup cannot install through a redirected folder. Reinstall TeltaRia in its standard location.");
        }
    }

    private static void WriteLog(string message)
    {
        try
        {
            EnsureNoReparsePoints(LogPath);
            Directory.CreateDirectory(InstallRoot);
            // Each call overwrites the log with one entry stamped in round-trip "O" format.
            // Failures are swallowed so logging never changes Install's exit code.
            File.WriteAllText(LogPath, $"{DateTimeOffset.Now:O}{Environment.NewLine}{message}{Environment.NewLine}");
        }
        catch { }
    }
}
