/*
 * Validates a signed component notice and turns it into a typed manifest. Evaluate first checks
 * the signature with UpdateSignature.CheckManifest without advancing the stored state, and
 * requires a V2 notice that carries a sequence. It then matches the "deneme" mark against the
 * requested trial mode, and parses the JSON through Parse. Parse compares every field with the
 * rules of the ComponentProfile. Finally, the running Pusula version and supported schema are
 * compared with the manifest's minimums. Each outcome becomes a ComponentManifestCheck with a
 * COMPONENT_ code, and the profile defaults to ComponentProfile.Database throughout.
 */
using System.Text;
using System.Text.Json;

namespace BraviVo.Core;

// Bileşen paketinin imzalı bildirimi: sürüm, ana hat, dosya adı, boyut, SHA-256 karması,
// açık boyut, en az Pusula sürümü, en az şema ve sıra numarası. Ayrıştırıcı savunmacıdır:
// her alan tipli okunur, eksik ya da biçimsiz alan bildirimi geçersiz kılar.
public sealed record ComponentManifest(
    string Version,
    int PgMajor,
    string FileName,
    long Size,
    string Sha256,
    long UnpackedSize,
    string MinPusula,
    int MinSchema,
    long Sequence,
    ComponentProfile? Profile = null)
{
    /// <summary>
    /// Manifests built without a profile resolve to the Database profile, so PackageUrl and
    /// SignatureUrl always have a profile to derive from.
    /// </summary>
    public ComponentProfile Component => Profile ?? ComponentProfile.Database;

    public int Line => PgMajor;

    public string PackageUrl => Component.PackageUrl(Version);

    public string SignatureUrl => Component.SignatureUrl(Version);

    /// <summary>
    /// Returns null rather than throwing for any rejected field; the sequence comes from the
    /// caller's signature check, not from the JSON.
    /// </summary>
    public static ComponentManifest? Parse(ReadOnlySpan<byte> notice, long sequence, ComponentProfile? profile = null)
    {
        profile ??= ComponentProfile.Database;
        try
        {
            // Drops a leading UTF-8 byte order mark (three bytes) so the parser starts at the JSON
            // value.
            if (notice.StartsWith("\uFEFF"u8))
                notice = notice[3..];
            using var document = JsonDocument.Parse(notice.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            var version = Text(root, "surum");
            var fileName = Text(root, "dosya");
            var link = Text(root, "dosya_url");
            var sha = Text(root, "sha256");
            var minPusula = Text(root, "en_az_pusula");
            // The file name and download link are not trusted as given: both must equal exactly
            // what the profile derives from the version.
            if (!profile.IsVersion(version) || fileName != profile.PackageName(version)) return null;
            if (!string.Equals(link, profile.PackageUrl(version), StringComparison.Ordinal)) return null;
            // SHA-256 biçimi (küçük harf, 64 onaltılık rakam).
            if (sha is not { Length: 64 } || !sha.All(char.IsAsciiHexDigitLower)) return null;

            // Number yields null for a missing value, a non-integer such as 1.5, or a value
            // outside the long range, so all of these reject.
            if (Number(root, "boyut") is not { } size || size <= 0 || size > profile.MaxPackageBytes) return null;
            // The unpacked size may not be below a quarter of the package size under integer
            // division; for example, size 400 requires at least 100, while size 3 requires only 0.
            if (Number(root, "acik_boyut") is not { } unpacked ||
                unpacked < size / 4 ||
                unpacked > profile.MaxExtractedBytes)
                return null;
            // The name of the major-line field comes from the profile, and the value must lie
            // within its inclusive MinLine..MaxLine range.
            if (Number(root, profile.MajorField) is not { } major || major < profile.MinLine || major > profile.MaxLine)
                return null;
            if (minPusula is null || !ReleaseFiles.IsReleaseVersion(minPusula)) return null;
            // The declared major must agree with the line the profile reads from the version
            // string itself.
            if (profile.LineOf(version) != major) return null;

            var schema = Number(root, "sema_en_az");
            // A missing, non-integer or out-of-range (0..10000) schema maps to -1, which the next
            // line rejects.
            var minSchema = schema is >= 0 and <= 10_000 ? (int)schema.Value : -1;
            if (minSchema < 0) return null;

            return new ComponentManifest(version, (int)major, fileName, size, sha, unpacked, minPusula, minSchema, sequence, profile);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            // Only these three exception types become null; any other exception raised inside the
            // try propagates to the caller.
            return null;
        }
    }

    // Deneme bayrağının okunması: bayrak yoksa null, varsa değerinin true olup olmadığı.
    // Evaluate, deneme istenmediğinde bayrak taşıyan bildirimi geçersiz sayar.
    public static bool? TrialMark(ReadOnlySpan<byte> notice)
    {
        try
        {
            if (notice.StartsWith("\uFEFF"u8))
                notice = notice[3..];
            using var document = JsonDocument.Parse(notice.ToArray());
            var root = document.RootElement;
            // Only a JSON true counts as marked; false, a string "true" or a JSON null all yield
            // false, and only an absent key yields null.
            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("deneme", out var mark)
                ? mark.ValueKind == JsonValueKind.True
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// TryGetInt64 fails for fractional or overflowing numbers, so callers see those as absent.
    /// </summary>
    private static long? Number(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)
            ? number
            : null;
}

public sealed record ComponentManifestCheck(
    bool Ok,
    string Code,
    ComponentManifest? Manifest,
    UpdateSignatureResult Signature,
    bool AlreadyCurrent)
{
    // Önce imzalı bildirim doğrulanır (durum ilerletilmeden), sonra bileşen sözleşmesi
    // uygulanır.
    public static ComponentManifestCheck Evaluate(
        ReadOnlySpan<byte> notice,
        UpdateSignatureState state,
        DateTimeOffset now,
        string pusulaVersion,
        int supportedSchema,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null,
        ComponentProfile? profile = null,
        bool trial = false)
    {
        profile ??= ComponentProfile.Database;
        // The signature code is reused with a COMPONENT_ prefix. AlreadyCurrent is set only when
        // the notice is rejected as old and its sequence equals the stored one.
        var signature = UpdateSignature.CheckManifest(notice, profile.Product, state, now, keys, accept: false);
        if (!signature.Ok)
            return new ComponentManifestCheck(
                false,
                "COMPONENT_" + signature.Code,
                null,
                signature,
                signature.Code == "SIRA_ESKI" && signature.SameSequence);

        // A sequence is mandatory because Parse stores it in the manifest.
        if (signature.V2 is false || signature.Sequence is not { } sequence)
            return new ComponentManifestCheck(false, "COMPONENT_MANIFEST_V2_REQUIRED", null, signature, false);

        var mark = ComponentManifest.TrialMark(notice);
        // In trial mode the mark must be exactly true, so an absent or false mark gives NOT_TRIAL;
        // outside trial mode, any mark present rejects.
        if (trial ? mark != true : mark is not null)
            return new ComponentManifestCheck(false, trial ? "COMPONENT_MANIFEST_NOT_TRIAL" : "COMPONENT_MANIFEST_INVALID", null, signature, false);

        if (ComponentManifest.Parse(notice, sequence, profile) is not { } manifest)
            return new ComponentManifestCheck(false, "COMPONENT_MANIFEST_INVALID", null, signature, false);
        // A negative comparison means the running Pusula is older than required. Too old a Pusula
        // and too new a schema share the same code.
        if (NumericVersionComparer.Compare(pusulaVersion, manifest.MinPusula) < 0)
            return new ComponentManifestCheck(false, "COMPONENT_NEEDS_NEWER_PUSULA", manifest, signature, false);
        if (manifest.MinSchema > supportedSchema)
            return new ComponentManifestCheck(false, "COMPONENT_NEEDS_NEWER_PUSULA", manifest, signature, false);

        // This is the only path that returns Ok.
        return new ComponentManifestCheck(true, "COMPONENT_MANIFEST_OK", manifest, signature, false);
    }
}
