using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>Kaydedilmiş bir şablon sürümünün bildirimi: tanım ve yazılan XSLT dosyalarının özetleri.</summary>
public sealed record TemplateManifest(string Name, int Version, DateTimeOffset SavedAt, TemplateDefinition Definition,
    IReadOnlyDictionary<string, string> Files)
{
    /// <summary>Sürümün dosyalarını üreten tanım.</summary>
    [JsonIgnore]
    public TemplateDefinition EffectiveDefinition => Definition;
}

/// <summary>Diskteki bir şablon sürümü. Folder, şablonun (bütün sürümlerinin) klasörüdür.</summary>
public sealed record SavedTemplate(string Folder, TemplateManifest Manifest, string ManifestPath, IReadOnlyList<string> FilePaths,
    string? ZipPath);

/// <summary>Bir bildirimin açılış sonucu; Saved yalnız tanım okunabildiyse doludur.</summary>
public sealed record OpenedTemplate(OpenState State, SavedTemplate? Saved, string? Message, string? Info);

/// <summary>
/// Fatura şablonlarının klasörü: her kayıt, şablon adının klasöründe yeni bir "surum-N" klasörüne XSLT
/// dosyalarını ve bildirimi (sablon.json) yazar; istenirse dosyaları bir zip'te de toplar.
/// </summary>
public sealed class TemplateStore(string root)
{
    /// <summary>
    /// Versions and Open look for the manifest under this name in each version folder.
    /// </summary>
    public const string ManifestName = "sablon.json";
    private const string VersionPrefix = "surum-";

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Root { get; } = root;

