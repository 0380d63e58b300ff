/*
 * Packs a diagnostic report into a zip file. BuildJson turns an Input into indented JSON. Each
 * free-text value in that JSON goes through one of the filters at the bottom of the class, so only
 * strings shaped like version numbers or short codes are kept and anything else is replaced by a
 * redaction marker. BuildZip then writes that JSON and a fixed readme into an in-memory archive
 * and returns its bytes. The Input is read only by BuildJson, and BuildZip takes whatever JSON
 * string it is given.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// Destek paketi: yalnız teknik kodlar, bileşen kimlikleri/sürümleri ve kontrol
/// durumlarını içeren JSON ile BENIOKU.txt dosyasını tek bir .zip paketinde toplar.
/// </summary>
public static partial class SupportPackage
{
    /// <summary>
    /// Passed to ExportFileName.Create by SuggestedFileName as the content part of the name.
    /// </summary>
    public const string FileNameContent = "Destek paketi";

    [GeneratedRegex(@"\d+(\.\d+){1,3}", RegexOptions.CultureInvariant)]
    private static partial Regex VersionNumber();

    /// <summary>
    /// \A and \z anchor the whole string, including a trailing newline, which $ would let through.
    /// The {1,64} bound rejects both empty and overlong values.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9._-]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SafeCode();

    /// <summary>
    /// Same rule as SafeCode but for upper-case codes: only A–Z, digits and underscore.
    /// </summary>
    [GeneratedRegex(@"\A[A-Z0-9_]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SafeUpperCode();

    public sealed record Input(
        string AppVersion,
        bool DemoMode,
        DateTimeOffset CreatedAt,
        InventorySnapshot? Snapshot,
        IReadOnlyList<(string ProfileId, string State, string Code)> Portals,
        IReadOnlyList<HistoryEvent> Events,
        string StoreStatus);

    public static string BuildJson(Input input)
    {
        var snapshot = input.Snapshot;
        // os and scan become JSON null when there is no snapshot. The platform family is reduced
        // to "Windows" (case-insensitive match) or "other". The cardsPresent value counts only
        // readers whose CardPresence is OK. The registry view is kept only if it is one of three
        // known values, and every other view becomes "other". Only the first 50 events, in the
        // order given, are included.
        var payload = new Dictionary<string, object?>
        {
            ["format"] = "bravivo-support-package",
            ["version"] = 1,
            ["createdAt"] = Iso(input.CreatedAt),
            ["app"] = new Dictionary<string, object?>
            {
                ["version"] = VersionOnly(input.AppVersion),
                ["mode"] = input.DemoMode ? "demo" : "real"
            },
            ["os"] = snapshot is null ? null : new Dictionary<string, object?>
            {
                ["family"] = snapshot.Platform.Contains("Windows", StringComparison.OrdinalIgnoreCase) ? "Windows" : "other",
                ["build"] = VersionOnly(snapshot.Platform),
                ["architecture"] = UpperCode(snapshot.Architecture)
            },
            ["scan"] = snapshot is null ? null : new Dictionary<string, object?>
            {
                ["observedAt"] = Iso(snapshot.ObservedAt),
                ["pcscCode"] = UpperCode(snapshot.Pcsc.Code),
                ["readerCount"] = snapshot.Pcsc.Readers.Count,
                ["cardsPresent"] = snapshot.Pcsc.Readers.Count(r => r.CardPresence == CheckState.OK),
                ["components"] = snapshot.Components.Select(c => new Dictionary<string, object?>
                {
                    ["packageId"] = LowerCode(c.PackageId),
                    ["version"] = c.Version is null ? null : VersionOnly(c.Version),
                    ["scope"] = LowerCode(c.Scope),
                    ["registryView"] = c.RegistryView is "Registry64" or "Registry32" or "Shared" ? c.RegistryView : "other"
                }).ToArray(),
                ["warnings"] = snapshot.Warnings.Select(UpperCode).ToArray(),
                ["certificates"] = snapshot.Certificates is null ? null : new Dictionary<string, object?>
                {
                    ["code"] = UpperCode(snapshot.Certificates.Code),
                    ["candidates"] = snapshot.Certificates.Candidates.Select(c => new Dictionary<string, object?>
                    {
                        ["kind"] = c.Evidence.Kind.ToString(),
                        ["kindCode"] = UpperCode(c.KindCode),
                        ["trustCode"] = UpperCode(c.TrustCode),
                        ["provider"] = LowerCode(c.ProviderFamily),
                        ["hardwareBound"] = c.Evidence.HardwareBound,
                        ["issuer"] = c.Issuer is null ? null : LowerCode(c.Issuer)
                    }).ToArray()
                }
            },
            ["portals"] = input.Portals.Select(p => new Dictionary<string, object?>
            {
                ["profileId"] = LowerCode(p.ProfileId),
                ["state"] = LowerCode(p.State),
                ["code"] = UpperCode(p.Code)
            }).ToArray(),
            ["events"] = input.Events.Take(50).Select(e => new Dictionary<string, object?>
            {
                ["at"] = Iso(e.At),
                ["code"] = LowerCode(e.Code),
                ["kind"] = e.Kind.ToString()
            }).ToArray(),
            ["catalog"] = "draft-unsigned",
            ["store"] = LowerCode(input.StoreStatus)
        };
        // Serialization happens only after every value above has been filtered, so the output
        // holds no unfiltered caller strings.
        return JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>JSON ve BENIOKU.txt dosyalarını içeren .zip paketi.</summary>
    public static byte[] BuildZip(string json)
    {
        // leaveOpen keeps the MemoryStream usable after the archive is disposed.
        using var stream = new MemoryStream();
        // The archive must be disposed at the end of this block, before ToArray, because disposing
        // writes its central directory. Without that, the returned bytes would not form a readable
        // zip.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            Add(zip, "destek-paketi.json", json);
            Add(zip, "BENIOKU.txt",
                "Calvavia Pusula destek paketi.\r\n" +
                "Yalnız teknik kodlar, bileşen kimlikleri/sürümleri ve kontrol durumları içerir.\r\n" +
                "PIN, T.C. kimlik/VKN, sertifika sahibi, hasta/mükellef verisi, dosya yolu ve olay metni içermez.\r\n" +
                "Bu dosyayı yalnız kendi seçtiğiniz destek kanalına iletin; uygulama hiçbir yere göndermez.\r\n");
        }
        return stream.ToArray();
    }

    public static string SuggestedFileName(DateTimeOffset now) =>
        ExportFileName.Create(FileNameContent, "zip", now);

    private static void Add(ZipArchive zip, string name, string text)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // A constant timestamp means entries do not record when the package was built, and the
        // same JSON gives the same entry metadata.
        entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var output = entry.Open();
        // UTF8Encoding(false) writes no byte-order mark.
        output.Write(new UTF8Encoding(false).GetBytes(text));
    }

    /// <summary>
    /// Converts to UTC first, so an input at +03:00 is shifted back three hours. Seconds precision
    /// only, and invariant culture keeps the digits and separators independent of the user's
    /// locale.
    /// </summary>
    private static string Iso(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns null rather than a marker when no version pattern is found, so "unknown" becomes
    /// JSON null.
    /// </summary>
    internal static string? VersionOnly(string value) => VersionNumber().Match(value) is { Success: true } match ? match.Value : null;
    /// <summary>
    /// "smartcard-x" passes unchanged, while "Smartcard X" or an empty string becomes "redacted".
    /// </summary>
    internal static string LowerCode(string value) => SafeCode().IsMatch(value) ? value : "redacted";
    internal static string UpperCode(string value) => SafeUpperCode().IsMatch(value) ? value : "REDACTED";
}
