using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using BraviVo.Core;

namespace BraviVo.Providers;

/// <summary>
/// Admits a PKCS#11 module only from its catalog root (System32 or Program Files), built for the
/// pinned architecture and Authenticode-signed by a pinned publisher certificate.
/// </summary>
public static class ProviderModuleGate
{
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential)]
    struct TrustFileInfo { public int Size; public nint Path, File, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public int Size; public nint Policy, Sip; public int UiChoice, RevocationChecks, UnionChoice;
        public nint File; public int StateAction; public nint State, Url; public int ProvFlags, UiContext; public nint Settings;
    }

    [DllImport("wintrust.dll")]
    static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

    /// <summary>The admitted full path, or null and the refusal code.</summary>
    public static (string? Module, string? Detail) Open(ModuleRoot root, string modulePath,
        WorkerArchitecture architecture, IReadOnlyList<string> publisherSha256)
    {
        var folder = Environment.GetFolderPath(root switch
        {
            ModuleRoot.System32 => Environment.SpecialFolder.System,
            ModuleRoot.ProgramFiles => Environment.SpecialFolder.ProgramFiles,
            _ => Environment.SpecialFolder.ProgramFilesX86,
        });
        // Off Windows these folders do not exist, so no module is admitted there.
        if (folder.Length == 0) return (null, "MODULE_ROOT_MISSING");
        folder = Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(folder, modulePath));
        if (!full.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return (null, "MODULE_PATH_INVALID");
        if (!File.Exists(full)) return (null, "MODULE_NOT_FOUND");
        if (Machine(full) != (architecture == WorkerArchitecture.X64 ? 0x8664 : 0x014C)) return (null, "NATIVE_ARCH_MISMATCH");
        if (!SignedBy(full, publisherSha256)) return (null, "MODULE_SIGNATURE_UNTRUSTED");
        return (full, null);
    }

    /// <summary>The PE header's machine type, or 0 when the file is not a PE image.</summary>
    static int Machine(string path)
    {
        try
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            reader.BaseStream.Position = 0x3C;
            reader.BaseStream.Position = reader.ReadInt32();
            return reader.ReadUInt32() == 0x4550 ? reader.ReadUInt16() : 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException) { return 0; }
    }

    static bool SignedBy(string path, IReadOnlyList<string> pins)
    {
        var name = Marshal.StringToHGlobalUni(path);
        var file = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new TrustFileInfo { Size = Marshal.SizeOf<TrustFileInfo>(), Path = name }, file, false);
            // No UI, a file subject, no revocation fetch.
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = 2, UnionChoice = 1, File = file };
            var action = GenericVerifyV2;
            if (WinVerifyTrust(-1, ref action, ref data) != 0) return false;
            // The signer of an Authenticode file has no X509CertificateLoader counterpart.
#pragma warning disable SYSLIB0057
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return pins.Contains(Convert.ToHexStringLower(signer.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)), StringComparer.Ordinal);
        }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
        finally
        {
            Marshal.FreeHGlobal(file);
            Marshal.FreeHGlobal(name);
        }
    }
}
