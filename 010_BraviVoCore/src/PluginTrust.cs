using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>Eklenti mağazasının sabit güven çıpası — güncelleme güveninin kopyası değil, aynı desen.</summary>
public static partial class PluginTrust
{
    /// <summary>Ürün adı.</summary>
    public const string Product = "pusula-eklentiler";

    /// <summary>Eklenti mağazasının sunucusu.</summary>
    public const string Host = "dagitim.example";

    /// <summary>
    /// The trailing slash matters: every download address is built by direct concatenation onto
    /// this folder.
    /// </summary>
    public const string DownloadFolder = "https://dagitim.example/indir/pusula/eklentiler/";

    /// <summary>Katalog dosyasının adı.</summary>
    public const string CatalogName = "eklenti-katalogu-v1.json";

    /// <summary>Katalog şemasının sürümü.</summary>
    public const int CatalogVersion = 1;

    /// <summary>
    /// Upper bound on the catalog size; the value is 256 KiB.
    /// </summary>
    public const int MaxCatalogBytes = 262_144;
    public const int MaxSignatureBytes = 16_384;
    public const int MaxPlugins = 64;

    /// <summary>Bir paketin boyut üst sınırı.</summary>
    public const long MaxPackageBytes = 48L * 1024 * 1024;

    /// <summary>
    /// Same 256 KiB limit as the catalog, applied to the inner list text.
    /// </summary>
    public const int MaxSumsBytes = 262_144;

    /// <summary>Paket içindeki iç listenin dosya adı.</summary>
    public const string SumsFile = "SHA256SUMS.txt";

    /// <summary>Paketin kendini tarif eden dosyası; iç listede yer almalı.</summary>
    public const string ManifestFile = "eklenti.json";

    public static string CatalogUrl => DownloadFolder + CatalogName;

    /// <summary>Beklenen paket adı: pusula-eklenti-{kısa}-{sürüm}.zip</summary>
    public static string PackageName(string id, string version) => $"{Product.Split('-')[0]}-eklenti-{id}-{version}.zip";

    public static string PackageUrl(string id, string version) => DownloadFolder + PackageName(id, version);

    public static string SignatureUrl(string id, string version) => PackageUrl(id, version) + ".imza";

    /// <summary>İç liste, güncelleme güveni üzerindeki imza çıpasında BAŞKA bir ada bağlanır — adı eklentinin kimliği ve sürümüyle anılır.</summary>
    public static string SumsLogicalName(string id, string version) => $"{id}-{version}-SHA256SUMS.txt";

    /// <summary>Paket adresi yalnız mağaza klasöründen ve beklenen ad biçimindeyse kabul edilir.</summary>
    public static bool IsPackageUrl(string? url) =>
        url is not null
        && url.StartsWith(DownloadFolder, StringComparison.Ordinal)
        && PackageFile().IsMatch(url[DownloadFolder.Length..]);

    /// <summary>
    /// The anchors \A and \z cover the whole remaining name, so no path segment or query can
    /// follow; for example pusula-eklenti-harita-1.2.30.zip matches.
    /// </summary>
    [GeneratedRegex(@"\Apusula-eklenti-[a-z][a-z0-9-]{2,39}-[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}\.zip\z", RegexOptions.CultureInvariant)]
    private static partial Regex PackageFile();

    /// <summary>İzinli uzak kayıt sunucuları — şu an tek sunucu.</summary>
    public static readonly IReadOnlySet<string> AllowedHosts = new HashSet<string>(StringComparer.Ordinal) { Host };

    /// <summary>Tam içerik listesini ayrıştırır — biçim bozuksa null.</summary>
    public static IReadOnlyList<(string File, string Sha)>? ParseSums(string text) => ComponentTrust.ParseSums(text);

