using System.Diagnostics;
using System.Runtime.InteropServices;
using BraviVo.Core;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace BraviVo.Providers;

/// <summary>What one module showed: its identity, its slots and the public certificates on them.</summary>
public sealed record Pkcs11Listing(string State, string Code, string? Detail, WorkerLibrary? Library,
    IReadOnlyList<WorkerSlot> Slots, IReadOnlyList<(int Slot, byte[] Der)> Certificates);

/// <summary>
/// Lists the public X.509 certificates of a loaded PKCS#11 module through read-only sessions,
/// without a login, so no PIN is ever asked for.
/// </summary>
public static class Pkcs11ReadOnly
{
    public static Pkcs11Listing Enumerate(nint module)
    {
        // Pkcs11Interop binds by path; the path is the loaded module's own, so it binds to that same
        // instance and not to another copy of the file.
        if (LoadedPath(module) is not { } path) return new("unknown", "MODULE_NOT_PKCS11", null, null, [], []);
        try
        {
            var factories = new Pkcs11InteropFactories();
            using var library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, path, AppType.MultiThreaded);
            var info = library.GetInfo();
            var slots = new List<WorkerSlot>();
            var certificates = new List<(int Slot, byte[] Der)>();
            var all = library.GetSlotList(SlotsType.WithOrWithoutTokenPresent);
            for (var index = 0; index < all.Count; index++)
            {
                var flags = all[index].GetSlotInfo().SlotFlags;
                // A present token is read only when it is initialized; a blank one is not recognized.
                var recognized = flags.TokenPresent && all[index].GetTokenInfo().TokenFlags.TokenInitialized;
                slots.Add(new WorkerSlot(index, flags.TokenPresent, flags.HardwareSlot, flags.RemovableDevice, recognized));
                if (!recognized) continue;
                using var session = all[index].OpenSession(SessionType.ReadOnly);
                var found = session.FindAllObjects([
                    factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
                    factories.ObjectAttributeFactory.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509)]);
                foreach (var certificate in found)
                    certificates.Add((index, session.GetAttributeValue(certificate, [CKA.CKA_VALUE])[0].GetValueAsByteArray()));
            }
            return new("ok", slots.Any(s => s.Recognized) ? "CERTIFICATES_LISTED" : "PROVIDER_NO_TOKEN", null,
                new WorkerLibrary(info.ManufacturerId, info.LibraryDescription, info.LibraryVersion, info.CryptokiVersion),
                slots, certificates);
        }
        catch (Pkcs11Exception ex)
        {
            return new("unknown", "PROVIDER_CALL_FAILED", ex.RV.ToString(), null, [], []);
        }
    }

    /// <summary>The file of the loaded module that exports C_GetFunctionList.</summary>
    static string? LoadedPath(nint module)
    {
        if (!NativeLibrary.TryGetExport(module, "C_GetFunctionList", out var entry)) return null;
        using var self = Process.GetCurrentProcess();
        return self.Modules.Cast<ProcessModule>()
            .FirstOrDefault(m => entry >= m.BaseAddress && entry < m.BaseAddress + m.ModuleMemorySize)?.FileName;
    }
}
