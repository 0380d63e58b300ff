/*
 * Turns embedded catalog JSON into typed catalogs through one shared reader and one set of
 * serializer options. Each loader passes its own code, so a failed read surfaces as a
 * CatalogFormatException carrying that code, which CatalogTrust.LoadVerified reports as untrusted.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVo.Core;

/// <summary>Gömülü katalogların ortak JSON okuması: snake_case alanlar, enum'lar ad olarak.</summary>
internal static class CatalogJson
{
    /// <summary>
    /// The snake_case policy maps a property named KeyId to key_id, and enums travel as their
    /// names. A required constructor parameter that is missing from the JSON fails the read rather
    /// than taking a default.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter() },
        RespectRequiredConstructorParameters = true,
    };

    /// <summary>Okunamayan ya da boş katalog <see cref="CatalogFormatException"/> fırlatır.</summary>
    internal static T Read<T>(byte[] json, string code) where T : class
    {
        try
        {
            // A literal null document deserializes to null and gets the same code as malformed
            // JSON. Only JsonException is translated; other exceptions pass through.
            return JsonSerializer.Deserialize<T>(json, Options) ?? throw new CatalogFormatException(code);
        }
        catch (JsonException)
        {
            throw new CatalogFormatException(code);
        }
    }
}

/// <summary>İş (portal) ve paket kataloglarının okuyucusu.</summary>
public static class CatalogLoader
{
    public static PortalCatalog LoadPortalCatalog(byte[] json)
    {
        var catalog = CatalogJson.Read<PortalCatalog>(json, "PORTAL_CATALOG_INVALID");
        // Profile ids are compared ordinally, so ids that differ only in case count as distinct.
        if (catalog.Profiles.Select(p => p.Id).Distinct(StringComparer.Ordinal).Count() != catalog.Profiles.Count)
            throw new CatalogFormatException("PORTAL_CATALOG_DUPLICATE_ID");
        return catalog;
    }

    public static PackageCatalog LoadPackageCatalog(byte[] json) => CatalogJson.Read<PackageCatalog>(json, "PACKAGE_CATALOG_INVALID");
}

public static partial class HelperCatalogLoader
{
    public static HelperCatalog Load(byte[] json) => CatalogJson.Read<HelperCatalog>(json, "HELPER_CATALOG_INVALID");
}

public static partial class InstallerCatalogLoader
{
    public static InstallerCatalog Load(byte[] json) => CatalogJson.Read<InstallerCatalog>(json, "INSTALLER_CATALOG_INVALID");
}

public static partial class ProviderCatalogLoader
{
    public static ProviderCatalog Load(byte[] json) => CatalogJson.Read<ProviderCatalog>(json, "PROVIDER_CATALOG_INVALID");
}

public static partial class AppCatalogLoader
{
    public static AppCatalog Load(byte[] json) => CatalogJson.Read<AppCatalog>(json, "APP_CATALOG_INVALID");
}
