/*
 * Checks a component version directory against its hashed file list and keeps the verified files
 * open so they cannot be rewritten while in use. It also decides separately whether the marker's
 * signature still stands. VerifyAndHold reads the list digest from the marker, checks
 * SHA256SUMS.txt against it, rejects links and unlisted files, and then hashes each listed file
 * through the same stream it keeps open in a Held. SignatureStands reads package fields from the
 * same marker and hands them to UpdateSignature.VerifyPackage. Error codes share a prefix chosen
 * by the profile's reference identity.
 */
namespace BraviVo.Database;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraviVo.Core;

// İmzalı dosya listesine göre doğrulama + elde tutma.
// Çekirdek profile taşındı: aynı zincir Node için de çalışır, yalnız dil
// özgüsü (Python'ın cache temizliği) profile bağlıdır.
public static class ComponentRuntime
{
    /// <summary>
    /// Matching is by reference, so only the shared Python and Node profile instances get their own
    /// prefix. Any other profile instance falls back to the generic prefix.
    /// </summary>
    public static string CodePrefix(ComponentProfile profile) =>
        ReferenceEquals(profile, ComponentProfile.Python) ? "PYCOMP_" :
        ReferenceEquals(profile, ComponentProfile.Node) ? "NODECOMP_" : "COMPONENT_";

