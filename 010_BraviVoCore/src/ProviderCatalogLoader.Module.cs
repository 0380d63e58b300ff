namespace BraviVo.Core;

public static partial class ProviderCatalogLoader
{
    /// <summary>
    /// Reads the parent's module pin back into its catalog values: the root by enum name, the
    /// architecture by its wire name and a safe relative module path. Anything else gives null
    /// and <paramref name="missing"/> holds the code.
    /// </summary>
    public static (ModuleRoot Root, WorkerArchitecture Architecture)? ParseModule(WorkerModule module, out string? missing)
    {
        missing = "PROVIDER_PROFILE_INVALID";
        if (!Enum.GetNames<ModuleRoot>().Contains(module.ModuleRoot, StringComparer.Ordinal)
            || !ReleasePackage.IsSafeRelativePath(module.ModulePath))
            return null;
        foreach (var architecture in Enum.GetValues<WorkerArchitecture>())
        {
            if (WorkerProtocol.ArchitectureName(architecture) != module.Architecture) continue;
            missing = null;
            return (Enum.Parse<ModuleRoot>(module.ModuleRoot), architecture);
        }
        return null;
    }

    /// <summary>Verifies the provider catalog against its proof, then reads it.</summary>
    public static (CatalogVerification Verification, ProviderCatalog? Catalog) LoadVerified(
        byte[] catalog, byte[] proof, IReadOnlyList<TrustedCatalogKey> anchors, CatalogState? state, DateTimeOffset now) =>
        CatalogTrust.LoadVerified("providers", catalog, proof, anchors, state, now, Load);
}
