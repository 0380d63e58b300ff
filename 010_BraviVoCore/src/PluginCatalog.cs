/*
 * Turns verified catalog notice bytes into an immutable catalog of plugin entries and revocations.
 * Any single problem rejects the whole notice with null; bad rows are never skipped. Parse checks
 * the top-level key whitelist and the catalog version. It then validates each plugin row through
 * the Text, Version and Number helpers, which give null for a missing or wrongly typed value, and
 * last reads the optional revocation list. Sequence and expiry come from the caller's arguments,
 * not from the JSON.
 */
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
    /// Parse reads only katalog_surumu, eklentiler and iptal_surumleri; the other keys are only
    /// allowed, so their presence does not fail OnlyFields.
    /// </summary>
    private static readonly string[] TopFields = {
        "urun", "sira", "son_gecerlilik", "anahtar_kimligi", "imza", "katalog_surumu", "eklentiler", "iptal_surumleri",
        "bilesenler", "yayin_sertifikasi", "iptal_listesi", "yayin_tarihi"
    };

    /// <summary>
    /// Any key outside this list in a plugin row makes Parse return null.
    /// </summary>
    private static readonly string[] EntryFields = {
        "kimlik", "ad", "surum", "min_pusula", "eklenti_api", "zip", "boyut", "sha256",
        "yayin_tarihi", "notlar", "min_guvenli", "geri_cekildi", "ozet", "acilis", "calistirici", "veri", "lisans"
    };

    private static readonly string[] RevocationFields = { "kimlik", "en_fazla", "eylem", "kod" };

    /// <summary>
    /// Reads the verified notice; sequence and expiry come from its signature. An unknown key, a
    /// missing or malformed field gives null. A row without "acilis" is a V1 row: it is read only
    /// when acceptV1Rows is set, and then the catalog is marked V1Rows.
    /// </summary>
    public static PluginCatalog? Parse(ReadOnlySpan<byte> notice, long sequence, string expiresAt, bool acceptV1Rows)
    {
        try
        {
            // The span is copied because a span cannot outlive this call. Disposing the document
            // invalidates every JsonElement, so all values are turned into strings and numbers
            // before returning.
            using var document = JsonDocument.Parse(notice.ToArray());
            var root = document.RootElement;
            // Fails when the version differs, when eklentiler is missing or not an array, or when
            // it has more than PluginTrust.MaxPlugins rows. A non-object root makes
            // EnumerateObject throw InvalidOperationException, which the catch turns into null.
            if (!OnlyFields(root, TopFields) || Number(root, "katalog_surumu") != PluginTrust.CatalogVersion
                || !root.TryGetProperty("eklentiler", out var rows) || rows.ValueKind != JsonValueKind.Array
                || rows.GetArrayLength() > PluginTrust.MaxPlugins)
                return null;
            var plugins = new List<PluginCatalogEntry>();
            var v1 = false;
            foreach (var row in rows.EnumerateArray())
            {
                if (!OnlyFields(row, EntryFields)) return null;
                var id = Text(row, "kimlik");
                var name = Text(row, "ad");
                var version = Version(row, "surum");
                var minPusula = Version(row, "min_pusula");
                var minSafe = Version(row, "min_guvenli");
                var zip = Text(row, "zip");
                var sha = Text(row, "sha256");
                var date = Text(row, "yayin_tarihi");
                // For example, eklenti_api 0 or 1001 fails and 1000 passes. sha256 needs exactly
                // 64 hex digits of either case, and boyut must be above zero. geri_cekildi must be
                // a JSON boolean, not the string "true", and notlar must be an array of strings,
                // possibly empty.
                if (!PluginManifestValidator.IsPluginId(id) || string.IsNullOrEmpty(name) || version is null
                    || minPusula is null || minSafe is null || string.IsNullOrEmpty(zip) || date is null
                    || sha is not { Length: 64 } || !sha.All(char.IsAsciiHexDigit)
                    || Number(row, "eklenti_api") is not { } api || api is < 1 or > 1000
                    || Number(row, "boyut") is not { } size || size <= 0
                    || !row.TryGetProperty("geri_cekildi", out var withdrawn) || withdrawn.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                    || !row.TryGetProperty("notlar", out var notes) || notes.ValueKind != JsonValueKind.Array
                    || notes.EnumerateArray().Any(n => n.ValueKind != JsonValueKind.String))
                    return null;
                // The shared record is built before the V1 test so both paths use it. The int cast
                // cannot overflow because api is already within 1..1000.
                var entry = new PluginCatalogEntry(id!, name, version, minPusula, (int)api, zip, size, sha, date,
                    notes.EnumerateArray().Select(n => n.GetString()!).ToList(), minSafe, withdrawn.GetBoolean());
                // Only the key's presence decides the path. An acilis of a non-string type gives
                // null from Text below, and the row fails.
                if (!row.TryGetProperty("acilis", out _))
                {
                    // V1 satiri: acilis, calistirici ve veri yok; varsayilan kutu (BoxAgrus) gecerlidir.
                    if (!acceptV1Rows) return null;
                    v1 = true;
                    // V1 rows keep the default Opening, Runtime and DataEngine, and a missing ozet
                    // becomes an empty summary instead of a failure.
                    plugins.Add(entry with { Summary = Text(row, "ozet") ?? "" });
                    continue;
                }
                var opening = AppOpenings.Parse(Text(row, "acilis"));
                var runtime = AppOpenings.Runtime(Text(row, "calistirici"));
                var engine = AppOpenings.Engine(Text(row, "veri"));
                // Newer rows need a non-empty ozet and a combination that AppOpenings.IsValid
                // accepts. The null-forgiving reads below depend on that check.
                if (opening is null || !AppOpenings.IsValid(opening.Value, runtime, engine) || Text(row, "ozet") is not { Length: > 0 } summary)
                    return null;
                plugins.Add(entry with { Summary = summary, Opening = opening.Value, Runtime = runtime!.Value, DataEngine = engine!.Value });
            }
            var revocations = new List<PluginRevocation>();
            // A missing iptal_surumleri gives an empty list. A present value that is not an array
            // fails the whole catalog.
            if (root.TryGetProperty("iptal_surumleri", out var revoked))
            {
                if (revoked.ValueKind != JsonValueKind.Array) return null;
                foreach (var row in revoked.EnumerateArray())
                {
                    if (!OnlyFields(row, RevocationFields)) return null;
                    var id = Text(row, "kimlik");
                    var upTo = Version(row, "en_fazla");
                    var action = Text(row, "eylem");
                    var code = Text(row, "kod");
                    if (!PluginManifestValidator.IsPluginId(id) || upTo is null || string.IsNullOrEmpty(action) || string.IsNullOrEmpty(code))
                        return null;
                    revocations.Add(new PluginRevocation(id!, upTo, action, code));
                }
            }
            // V1Rows is true when at least one row took the V1 path.
            return new PluginCatalog(sequence, expiresAt, plugins, revocations) { V1Rows = v1 };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Malformed JSON and wrong-kind element access both end here as null, like the
            // explicit rejections; other exceptions propagate.
            return null;
        }
    }

    private static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// A string counts as a version only if ReleaseFiles.IsReleaseVersion approves it.
    /// </summary>
    private static string? Version(JsonElement obj, string name) =>
        Text(obj, name) is { } text && ReleaseFiles.IsReleaseVersion(text) ? text : null;

    /// <summary>
    /// A fraction or an out-of-range value such as 1.5 or 1e30 gives null, the same as a missing
    /// key or a string.
    /// </summary>
    private static long? Number(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : null;

    /// <summary>
    /// Parse does not reject duplicate ids, so a repeated id resolves to its earliest row in
    /// catalog order.
    /// </summary>
    public PluginCatalogEntry Find(string id)
    {
        return Plugins.FirstOrDefault(p => p.Id == id);
    }

    public bool SignerRevoked { get; init; }

    public bool V1Rows { get; init; }

    /// <summary>
    /// Checks names only, not presence; required keys are tested separately in Parse.
    /// </summary>
    private static bool OnlyFields(JsonElement obj, string[] allowed)
    {
        return obj.EnumerateObject().All(p => allowed.Contains(p.Name));
    }
}