    /// <summary>
    /// Dış listenin çıpasındaki "logicalName" yalnız o listeyi bağlar. Bu karar: iç listenin kendi imzası,
    /// içerik özeti listeyle birebir eşleşmeli, ve listedeki her dosya paketin kendisinde olmalı — eksik ya da
    /// fazla dosya imza altındaki bir onayın içine "ekleme" yapılabilmesine izin vermez.
    /// </summary>
    public static PluginDecision VerifyInnerList(
        string sumsText,
        ReadOnlySpan<byte> sumsSignature,
        PluginManifest manifest,
        IReadOnlyCollection<string> packageFiles,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null,
        IReadOnlyCollection<string>? revoked = null,
        DateTimeOffset? at = null,
        UpdateSignatureState? state = null)
    {
        // The length limit counts UTF-16 characters, not bytes, so a text just under the limit can
        // encode to more bytes when hashed.
        if (sumsText.Length > MaxSumsBytes)
        {
            return PluginDecision.Refuse("EKLENTI_LISTE_IMZA", "liste çok büyük");
        }

        var listHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(sumsText)));
        // The signature is checked against the hash of the exact received text before parsing, and
        // the signed name ties the list to this plugin id and version, so a signed list from
        // another plugin or release is refused.
        if (!UpdateSignature.VerifyPackage(sumsSignature, listHash, SumsLogicalName(manifest.Id, manifest.Version), keys, revoked, state, at))
        {
            return PluginDecision.Refuse("EKLENTI_LISTE_IMZA", "iç liste imzası");
        }

        var entries = ParseSums(sumsText);
        if (entries is null)
        {
            return PluginDecision.Refuse("EKLENTI_LISTE_BICIM", "liste biçimi");
        }

        // Both sets ignore case, so names differing only in case count as the same file; duplicate
        // list entries collapse into one.
        var inList = entries.Select(e => e.File).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The list file cannot name itself, so it is removed from the package side before the sets
        // are compared.
        var inPackage = packageFiles.Where(f => !string.Equals(f, SumsFile, StringComparison.OrdinalIgnoreCase)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The sets must match exactly: an extra file in the package or a listed file that is
        // missing both fail here.
        if (!inList.SetEquals(inPackage))
        {
            return PluginDecision.Refuse("EKLENTI_LISTE_KAPSAM", "listedeki ve paketteki dosyalar aynı değil");
        }

        // This runs after the set comparison, so the manifest is then also known to be present in
        // the package.
        return inList.Contains(ManifestFile)
            ? PluginDecision.Allow("EKLENTI_LISTE_TAMAM")
            : PluginDecision.Refuse("EKLENTI_LISTE_KAPSAM", "eklenti.json listede yok");
    }

    /// <summary>Paketi kataloğa, imzasına ve manifestine göre doğrular.</summary>
    public static PluginDecision VerifyPackage(
        PluginCatalogEntry entry,
        string fileName,
        long size,
        string sha256Hex,
        ReadOnlySpan<byte> signatureFile,
        PluginManifest manifest,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null,
        IReadOnlyCollection<string>? revoked = null,
        DateTimeOffset? now = null,
        UpdateSignatureState? state = null)
    {
        // The name must equal both the computed form and the catalog's own name, so a catalog
        // entry cannot point at a different file.
        if (fileName != PackageName(entry.Id, entry.Version) || fileName != entry.Zip)
        {
            return PluginDecision.Refuse("EKLENTI_PAKET_AD", "dosya adı kataloğa uymuyor");
        }

        // Zero, negative and oversized sizes are refused even when the catalog states the same
        // value.
        if (size != entry.Size || size <= 0 || size > MaxPackageBytes)
        {
            return PluginDecision.Refuse("EKLENTI_PAKET_BOYUT", "boyut");
        }

        // Hex case is ignored; the same hash string is passed to the signature check below.
        if (!string.Equals(sha256Hex, entry.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return PluginDecision.Refuse("EKLENTI_PAKET_OZET", "SHA-256 kataloğa uymuyor");
        }

        // An empty or oversized signature is refused before any verification is attempted.
        if (signatureFile.Length == 0 || signatureFile.Length > MaxSignatureBytes
            || !UpdateSignature.VerifyPackage(signatureFile, sha256Hex, fileName, keys, revoked, state, now))
        {
            return PluginDecision.Refuse("EKLENTI_PAKET_IMZA", "paket imzası");
        }

        // Bildirilen sürüm, manifesti ile aynı olmalı — imzalı bir paketten eski sürümü yeniymiş gibi vermeyi kapatır.
        if (manifest.Id != entry.Id || manifest.Version != entry.Version)
        {
            return PluginDecision.Refuse("EKLENTI_SURUM_UYUSMUYOR", "eklenti.json katalog ve dosya adıyla aynı değil");
        }

        // This runs only after id and version agree, so the requirements are compared for the same
        // release.
        if (!PluginRequirements.Matches(entry, manifest))
        {
            return PluginDecision.Refuse("EKLENTI_KATALOG_UYUMSUZ", "çalıştırıcı ya da veri motoru kataloğa uymuyor");
        }

        // Trial packages are refused even when everything else checks out.
        if (manifest.Trial)
        {
            return PluginDecision.Refuse("EKLENTI_DENEME_KATALOGDA", "deneme paketi katalogdan kurulamaz");
        }

        return PluginDecision.Allow("EKLENTI_PAKET_TAMAM");
    }
}
