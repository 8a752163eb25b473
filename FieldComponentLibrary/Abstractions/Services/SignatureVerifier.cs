using System.IO.Abstractions;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Ellera.FieldComponentLibrary.Abstractions.Interfaces;

namespace Ellera.FieldComponentLibrary.Abstractions.Services;

/// <summary>
/// Checks a file's Authenticode signature with WinVerifyTrust and, when a thumbprint is expected,
/// that the signer's certificate has it. Only Windows can verify a signature; elsewhere no file
/// counts as validly signed.
/// </summary>
public class SignatureVerifier : ISignatureVerifier
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public bool IsSignatureValid(IFileInfo file, bool checkRevocation, bool checkWholeChain, string? expectedThumbprint)
    {
        if (!OperatingSystem.IsWindows() || !file.Exists)
        {
            return false;
        }

        var fileInfo = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = file.FullName };
        var fileInfoPointer = Marshal.AllocHGlobal(fileInfo.Size);
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var data = new WinTrustData
            {
                Size = Marshal.SizeOf<WinTrustData>(),
                UiChoice = 2, // none
                RevocationChecks = checkRevocation ? 1u : 0u, // whole chain or none
                UnionChoice = 1, // file
                File = fileInfoPointer,
                StateAction = 0,
                ProviderFlags = checkRevocation ? checkWholeChain ? 0x40u : 0x20u : 0x10u // chain, end certificate or no revocation check
            };
            if (WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, data) != 0)
            {
                return false;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPointer);
        }

        if (string.IsNullOrWhiteSpace(expectedThumbprint))
        {
            return true;
        }

#pragma warning disable SYSLIB0057
        using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(file.FullName));
#pragma warning restore SYSLIB0057
        return string.Equals(signer.Thumbprint, expectedThumbprint.Replace(" ", string.Empty), StringComparison.OrdinalIgnoreCase);
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int Size;
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WinTrustData
    {
        public int Size;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public string? UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
