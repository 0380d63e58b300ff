/*
 * Loads a plugin's UI files into memory from its install directory, driven by a list of package
 * paths with expected SHA-256 sums. Only paths under the UI root are considered. Reserved or
 * unsafe paths fail the whole load, and files without a known content type are skipped. File count
 * and sizes are capped, and each file must hash to its listed sum. The start document must end up
 * among the loaded files as an .html file. The loaded instance serves file bytes by relative path
 * and can scan its HTML files for inline script.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BraviVo.Presentation.Plugins;

/// <summary>
/// Ok is true only together with code "OK" and non-null Files; every failure carries its code and
/// null Files.
/// </summary>
public sealed record PluginUiLoadResult(bool Ok, string Code, PluginUiFiles? Files);

public sealed record PluginUiRequest(
    string Method,
    string Url,
    IReadOnlyDictionary<string, string> Headers,
    byte[]? Body,
    bool BodyTooLarge = false);

public sealed record PluginUiOptions(bool InlineStyles, bool PersistentStorage)
{
    public static readonly PluginUiOptions Default = new(false, false);

    /// <summary>Bildirimden seçenekler; ikisi de kapalıysa paylaşılan Default döner.</summary>
    public static PluginUiOptions From(BraviVo.Core.PluginUi ui)
        => ui.InlineStyles || ui.PersistentStorage
            ? new PluginUiOptions(ui.InlineStyles, ui.PersistentStorage)
            : Default;
}

/// <summary>Doğrulanmış arayüz dosyaları; bütünlük SHA-256 ile
/// paket doğrulamasına bağlıdır.</summary>
public sealed partial class PluginUiFiles
{
    /// <summary>
    /// MaxFiles counts only files actually kept, while MaxTotalBytes sums the on-disk lengths of
    /// those files.
    /// </summary>
    public const int MaxFiles = 2000;
    public const long MaxFileBytes = 16 * 1024 * 1024;
    public const long MaxTotalBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Keys are paths relative to the UI root with '/' separators, compared ordinally, so lookups
    /// are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, byte[]> _files;

    private PluginUiFiles(Dictionary<string, byte[]> files, string document)
    {
        _files = files;
        Document = document;
    }

    /// <summary>Arayüz köküne görece, '/' ayraçlı başlangıç dosyası.</summary>
    public string Document { get; }

    public int Count => _files.Count;

    /// <summary>
    /// Returns the stored array itself, or null for a path that was not loaded.
    /// </summary>
    public byte[]? Get(string relative)
        => _files.TryGetValue(relative, out var bytes) ? bytes : null;

    /// <summary>Paket manifestosundan (<c>ui/</c> altındaki dosyalar ve SHA-256'lar)
    /// belleğe yükler. Bilinmeyen içerik türü veya yasak yol ASLA kabul edilmez.</summary>
    public static PluginUiLoadResult Load(
        string installDirectory,
        BraviVo.Core.PluginUi ui,
        IReadOnlyList<(string Path, string Sha256)> verifiedSums)
    {
        // "ui" and "ui/" both become "ui/"; a document "ui/index.html" is stored as "index.html",
        // while one lacking the prefix is kept unchanged.
        var prefix = ui.Root.TrimEnd('/') + "/";
        var document = ui.Document.StartsWith(prefix, StringComparison.Ordinal)
            ? ui.Document[prefix.Length..] : ui.Document;
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0;
        // The first failure returns at once, so no partial set of files is ever produced.
        foreach (var (packagePath, sha256) in verifiedSums)
        {
            if (!packagePath.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }
            var relative = packagePath[prefix.Length..];
            // The match ignores case, so "__PUSULA/x" is rejected too; the second test also
            // catches names such as "__pusula.css" that have no slash.
            var reserved = PluginUiPolicy.HostPrefix.Trim('/') + "/";
            if (relative.StartsWith(reserved, StringComparison.OrdinalIgnoreCase)
                || relative.StartsWith("__pusula", StringComparison.OrdinalIgnoreCase))
            {
                return new PluginUiLoadResult(false, "EKLENTI_ARAYUZ_AYRILMIS", null);
            }
            if (!BraviVo.Core.ReleasePackage.IsSafeRelativePath(relative))
            {
                return new PluginUiLoadResult(false, "EKLENTI_ARAYUZ_YOL", null);
            }
            // Unknown extensions are skipped only after the path checks, so an unsafe path still
            // fails even if its type is unsupported.
            if (PluginUiPolicy.ContentType(relative) is null)
            {
                continue;
            }
            // Checked before reading, so the 2001st kept file fails with COK_BUYUK.
            if (files.Count >= MaxFiles)
            {
                return new PluginUiLoadResult(false, "EKLENTI_ARAYUZ_COK_BUYUK", null);
            }
            var disk = Path.Combine(installDirectory, packagePath.Replace('/', Path.DirectorySeparatorChar));
            byte[] bytes;
            try
            {
                var info = new FileInfo(disk);
                // A missing file or a symbolic link counts as an integrity failure.
                if (!info.Exists || info.LinkTarget is not null)
                {
                    return new PluginUiLoadResult(false, "EKLENTI_ARAYUZ_BUTUNLUK", null);
                }
                // The total grows only when the single-file check passes. For example, four 20 MiB
                // files give totals of 20, 40, 60 and then 80, so the fourth file fails.
                if (info.Length > MaxFileBytes || (total += info.Length) > MaxTotalBytes)
                {
                    return new PluginUiLoadResult(false, "EKLENTI_ARAYUZ_COK_BUYUK", null);
                }
                using var stream = new FileStream(disk, FileMode.Open, FileAccess.Read, FileShare.Read);
                // If the file shrinks after the length is read, ReadExactly throws
                // EndOfStreamException, an IOException, which is reported as BUTUNLUK.
                bytes = new byte[stream.Length];
                stream.ReadExactly(bytes);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new PluginUiLoadResult(false, "EKLENTI_ARAYUZ_BUTUNLUK", null);
            }
            // The computed hash is lowercase hex compared ordinally, so listed sums must also be
            // lowercase.
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), sha256, StringComparison.Ordinal))
            {
                return new PluginUiLoadResult(false, "EKLENTI_ARAYUZ_BUTUNLUK", null);
            }
            // A repeated relative path overwrites the earlier bytes.
            files[relative] = bytes;
        }
        // The ".html" test is case-sensitive, and the document must also have passed every filter
        // above to be present.
        if (!files.ContainsKey(document) || !document.EndsWith(".html", StringComparison.Ordinal))
        {
            return new PluginUiLoadResult(false, "EKLENTI_ARAYUZ_BELGE_YOK", null);
        }
        return new PluginUiLoadResult(true, "OK", new PluginUiFiles(files, document));
    }

    /// <summary>Satır içi betik varsa onu taşıyan dosyayı döndürür (yoksa null).</summary>
    public string? FindInlineScript()
    {
        // Returns the first match in dictionary enumeration order.
        foreach (var (path, bytes) in _files)
        {
            if (path.EndsWith(".html", StringComparison.Ordinal)
                && HasInlineScript(Encoding.UTF8.GetString(bytes)))
            {
                return path;
            }
        }
        return null;
    }

    public static bool HasInlineScript(string html)
        => InlineScriptTag().IsMatch(html) || EventAttribute().IsMatch(html) || ScriptUrl().IsMatch(html);

    /// <summary>
    /// Matches a script tag with no src attribute: "&lt;script&gt;" matches, "&lt;script
    /// src=a.js&gt;" does not.
    /// </summary>
    [GeneratedRegex(@"<script\b(?![^>]*\ssrc\s*=)[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InlineScriptTag();

    /// <summary>
    /// Matches an on* attribute after whitespace inside a tag, e.g. "&lt;img onload=".
    /// </summary>
    [GeneratedRegex(@"<[a-z][^>]*\son[a-z]+\s*=", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EventAttribute();

    /// <summary>
    /// Matches a javascript: URL in href, src or action, with optional quote and spaces.
    /// </summary>
    [GeneratedRegex(@"(?:href|src|action)\s*=\s*[""']?\s*javascript:", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ScriptUrl();
}
