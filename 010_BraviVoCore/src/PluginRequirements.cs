using System.Security.Cryptography;
using System.Text.Json;

namespace BraviVo.Core;

/// <summary>
/// Eklentinin baslamak icin ihtiyac duydugu veritabani ve calistiricilar.
/// </summary>
public sealed record PluginRequirements(bool NeedsDatabase, bool NeedsPython, bool NeedsNode)
{
    /// <summary>Calistiricisi hazir olmayan bir motor icin donen kod.</summary>
    public const string RuntimeNotReady = "EKLENTI_CALISTIRICI_HAZIR_DEGIL";

    /// <summary>Imzali katalog satiri icin.</summary>
    public static PluginRequirements For(PluginCatalogEntry entry) =>
        new(entry.DataEngine == AppDataEngine.Postgresql,
            entry.Runtime == AppRuntimeKind.Python,
            entry.Runtime == AppRuntimeKind.Node);

    /// <summary>Yerel manifest icin.</summary>
    public static PluginRequirements For(PluginManifest manifest) =>
        new(manifest.Data.Engine == AppDataEngine.Postgresql,
            manifest.Runtime.Kind == "python",
            manifest.Runtime.Kind == "node");

    /// <summary>
    /// Katalog satiri ile manifest ayni calistiriciyi ve ayni veri motorunu mu bildiriyor?
    /// </summary>
    public static bool Matches(PluginCatalogEntry entry, PluginManifest manifest)
    {
        // The manifest names its runtime as a string, so it is mapped to the catalog's runtime
        // kind before the comparison.
        var manifestRuntime = AppOpenings.Runtime(manifest.Runtime.Kind);
        return manifestRuntime == entry.Runtime
            && manifest.Data.Engine == entry.DataEngine;
    }

    /// <summary>
    /// Calistirici python ya da node degilse baslatma reddedilir.
    /// </summary>
    public static string? StartRefusal(PluginManifest manifest)
    {
        // Only the exact lowercase strings "python" and "node" pass; any other value, including a
        // different case, is refused.
        if (manifest.Runtime.Kind is not ("python" or "node"))
        {
            return RuntimeNotReady;
        }

        return null;
    }

    /// <summary>
    /// Node bileseni kurulu degilse, surumu okunamiyorsa ya da manifestin istedigi en dusuk surumden eskiyse
    /// engelleyen kodu dondurur.
    /// </summary>
    public static string? NodeGate(PluginManifest manifest, string? installedVersion)
    {
        if (installedVersion is null)
        {
            return "NODECOMP_NOT_INSTALLED";
        }

        // Okunamayan surum damgasi kurulu degil sayilir.
        try
        {
            // Comparing the version with itself throws FormatException for an unreadable version
            // even when the manifest sets no minimum, so such a version is always caught below.
            _ = NumericVersionComparer.Compare(installedVersion, installedVersion);
            // With no MinComponent, any readable installed version passes.
            if (manifest.Runtime.MinComponent is { } floor
                && NumericVersionComparer.Compare(installedVersion, floor) < 0)
            {
                return "NODECOMP_ESKI";
            }
        }
        catch (FormatException)
        {
            // An unreadable version gets the same code as a missing one, so the caller handles
            // both the same way.
            return "NODECOMP_NOT_INSTALLED";
        }

        return null;
    }
}