    // Her hata yolu tutulan dosyaları bırakır; başarıda tutulanlar döner.
    public static (string? Error, Held Held) VerifyAndHold(
        string versionDirectory, ComponentProfile profile, string runnerFile)
    {
        string prefix = CodePrefix(profile);
        // Normalizing to a full path that ends in exactly one separator lets later code cut the
        // root off each entry using root.Length. For example, C:\v\1.2\ applied to
        // C:\v\1.2\bin\x.dll leaves bin\x.dll.
        string root = Path.GetFullPath(versionDirectory).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        var held = new Held();
        (string, Held) Fail(string code)
        {
            // Fail disposes every stream held so far, so an error return leaves no file locked.
            // Callers must not use Held when Error is set, because it is null.
            held.Dispose();
            return (prefix + code, null!);
        }
        try
        {
            // 1. İşaretçi, dosya listesinin özetini taşır.
            var marker = Path.Combine(root, "KURULDU");
            if (!File.Exists(marker) || new FileInfo(marker).Length > 16 * 1024)
            {
                return Fail("MARKER_MISSING");
            }
            string? markerListSha256;
            try
            {
                using var markerDoc = JsonDocument.Parse(File.ReadAllBytes(marker));
                // A missing or non-string listeSha256 property becomes null. It then fails the
                // length check below and reports the same code as a missing marker.
                markerListSha256 = markerDoc.RootElement.TryGetProperty("listeSha256", out var m)
                             && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            }
            catch (JsonException)
            {
                return Fail("MARKER_MISSING");
            }
            // A hex SHA-256 digest is 64 characters long. The comparison further down is ordinal
            // against lowercase hex, so only a lowercase digest in the marker can match.
            if (markerListSha256 is null || markerListSha256.Length != 64)
            {
                return Fail("MARKER_MISSING");
            }

            // 2. Liste, işaretçideki özetle eşleşmelidir.
            var listPath = Path.Combine(root, "SHA256SUMS.txt");
            // The list is capped at 1 MiB and must not be a reparse point, because it is read
            // fully into memory and every other file is checked against it.
            if (!File.Exists(listPath) || new FileInfo(listPath).Length > 1024 * 1024
                || IsLink(listPath))
            {
                return Fail("LIST_CHANGED");
            }
            byte[] listBytes;
            {
                // The bytes are read through the held stream, so the content that gets hashed is
                // the content now locked against writing.
                var listStream = held.Hold(listPath); // Held bırakılana kadar açık kalır
                listBytes = new byte[listStream.Length];
                listStream.ReadExactly(listBytes);
            }
            if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(listBytes)),
                               markerListSha256, StringComparison.Ordinal))
            {
                return Fail("LIST_CHANGED");
            }
            string listText;
            try
            {
                // Strict decoding throws on invalid UTF-8 instead of silently substituting
                // characters, so a malformed list is rejected.
                listText = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(listBytes);
            }
            catch (DecoderFallbackException)
            {
                return Fail("LIST_CHANGED");
            }
            // The profile turns the text into path and hash entries. Null means the text is not in
            // the format the profile expects.
            var entries = profile.ParseSums(listText);
            if (entries is null)
            {
                return Fail("LIST_CHANGED");
            }
            // The runner path must appear verbatim (ordinal, case-sensitive) among the entries. A
            // list without it is rejected even if every file matches.
            if (!entries.Any(f => string.Equals(f.Path, runnerFile, StringComparison.Ordinal)))
            {
                return Fail("RUNNER_MISSING");
            }

            // 3. Python profilinde __pycache__ dizinleri silinir; listede
            // olmayan hiçbir dosya kabul edilmez.
            if (ReferenceEquals(profile, ComponentProfile.Python))
            {
                // ToList materializes the directory set before any deletion starts, so removals do
                // not disturb the enumeration.
                foreach (var cache in Directory.EnumerateDirectories(
                             root, "__pycache__", SearchOption.AllDirectories).ToList())
                {
                    if (IsLink(cache))
                    {
                        continue; // bağı silmek hedef dizini silebilir
                    }
                    Directory.Delete(cache, recursive: true);
                }
            }
            // Expected paths compare case-insensitively. The set also includes the list, the
            // marker and its signature file, which the list itself need not contain.
            var expected = new HashSet<string>(entries.Select(f => f.Path),
                                               StringComparer.OrdinalIgnoreCase)
                               { "SHA256SUMS.txt", "KURULDU", "KURULDU.imza" };
            foreach (var entry in Directory.EnumerateFileSystemEntries(
                         root, "*", SearchOption.AllDirectories))
            {
                // Any reparse point under the root, whether a file or a directory, fails the whole
                // check instead of being followed.
                if (IsLink(entry))
                {
                    return Fail("FILE_CHANGED");
                }
                // Directories themselves need not be listed; only files are matched against the
                // list.
                if (Directory.Exists(entry))
                {
                    continue;
                }
                // For example, root C:\v\1\ and entry C:\v\1\Lib\a.py give Lib/a.py, the
                // forward-slash form the list uses.
                var rel = entry[root.Length..].Replace(Path.DirectorySeparatorChar, '/');
                if (!expected.Contains(rel))
                {
                    return Fail("UNLISTED_FILE");
                }
            }
            // The enumeration above proved that every file on disk is listed. This loop proves
            // that every listed file exists and matches its hash.
            foreach (var (rel, hash) in entries)
            {
                var target = Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(target))
                {
                    return Fail("FILE_MISSING");
                }
                var stream = held.Hold(target); // tutulan akışın kendisi doğrulanır
                // Hashing the held stream instead of reopening the path ties the check to the
                // exact bytes that stay locked.
                if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(stream)), hash,
                                   StringComparison.Ordinal))
                {
                    return Fail("FILE_CHANGED");
                }
            }
            // On success, ownership of every held stream passes to the caller, who must dispose
            // Held to release the files.
            return (null, held);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Access failures at any step, including deleting the Python cache directories, are
            // reported as unreadable after the held files are released.
            return Fail("UNREADABLE");
        }
    }

    // Karar yalnız imzaya bakar: eksik, okunamayan, bağlantı olan veya
    // iptal edilmiş imza geçersiz sayılır.
    public static bool SignatureStands(
        string versionDirectory,
        IReadOnlyCollection<string> revoked,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null)
    {
        try
        {
            // The signature file sits next to the marker. Both must exist as plain files, not
            // links.
            var markerPath = Path.Combine(versionDirectory, "KURULDU");
            var signaturePath = Path.Combine(versionDirectory, "KURULDU.imza");
            if (!File.Exists(markerPath) || !File.Exists(signaturePath)
                || IsLink(markerPath) || IsLink(signaturePath))
            {
                return false;
            }
            // Both files are capped at 16 KiB before either is read.
            if (new FileInfo(markerPath).Length > 16 * 1024
                || new FileInfo(signaturePath).Length > 16 * 1024)
            {
                return false;
            }
            string? packageHash;
            string? package;
            string? installed;
            using (var document = JsonDocument.Parse(File.ReadAllBytes(markerPath)))
            {
                // A marker whose root is an array or a plain value is rejected before any property
                // lookup.
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }
                packageHash = TextProperty(document.RootElement, "paketSha256");
                package = TextProperty(document.RootElement, "paket");
                installed = TextProperty(document.RootElement, "kuruldu");
            }
            // The package hash must be 64 characters, the package name non-empty and the install
            // time a parseable timestamp normalized to UTC. Only then does any signature check
            // run.
            if (packageHash is null || packageHash.Length != 64 || string.IsNullOrEmpty(package)
                || !DateTimeOffset.TryParse(installed, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeUniversal, out var installedAt))
            {
                return false;
            }
            // The install time goes along with the revocation list and the optional keys. The
            // result is whatever VerifyPackage decides.
            return UpdateSignature.VerifyPackage(
                File.ReadAllBytes(signaturePath), packageHash, package,
                keys: keys, revoked: revoked,
                installed: installedAt);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                   or JsonException)
        {
            // A malformed marker and file access failures count as an invalid signature instead of
            // throwing.
            return false;
        }
    }

    /// <summary>
    /// Reparse points include symbolic links and junctions. GetAttributes throws for a missing
    /// path; the callers catch that as an IOException.
    /// </summary>
    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    /// <summary>
    /// Absent and non-string properties both become null, so callers need only a null check.
    /// </summary>
    private static string? TextProperty(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;

    // Doğrulanan dosyaları açık tutar; Dispose hepsini bırakır.
    public sealed class Held : IDisposable
    {
        /// <summary>
        /// Streams are kept in the order they were opened; Count reports how many files are held.
        /// </summary>
        private readonly List<FileStream> _streams = new();

        // Dosya yalnız okuma paylaşımıyla açılır; tutulduğu sürece yazılamaz.
        internal FileStream Hold(string path)
        {
            // FileShare.Read lets other readers open the file but blocks writing and deleting for
            // as long as this stream stays open.
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            _streams.Add(stream);
            return stream;
        }

        public int Count => _streams.Count;

        /// <summary>
        /// The list is cleared after disposing, so a second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (var stream in _streams)
            {
                stream.Dispose();
            }
            _streams.Clear();
        }
    }
}
