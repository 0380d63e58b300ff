/*
 * Gathers the workspace catalogs into one object. LoadEmbedded reads each JSON catalog from the
 * assembly's embedded resources through Read and passes the bytes to the matching loader. The
 * constructor stands in empty catalogs for any optional ones left out and indexes observed
 * upstream versions by package id. The With methods swap in a new calculation or app catalog and
 * reuse the other instances. PackagesFor turns a requirement name into the package ids the support
 * scan checks.
 */
using BraviVo.Core;
using BraviVo.Core.Calculations;

namespace BraviVo.Presentation;

/// <summary>Resolved package profile, portal, calculation, app, and latest-version data for a workspace.</summary>
public sealed class CatalogData
{
    public CatalogData(PortalCatalog portals, PackageCatalog packages, ProviderCatalog? providers = null, HelperCatalog? helpers = null,
        InstallerCatalog? installers = null, CalculationCatalog? calculations = null, AppCatalog? apps = null)
    {
        Portals = portals;
        Packages = packages;
        // Null optional catalogs become their Empty instances, so every catalog property is
        // non-null once the object is built.
        Providers = providers ?? ProviderCatalog.Empty;
        Helpers = helpers ?? HelperCatalog.Empty;
        Installers = installers ?? InstallerCatalog.Empty;
        Calculations = calculations ?? CalculationCatalog.Empty;
        Apps = apps ?? AppCatalog.Empty;
        // Only packages that report an observed upstream version get an entry, and keys compare
        // case-sensitively. A package id that appears twice makes ToDictionary throw, so
        // construction fails.
        LatestVersions = packages.Packages.Where(p => p.ObservedUpstreamVersion is not null)
            .ToDictionary(p => p.Id, p => p.ObservedUpstreamVersion!, StringComparer.Ordinal);
    }

    public PortalCatalog Portals { get; }
    public PackageCatalog Packages { get; }
    public ProviderCatalog Providers { get; }
    public HelperCatalog Helpers { get; }
    public InstallerCatalog Installers { get; }
    public CalculationCatalog Calculations { get; }
    public AppCatalog Apps { get; }

    public IReadOnlyList<PortalProfile> Profiles => Portals.Profiles;
    public IReadOnlyDictionary<string, string> LatestVersions { get; }

    /// <summary>
    /// First throws InvalidOperationException when no profile has the id; ids are matched exactly.
    /// </summary>
    public PortalProfile Profile(string id) => Profiles.First(p => p.Id == id);

    /// <summary>
    /// Any missing resource name stops the whole load with CatalogFormatException, so a partial
    /// CatalogData is never returned.
    /// </summary>
    public static CatalogData LoadEmbedded() => new(
        CatalogLoader.LoadPortalCatalog(Read("BraviVo.Catalog.portal-profiles.json")),
        CatalogLoader.LoadPackageCatalog(Read("BraviVo.Catalog.packages.draft.json")),
        ProviderCatalogLoader.Load(Read("BraviVo.Catalog.providers.json")),
        HelperCatalogLoader.Load(Read("BraviVo.Catalog.helpers.json")),
        InstallerCatalogLoader.Load(Read("BraviVo.Catalog.installers.json")),
        CalculationCatalogLoader.Load(Read("BraviVo.Catalog.calculations.json")),
        AppCatalogLoader.Load(Read("BraviVo.Catalog.apps.json")));

    public static AppCatalog LoadEmbeddedApps() => AppCatalogLoader.Load(Read("BraviVo.Catalog.apps.json"));

    /// <summary>
    /// Goes back through the constructor, so LatestVersions is rebuilt from the same Packages.
    /// </summary>
    public CatalogData With(CalculationCatalog calculations) => new(Portals, Packages, Providers, Helpers, Installers, calculations, Apps);
    public CatalogData With(AppCatalog apps) => new(Portals, Packages, Providers, Helpers, Installers, Calculations, apps);

    private static byte[] Read(string name)
    {
        using var resource = typeof(CatalogData).Assembly.GetManifestResourceStream(name)
            ?? throw new CatalogFormatException("CATALOG_RESOURCE_MISSING");
        // Copies the whole resource stream into memory so the loaders get a plain byte array after
        // the resource stream is disposed.
        using var stream = new MemoryStream(); resource.CopyTo(stream); return stream.ToArray();
    }

    /// <summary>
    /// Capability-to-package mapping used by the support scan. A personal qualified certificate
    /// requires the AKİS and eToken packages; the e-Devlet helper also needs java-x64, and the
    /// KEP, UETS and e-Devlet ID card signers need java-x64 only.
    /// </summary>
    public static IReadOnlyList<string> PackagesFor(string requirement) => requirement switch
    {
        "qualified-signature" or "personal-nes" => ["akis", "etoken"],
        "gib-signing-helper" => ["gib-signing-helper"],
        "arksigner" => ["arksigner"],
        "edevlet-helper" => ["edevlet-helper", "java-x64"],
        "kep-ptt-signer" or "kep-tnb-signer" or "edevlet-idcard-helper" or "uets-signer" => ["java-x64"],
        _ => []
    };
}
