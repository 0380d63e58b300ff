namespace BraviVo.Core;

/// <summary>
/// Devredilen uygulamalarla ilgili paylaşılan tablolar: devredilmiş uygulama kodları, menüde her zaman
/// görünen kodlar ve her uygulamanın ait olduğu sürüm ürünü.
/// </summary>
public static class AppSupport
{
    /// <summary>Yerel kutu uygulamasının kodu.</summary>
    public const string LocalBoxId = "cetele";

    /// <summary>Devredilmiş (kapalı) uygulama kodları.</summary>
    public static IReadOnlySet<string> EndedIds => _ended;

    /// <returns>Kod devredilmiş uygulamalar arasındaysa <c>true</c>.</returns>
    public static bool IsEnded(string appId) => appId != null && _ended.Contains(appId);

    /// <summary>Kod yerel kutu uygulamasına aitse <c>true</c>.</summary>
    public static bool IsLocalBox(string appId) => appId == LocalBoxId;

    /// <summary>Yerini yerel kutuya bırakan uygulama için kutunun kodu; diğerleri için <c>null</c>.</summary>
    public static string? ReplacedByBox(string appId) => appId == "cari-takip" ? LocalBoxId : null;

    /// <summary>Uygulamanın ait olduğu sürüm ürünü. Bilinmiyorsa <c>null</c> döner.</summary>
    public static string? KitProductId(string appId) =>
        appId != null && KitProducts.TryGetValue(appId, out var productId) ? productId : null;

    /// <summary>
    /// Devredilmiş kod listesini değiştirir; <c>null</c> verilirse yerleşik listeye döner.
    /// </summary>
    public static void ReplaceEndedForTests(IEnumerable<string>? ids)
        => _ended = ids is null ? ShippedEndedIds : new HashSet<string>(ids, StringComparer.Ordinal);

    /// <summary>Yerleşik devredilmiş kod listesi.</summary>
    public static readonly IReadOnlySet<string> ShippedEndedIds =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "mali-muhasebe",
            "z-raporu",
            "damga-vergisi-defteri",
            "karar-defteri",
        };
    // Menüde her zaman gösterilen kodlar.
    public static readonly IReadOnlySet<string> AlwaysInMenuIds =
        new HashSet<string>(StringComparer.Ordinal) { LocalBoxId };

    /// <summary>
    /// The local box maps to the cari-takip product, matching ReplacedByBox, so it shares that
    /// product's releases. Unlisted codes give null from KitProductId.
    /// </summary>
    private static readonly Dictionary<string, string> KitProducts = new(StringComparer.Ordinal)
    {
        ["mali-muhasebe"] = "mali-muhasebe",
        ["cari-takip"] = "cari-takip",
        ["z-raporu"] = "z-raporu",
        ["damga-vergisi-defteri"] = "damga-vergisi-defteri",
        ["karar-defteri"] = "karar-defteri",
        [LocalBoxId] = "cari-takip",
    };

    /// <summary>
    /// This must stay below ShippedEndedIds. Static initializers run in textual order, so moving it
    /// above would leave _ended null, and IsEnded would throw until ReplaceEndedForTests is called.
    /// </summary>
    private static IReadOnlySet<string> _ended = ShippedEndedIds;
}
