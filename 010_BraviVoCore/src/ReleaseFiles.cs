/*
 * Builds the per-version names and download addresses of a release's SHA256SUMS manifest, its
 * signature envelope and its trial signature, and checks a downloaded manifest before the Broker
 * uses it. Verify chooses its path from the envelope. A JSON object whose "alg" is "ed25519" is
 * checked against update signing keys over the manifest's lowercase hex SHA-256. Any other
 * envelope is checked against catalog roots using its "issuedAt" time, but only when legacy RSA is
 * accepted. VerifyTrial checks a trial signature over the same hash, and every successful route
 * ends in Listed. Each result pairs a status string with a file list that is non-null only for
 * "BROKER_EVIDENCE_TRUSTED".
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>
/// Yayın manifestinin dosya adlarını, indirme adreslerini ve Broker için
/// manifest doğrulamasını sağlayan tablolar.
/// </summary>
public static partial class ReleaseFiles
{
    /// <summary>Katalog adlarının öneki.</summary>
    public const string CatalogPrefix = "release-files-";

    /// <summary>Yalnızca masaüstü uygulamasına ait PostgreSQL kütüphaneleri.</summary>
    public static readonly IReadOnlyList<string> DesktopOnlyAssemblies =
        ["Npgsql.dll", "BraviVo.Persistence.Pg.dll", "BraviVo.Database.dll"];

    /// <summary>Broker’ın daima doğrulaması istenen aktif dosyaları.</summary>
    public static readonly IReadOnlyList<string> BrokerFiles = [
        "BraviVo.Broker.exe", "BraviVo.Broker.dll",
        "BraviVo.Broker.runtimeconfig.json", "BraviVo.Broker.deps.json",
        "BraviVo.Core.dll", "BraviVo.Windows.dll", "BouncyCastle.Cryptography.dll"];

    /// <summary>Yayın paketinde asla bulunmaması gereken PostgreSQL dosyaları.</summary>
    public static readonly IReadOnlyList<string> NeverInReleasePackage = [
        "postgres.exe", "initdb.exe", "pg_ctl.exe", "pg_dump.exe",
        "pg_restore.exe", "pg_upgrade.exe", "psql.exe", "libpq.dll",
        "icudt67.dll"];

    /// <summary>Yollardan birinin dosya adı bir PostgreSQL dosyasıysa true döner.</summary>
    public static bool ListsPostgres(IEnumerable<string> paths)
        => paths.Any(path => NeverInReleasePackage.Contains(
            path[(path.LastIndexOf('/') + 1)..], StringComparer.OrdinalIgnoreCase));

    /// <summary>Yalnızca "X.Y.Z" biçimi.</summary>
    [GeneratedRegex(@"\A[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Version();
    /// <summary>
    /// Returns false for null instead of throwing. The pattern is anchored with \A and \z, so
    /// "1.2.3" passes but "v1.2.3" and "1.2.3\n" fail, and the three parts may have at most 4, 4
    /// and 6 digits.
    /// </summary>
    public static bool IsReleaseVersion(string version)
        => version is not null && Version().IsMatch(version);

    /// <summary>Sürümün katalog adı.</summary>
    public static string CatalogName(string version) => CatalogPrefix + version;

    /// <summary>Sürümün SHA256SUMS manifest dosyasının adı.</summary>
    public static string SumsName(string version)
        => AppIdentity.Active.PackageNamePrefix + "-" + version + "-SHA256SUMS.txt";

    /// <summary>
    /// Uses the same prefix and version as SumsName, so version "1.2.3" gives the prefix followed
    /// by "-1.2.3-SHA256SUMS.sig.json".
    /// </summary>
    public static string EnvelopeName(string version)
        => AppIdentity.Active.PackageNamePrefix + "-" + version + "-SHA256SUMS.sig.json";

    /// <summary>Manifestin indirme adresi.</summary>
    public static string SumsUrl(string version)
        => AppIdentity.Active.DownloadFolder + SumsName(version);

    /// <summary>
    /// Shares the download folder with the manifest, so both are fetched from the same place.
    /// </summary>
    public static string EnvelopeUrl(string version)
        => AppIdentity.Active.DownloadFolder + EnvelopeName(version);

    /// <summary>
    /// The trial signature name is the manifest name with ".imza" appended.
    /// </summary>
    public static string SignatureName(string version)
        => SumsName(version) + ".imza";

    public static string SignatureUrl(string version)
        => AppIdentity.Active.DownloadFolder + SignatureName(version);

    /// <summary>
    /// Manifesti imza zarfıyla doğrular; ed25519 zarfı güncelleme imza
    /// anahtarlarıyla, diğerleri katalog kökleriyle denetlenir. Başarılı
    /// olursa manifestte listelenen dosyaları döndürür.
    /// </summary>
    public static (string Status, IReadOnlyList<(string Name, string Hash)>? Files) Verify(
        ReadOnlySpan<byte> sums, ReadOnlySpan<byte> envelope, string version,
        IReadOnlyList<TrustedCatalogKey> anchors,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null,
        IReadOnlyCollection<string>? revoked = null, UpdateSignatureState? state = null,
        DateTimeOffset? now = null)
    {
        // The version is checked first because it is built into the manifest and catalog names
        // that the signature checks receive.
        if (!IsReleaseVersion(version)) return ("BROKER_VERSION_INVALID", null);
        if (IsEd25519(envelope))
        {
            // The hash covers the raw manifest bytes, so any byte change, line endings included,
            // makes the signature fail.
            if (!UpdateSignature.VerifyPackage(envelope,
                    Convert.ToHexStringLower(SHA256.HashData(sums)),
                    SumsName(version), keys, revoked, state, now))
                return ("BROKER_EVIDENCE_UNTRUSTED", null);
            // A valid signature is not enough on its own: Listed can still return an invalid or
            // incomplete status.
            return Listed(sums);
        }
        // Envelopes that are not ed25519, including ones that are not JSON at all, are rejected
        // here unless legacy RSA acceptance is on.
        if (!ReleaseTrust.AcceptLegacyRsa) return ("BROKER_EVIDENCE_UNTRUSTED", null);
        DateTimeOffset issued;
        try
        {
            // The span is copied to an array because JsonDocument.Parse takes memory, not a span.
            using var doc = JsonDocument.Parse(envelope.ToArray());
            // A missing "issuedAt", or one that is not a date, gives INVALID rather than
            // UNTRUSTED.
            if (!doc.RootElement.TryGetProperty("issuedAt", out var ia)
                || !ia.TryGetDateTimeOffset(out issued))
                return ("BROKER_EVIDENCE_INVALID", null);
        }
        catch (JsonException)
        {
            return ("BROKER_EVIDENCE_INVALID", null);
        }
        // The catalog name, for example "release-files-1.2.3", ties this check to the requested
        // version.
        if (!CatalogTrust.Verify(CatalogName(version), sums, envelope, anchors,
            null, issued).Trusted)
            return ("BROKER_EVIDENCE_UNTRUSTED", null);
        return Listed(sums);
    }

    /// <summary>Manifesti deneme paketi imzasıyla doğrular.</summary>
    public static (string Status, IReadOnlyList<(string Name, string Hash)>? Files) VerifyTrial(
        ReadOnlySpan<byte> sums, ReadOnlySpan<byte> signature, string version,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null)
    {
        if (!IsReleaseVersion(version)) return ("BROKER_VERSION_INVALID", null);
        if (!UpdateSignature.VerifyTrialPackage(signature,
                Convert.ToHexStringLower(SHA256.HashData(sums)), SumsName(version), keys))
            return ("BROKER_EVIDENCE_UNTRUSTED", null);
        return Listed(sums);
    }

    /// <summary>
    /// Returns true only for an object with a string "alg" exactly equal to "ed25519", compared
    /// case-sensitively. Malformed JSON returns false, which sends the envelope down the legacy
    /// path.
    /// </summary>
    private static bool IsEd25519(ReadOnlySpan<byte> signature)
    {
        try
        {
            using var doc = JsonDocument.Parse(signature.ToArray());
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("alg", out var a)
                && a.ValueKind == JsonValueKind.String
                && a.GetString() == "ed25519";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static (string Status, IReadOnlyList<(string Name, string Hash)>? Files) Listed(
        ReadOnlySpan<byte> sums)
    {
        string text;
        try
        {
            // The strict decoder makes invalid UTF-8 throw, which becomes INVALID, instead of
            // being silently replaced with U+FFFD.
            text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(sums);
        }
        catch (DecoderFallbackException)
        {
            return ("BROKER_EVIDENCE_INVALID", null);
        }
        var files = ReleasePackage.ParseSums(text);
        // A null result from ParseSums is treated as a malformed manifest.
        if (files is null) return ("BROKER_EVIDENCE_INVALID", null);
        // Every Broker file must appear by name, compared case-insensitively. For example, a
        // signed manifest without BouncyCastle.Cryptography.dll still yields INCOMPLETE.
        if (BrokerFiles.Any(b => !files.Any(f => string.Equals(f.Item1, b,
            StringComparison.OrdinalIgnoreCase))))
            return ("BROKER_EVIDENCE_INCOMPLETE", null);
        return ("BROKER_EVIDENCE_TRUSTED", files);
    }
}
