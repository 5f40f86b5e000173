using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TeltaRia.Desktop;

/// <summary>Whether a file carries a valid Authenticode signature by Microsoft.</summary>
internal static class AuthenticodeTrust
{
    // WINTRUST_ACTION_GENERIC_VERIFY_V2: the signature must match the file and chain to a trusted root.
    private static readonly Guid VerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfo { public int Size; public IntPtr Path, File, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size; public IntPtr PolicyCallbackData, SipClientData; public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File; public int StateAction; public IntPtr StateData, UrlReference; public int ProviderFlags, UiContext; public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll")] private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    /// <summary>
    /// Windows must verify the signature, and the signer and the root its chain ends in must both
    /// be Microsoft's. Anything that cannot be checked, including a system without WinVerifyTrust,
    /// counts as unsigned.
    /// </summary>
    internal static bool IsMicrosoftSigned(string path)
    {
        try
        {
            if (!Verified(Path.GetFullPath(path))) return false;
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            using var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
            return chain.Build(signer) && IsMicrosoft(signer) && IsMicrosoft(chain.ChainElements[chain.ChainElements.Count - 1].Certificate);
        }
        catch (Exception) { return false; }
    }

    private static unsafe bool Verified(string fullPath)
    {
        fixed (char* name = fullPath)
        {
            var file = new FileInfo { Size = sizeof(FileInfo), Path = (IntPtr)name };
            // No UI (2), one file (1), no revocation look-up (0): setup runs offline.
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = (IntPtr)(&file) };
            var action = VerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
    }

    private static bool IsMicrosoft(X509Certificate2 certificate) =>
        certificate.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\n').Any(part => part.Trim() == "O=Microsoft Corporation");
}