    public SavedTemplate Save(TemplateDefinition definition, bool zip, DateTimeOffset now)
    {
        var folder = Path.Combine(Root, FolderName(definition.Name));
        // The next number is the highest existing one plus one, and gaps are kept: with surum-1
        // and surum-3, the next is surum-4.
        var version = VersionFolders(folder).Select(v => v.Version).DefaultIfEmpty(0).Max() + 1;
        var target = Path.Combine(folder, VersionPrefix + version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Directory.CreateDirectory(target);
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        var paths = new List<string>();
        // Each file is named after its kind plus ".xslt". Open parses that name back into a
        // DocumentKind to check the strip.
        foreach (var (kind, xslt) in XsltGenerator.GenerateAll(definition))
        {
            var name = kind + ".xslt";
            var bytes = Encoding.UTF8.GetBytes(xslt);
            File.WriteAllBytes(Path.Combine(target, name), bytes);
            // The hash covers the exact bytes written. Open compares it as lower-case hex, so both
            // sides must use the same case.
            files[name] = Convert.ToHexStringLower(SHA256.HashData(bytes));
            paths.Add(Path.Combine(target, name));
        }
        string? zipPath = null;
        if (zip)
        {
            // The zip sits inside the version folder, and Read takes the first *.zip it finds
            // there.
            zipPath = Path.Combine(target, FolderName(definition.Name) + "-" + VersionPrefix + version + ".zip");
            using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            foreach (var path in paths) archive.CreateEntryFromFile(path, Path.GetFileName(path));
        }
        var manifest = new TemplateManifest(definition.Name, version, now, definition, files);
        var manifestPath = Path.Combine(target, ManifestName);
        // The manifest is written last. A save that stops before this line leaves a folder that
        // Versions skips, but that folder still counts toward the next version number.
        File.WriteAllText(manifestPath, JsonSerializer.Serialize(manifest, Json), Encoding.UTF8);
        return new SavedTemplate(folder, manifest, manifestPath, paths, zipPath);
    }

    /// <summary>Her şablonun en yeni okunabilen sürümü, en son kaydedilen önce.</summary>
    public IReadOnlyList<SavedTemplate> List() => Directory.Exists(Root)
        ? [.. Directory.GetDirectories(Root).Select(f => Versions(f).FirstOrDefault()).OfType<SavedTemplate>()
            .OrderByDescending(t => t.Manifest.SavedAt)]
        : [];

    /// <summary>Bir şablonun okunabilen sürümleri, yeniden eskiye.</summary>
    public IReadOnlyList<SavedTemplate> Versions(string folder) =>
        [.. VersionFolders(folder).OrderByDescending(v => v.Version)
            .Select(v => Read(Path.Combine(v.Path, ManifestName))).OfType<SavedTemplate>()];

    /// <summary>
    /// Bildirimi açar: bildirim yoksa Missing, okunamazsa Unreadable; dosyalardan biri eksikse ya da özeti
    /// tutmuyorsa Changed; XSLT'deki alt şerit bozulmuşsa StripBroken. Tanım okunduysa Saved her durumda doludur.
    /// </summary>
    public static OpenedTemplate Open(string manifestPath)
    {
        if (!File.Exists(manifestPath)) return new(OpenState.Missing, null, "Şablon bildirimi bulunamadı. (Kod: TEMPLATE_MISSING)", null);
        var saved = Read(manifestPath);
        if (saved is null) return new(OpenState.Unreadable, null, "Şablon bildirimi okunamadı. (Kod: TEMPLATE_UNREADABLE)", null);
        var folder = Path.GetDirectoryName(manifestPath)!;
        // The first missing or changed file returns Changed, and the files after it are not
        // checked.
        foreach (var (name, hash) in saved.Manifest.Files)
        {
            var path = Path.Combine(folder, name);
            var bytes = File.Exists(path) ? File.ReadAllBytes(path) : null;
            if (bytes is null || Convert.ToHexStringLower(SHA256.HashData(bytes)) != hash)
                return new(OpenState.Changed, saved, "Şablon dosyaları kayıttan sonra değiştirilmiş; tanım bildirimden açıldı. (Kod: TEMPLATE_CHANGED)",
                    "Değişen dosya: " + name);
            // A file whose name is not a DocumentKind skips the strip check. The strip is checked
            // only after that file's hash has matched.
            if (Enum.TryParse<DocumentKind>(Path.GetFileNameWithoutExtension(name), out var kind)
                && StripIntegrity.Verify(Encoding.UTF8.GetString(bytes), kind).Count > 0)
                return new(OpenState.StripBroken, saved, "Şablondaki alt şerit değiştirilmiş; tanım bildirimden açıldı. (Kod: TEMPLATE_STRIP_BROKEN)", null);
        }
        return new(OpenState.Ok, saved, null, null);
    }

    private static SavedTemplate? Read(string manifestPath)
    {
        try
        {
            var manifest = JsonSerializer.Deserialize<TemplateManifest>(File.ReadAllText(manifestPath, Encoding.UTF8), Json);
            // JSON without a definition or a file list counts as unreadable.
            if (manifest?.Definition is null || manifest.Files is null) return null;
            var folder = Path.GetDirectoryName(manifestPath)!;
            var zip = Directory.GetFiles(folder, "*.zip").FirstOrDefault();
            // Folder is the parent of the version folder, i.e. the template's own folder.
            return new SavedTemplate(Path.GetDirectoryName(folder)!, manifest, manifestPath,
                [.. manifest.Files.Keys.Select(n => Path.Combine(folder, n))], zip);
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only the listed exceptions mean unreadable; any other exception propagates to the
            // caller.
            return null;
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs and whitespace, and a value too large for int fails to
    /// parse, so such folders are ignored. "surum-007" reads as 7.
    /// </summary>
    private static IEnumerable<(int Version, string Path)> VersionFolders(string folder) =>
        Directory.Exists(folder)
            ? Directory.GetDirectories(folder)
                .Select(d => (Name: Path.GetFileName(d), Path: d))
                .Where(d => d.Name.StartsWith(VersionPrefix, StringComparison.Ordinal)
                    && int.TryParse(d.Name[VersionPrefix.Length..], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out _))
                .Select(d => (int.Parse(d.Name[VersionPrefix.Length..], System.Globalization.CultureInfo.InvariantCulture), d.Path))
            : [];

    /// <summary>Şablon adından güvenli klasör adı; boş ad "sablon" olur.</summary>
    private static string FolderName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // "  a/b:c. " becomes "a_b_c": trimmed, separators replaced, then trailing dots and spaces
        // removed.
        var clean = new string([.. name.Trim().Select(c => invalid.Contains(c) || c is '/' or '\\' or ':' ? '_' : c)]).Trim('.', ' ');
        // A name made only of dots or spaces also becomes "sablon".
        return clean.Length == 0 ? "sablon" : clean;
    }
}

/// <summary>Kullanıcının seçtiği UBL belgesinin okunma sonucu.</summary>
public sealed record UserDocumentResult(SampleDocument? Document, string? ErrorCode, string? ErrorMessage);

/// <summary>Önizleme için kullanıcının kendi fatura ya da irsaliye XML'i.</summary>
public static class UserDocument
{
    public static UserDocumentResult Read(byte[] content, string fileName, bool allowDispatchAdvice)
    {
        // The byte length is compared with a character limit. UTF-8 text never decodes to more
        // characters than it has bytes, so anything that passes this check also fits the limit.
        if (content.Length > XsltSandbox.MaxDocumentChars)
            return new(null, "USER_XML_TOO_LARGE", "Dosya önizleme için çok büyük.");
        string xml;
        // The decoder throws on invalid bytes instead of writing U+FFFD. A leading BOM survives
        // GetString, so it is trimmed here.
        try { xml = new UTF8Encoding(false, true).GetString(content).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return new(null, "USER_XML_ENCODING", "Dosya UTF-8 değil."); }
        var kind = SampleDocuments.KindOf(xml);
        if (kind is null) return new(null, "USER_XML_NOT_UBL", "Dosya bir UBL fatura ya da irsaliye değil.");
        if (kind == DocumentKind.EIrsaliye && !allowDispatchAdvice)
            return new(null, "USER_XML_DESPATCH", "İrsaliye yalnız e-İrsaliye sekmesinde önizlenir.");
        // Only the file name is kept; the directory part is dropped.
        return new(new SampleDocument("kullanici", kind.Value, Path.GetFileName(fileName), xml), null, null);
    }
}
