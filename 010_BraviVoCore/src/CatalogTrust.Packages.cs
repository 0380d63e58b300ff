namespace BraviVo.Core;

public static partial class CatalogTrust
{
    /// <summary>The RSA catalog roots of this build: the release roots.</summary>
    public static IReadOnlyList<TrustedCatalogKey> ProductionAnchors => ReleaseTrust.Anchors;

    /// <summary>
    /// Verifies the package catalog against its proof, then reads it. Only a trusted catalog is
    /// read; one that does not parse is reported untrusted with the loader's code.
    /// </summary>
    public static (CatalogVerification Verification, PackageCatalog? Catalog) LoadVerifiedPackages(
        byte[] catalog, byte[] proof, IReadOnlyList<TrustedCatalogKey> anchors, CatalogState? state, DateTimeOffset now)
    {
        var verification = Verify("packages", catalog, proof, anchors, state, now);
        if (!verification.Trusted) return (verification, null);
        try
        {
            return (verification, CatalogLoader.LoadPackageCatalog(catalog));
        }
        catch (CatalogFormatException ex)
        {
            return (new CatalogVerification(false, ex.Code, "packages", verification.Sequence, null), null);
        }
    }
}
