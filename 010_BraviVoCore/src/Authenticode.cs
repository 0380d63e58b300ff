/*
 * Checks a file's Authenticode signature through WinVerifyTrust on an already-open handle, with
 * revocation checked online for the whole chain. The result becomes a short code plus the
 * lowercase hex SHA-256 of the first signer's leaf certificate. CheckPublisher then accepts the
 * file only if that hash equals one of a list of pinned hashes. Callers keep the file open across
 * verification and use, as WindowsHelperService does.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace BraviVo.Core;

/// <summary>WinVerifyTrust sonucu: zincir ve iptal denetimi geçti mi, imzacı sertifikanın SHA-256'sı ve kod.</summary>
public sealed record AuthenticodeResult(bool Trusted, string? SignerSha256, string Code);

/// <summary>Authenticode imzası (wintrust.dll); iptal denetimi çevrimiçi, bütün zincir için.</summary>
public static class Authenticode
{
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The sequential, Unicode layout mirrors the native file-info structure, so Path marshals as a
    /// pointer to a wide string. Size tells the API which layout is being passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo
    {
        public uint Size;
        public string Path;
        public nint Handle;
        public nint KnownSubject;
    }

    /// <summary>
    /// The field order must match the native trust-data structure exactly, because it is passed by
    /// reference to WinVerifyTrust.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint Size;
        public nint PolicyCallbackData, SipClientData;
        public uint UiChoice, RevocationChecks, UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData, UrlReference;
        public uint ProvFlags, UiContext;
        public nint SignatureSettings;
    }

    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust")]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll", EntryPoint = "WTHelperProvDataFromStateData")]
    private static extern nint WTHelperProvDataFromStateData(nint state);
    [DllImport("wintrust.dll", EntryPoint = "WTHelperGetProvSignerFromChain")]
    private static extern nint WTHelperGetProvSignerFromChain(nint provData, uint signer, bool counterSigner, uint counterSignerIndex);

    /// <summary>Dosyayı açık tutamağından doğrular; <paramref name="note"/> sonucu bir satırla günlüğe bildirir.</summary>
    public static AuthenticodeResult VerifyOnline(SafeFileHandle file, string path, Action<string>? note)
    {
        // The file-info struct is copied into unmanaged memory because the trust data refers to it
        // by pointer. The path string is marshalled into that copy as well.
        var info = new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), Path = path, Handle = file.DangerousGetHandle() };
        var infoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        Marshal.StructureToPtr(info, infoPointer, false);
        // WTD_UI_NONE, WTD_REVOKE_WHOLECHAIN, WTD_CHOICE_FILE, WTD_STATEACTION_VERIFY.
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 1, UnionChoice = 1,
            File = infoPointer, StateAction = 1,
        };
        var action = GenericVerifyV2;
        try
        {
            // After this call the verify state stays in data.StateData. That state lets the signer
            // be read below, and it must be closed in finally.
            var status = WinVerifyTrust(-1, ref action, ref data);
            string? signer = null;
            if (status == 0)
            {
                // CRYPT_PROVIDER_SGNR.pasCertChain[0].pCert: the leaf certificate of the first signer.
                var provider = WTHelperGetProvSignerFromChain(WTHelperProvDataFromStateData(data.StateData), 0, false, 0);
                var chain = provider == 0 ? 0 : Marshal.ReadIntPtr(provider, 16);
                var context = chain == 0 ? 0 : Marshal.ReadIntPtr(chain, IntPtr.Size);
                if (context != 0)
                {
                    using var certificate = new X509Certificate2(context);
                    // The hash covers the signer certificate's DER bytes and gives 64 lowercase
                    // hex digits.
                    signer = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
                }
            }
            // A success status with no signer found still counts as invalid.
            var code = Code(status, signer);
            note?.Invoke($"Authenticode {System.IO.Path.GetFileName(path)}: {code} (0x{status:X8})");
            return new(code == "SIGNATURE_VERIFIED", signer, code);
        }
        finally
        {
            // Closing the state releases what the verify call kept, on every path including
            // exceptions. DestroyStructure frees the marshalled path before the block itself is
            // freed.
            data.StateAction = 2;   // WTD_STATEACTION_CLOSE
            WinVerifyTrust(-1, ref action, ref data);
            Marshal.DestroyStructure<FileInfo>(infoPointer);
            Marshal.FreeHGlobal(infoPointer);
        }
    }

    /// <summary>
    /// The status is reinterpreted as unsigned so it can be compared with the hex literals. Any
    /// status not listed becomes SIGNATURE_INVALID.
    /// </summary>
    private static string Code(int status, string? signer) => unchecked((uint)status) switch
    {
        0 => signer is null ? "SIGNATURE_INVALID" : "SIGNATURE_VERIFIED",
        0x800B0100 or 0x800B0003 or 0x800B0001 => "NOT_SIGNED",
        0x800B010C => "PUBLISHER_REVOKED",
        0x800B0101 => "CERT_EXPIRED",
        0x800B0111 => "PUBLISHER_DISTRUSTED",
        0x800B0109 or 0x800B010A => "CHAIN_UNTRUSTED",
        0x800B010E or 0x80092013 => "REVOCATION_UNKNOWN",
        _ => "SIGNATURE_INVALID",
    };

    /// <summary>İmza geçerli ve imzacı sabitlenmiş özetlerden biri mi; değilse nedenin kodu.</summary>
    public static (bool Trusted, string Code) CheckPublisher(AuthenticodeResult result, IReadOnlyList<string>? pins)
    {
        // An untrusted result or a missing signer passes its own code through. A null or empty pin
        // list is refused with PUBLISHER_UNPINNED.
        if (!result.Trusted || result.SignerSha256 is null) return (false, result.Code);
        if (pins is null || pins.Count == 0) return (false, "PUBLISHER_UNPINNED");
        // The comparison is ordinal, so pins must be written in lowercase hex to match the
        // computed hash.
        return pins.Contains(result.SignerSha256, StringComparer.Ordinal)
            ? (true, "PUBLISHER_VERIFIED")
            : (false, "PUBLISHER_PIN_MISMATCH");
    }
}
