using System.Text.Json;

namespace BraviVo.Core;

/// <summary>
/// Eklenti kataloğunun çözümlenmiş zarfı.
/// </summary>
public sealed record PluginCatalog(
    long Sequence,
    string ExpiresAt,
    IReadOnlyList<PluginCatalogEntry> Plugins,
    IReadOnlyList<PluginRevocation> Revocations)
{
    /// <summary>
    /// Allowed top-level keys. OnlyFields rejects any key not listed here, so a new catalog field
    /// must be added here first.
    /// </summary>
    private static readonly string[] TopFields = {
        "urun", "sira", "son_gecerlilik", "anahtar_kimligi", "imza", "katalog_surumu", "eklentiler", "iptal_surumleri",
        "bilesenler", "yayin_sertifikasi", "iptal_listesi", "yayin_tarihi"
    };

    private static readonly string[] EntryFields = {
        "kimlik", "ad", "surum", "min_pusula", "eklenti_api", "zip", "boyut", "sha256",
        "yayin_tarihi", "notlar", "min_guvenli", "geri_cekildi", "ozet", "acilis", "calistirici", "veri", "lisans"
    };

    /// <summary>
    /// Keys allowed in one revocation object, checked the same way as the other lists.
    /// </summary>
    private static readonly string[] RevocationFields = { "kimlik", "en_fazla", "eylem", "kod" };

    /// <summary>
    /// Returns the first entry whose Id matches exactly, with a case-sensitive ordinal comparison.
    /// Returns null when nothing matches, and the earliest entry when ids repeat.
    /// </summary>
    public PluginCatalogEntry Find(string id)
    {
        return Plugins.FirstOrDefault(p => p.Id == id);
    }

    public bool SignerRevoked { get; init; }

    public bool V1Rows { get; init; }

    /// <summary>
    /// True only when every property name is in the allowed list. An empty object passes. A
    /// non-object element throws.
    /// </summary>
    private static bool OnlyFields(JsonElement obj, string[] allowed)
    {
        return obj.EnumerateObject().All(p => allowed.Contains(p.Name));
    }
}
