namespace BraviVo.Core;

public static partial class CatalogTrust
{
    /// <summary>The RSA catalog roots of this build: the release roots.</summary>
    public static IReadOnlyList<TrustedCatalogKey> ProductionAnchors => ReleaseTrust.Anchors;

    /// <summary>Verifies the package catalog against its proof, then reads it.</summary>
    public static (CatalogVerification Verification, PackageCatalog? Catalog) LoadVerifiedPackages(
        byte[] catalog, byte[] proof, IReadOnlyList<TrustedCatalogKey> anchors, CatalogState? state, DateTimeOffset now) =>
        LoadVerified("packages", catalog, proof, anchors, state, now, CatalogLoader.LoadPackageCatalog);

    /// <summary>
    /// Verifies the named catalog against its proof; only a trusted one is read with
    /// <paramref name="load"/>, and one that does not parse is reported untrusted with the loader's code.
    /// </summary>
    internal static (CatalogVerification Verification, T? Catalog) LoadVerified<T>(string name,
        byte[] catalog, byte[] proof, IReadOnlyList<TrustedCatalogKey> anchors, CatalogState? state, DateTimeOffset now,
        Func<byte[], T> load) where T : class
    {
        var verification = Verify(name, catalog, proof, anchors, state, now);
        if (!verification.Trusted) return (verification, null);
        try
        {
            return (verification, load(catalog));
        }
        catch (CatalogFormatException ex)
        {
            return (new CatalogVerification(false, ex.Code, name, verification.Sequence, null), null);
        }
    }
}
