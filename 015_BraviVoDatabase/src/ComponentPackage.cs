/*
 * Unpacks a component zip into a staging directory under file-count, size and path limits, then
 * checks the unpacked tree against its SHA256SUMS.txt manifest. A caller runs Extract on an empty
 * directory and then Verify on the same directory. Each method returns null on success or the code
 * of the first problem it meets. Limits come from a ComponentProfile, which defaults to the
 * database profile.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BraviVo.Core;

namespace BraviVo.Database;

internal static class ComponentPackage
{
    /// <summary>Extracts a component zip into an existing empty directory; null on success or a stable code.</summary>
    public static string? Extract(
        string zipPath,
        string directory,
        long maxUnpacked,
        ComponentProfile? profile = null)
    {
        profile ??= ComponentProfile.Database;
        // The trailing separator makes the later prefix test exact: with root C:\stage\, an entry
        // that resolves to C:\stage2\x does not pass.
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Directory.Exists(root) || Directory.EnumerateFileSystemEntries(root).Any())
        {
            return "COMPONENT_STAGE_NOT_EMPTY";
        }
        try
        {
            using var archive = ZipFile.OpenRead(zipPath);
            // This count includes directory entries, so it is looser than the per-file cap applied
            // below.
            if (archive.Entries.Count > profile.MaxFiles + 64)
            {
                return "COMPONENT_PACKAGE_TOO_LARGE";
            }
            // declared adds up the sizes the zip headers claim, while written adds up the bytes
            // actually inflated, because a header can understate what an entry expands to.
            long declared = 0;
            long written = 0;
            // The set ignores case, so two entries that differ only in case count as a duplicate
            // path and are rejected.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var buffer = new byte[81920];
            foreach (var entry in archive.Entries)
            {
                var name = entry.FullName.Replace('\\', '/');
                if (name.EndsWith('/'))
                {
                    continue;
                }
                if (!ReleasePackage.IsSafeRelativePath(name) || !names.Add(name))
                {
                    return "COMPONENT_PACKAGE_UNSAFE_PATH";
                }
                // The high 16 bits of the external attributes hold the Unix mode, and type bits
                // 0xA000 mark a symbolic link; for example, 0xA1FF0000 shifts to 0xA1FF, which
                // masks to 0xA000 and is refused.
                if ((((uint)entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                {
                    return "COMPONENT_PACKAGE_UNSAFE_PATH";
                }
                // Allows up to one file beyond the profile's file limit.
                if (entry.Length < 0 || names.Count > profile.MaxFiles + 1)
                {
                    return "COMPONENT_PACKAGE_TOO_LARGE";
                }
                declared += entry.Length;
                if (declared > maxUnpacked || declared > profile.MaxExtractedBytes)
                {
                    return "COMPONENT_PACKAGE_TOO_LARGE";
                }
                var destination = Path.GetFullPath(Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar)));
                // A second containment test on the fully resolved path, independent of
                // IsSafeRelativePath.
                if (!destination.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    return "COMPONENT_PACKAGE_UNSAFE_PATH";
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var input = entry.Open();
                // CreateNew throws if the file already exists, and the catch below turns that into
                // COMPONENT_PACKAGE_INVALID.
                using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                long copied = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    copied += read;
                    written += read;
                    // Stops mid-stream once an entry yields more bytes than its header declared or
                    // the running total passes either limit; files written so far stay in the
                    // directory.
                    if (copied > entry.Length || written > maxUnpacked || written > profile.MaxExtractedBytes)
                    {
                        return "COMPONENT_PACKAGE_TOO_LARGE";
                    }
                    output.Write(buffer, 0, read);
                }
                // An entry that inflates to fewer bytes than declared is treated as corrupt.
                if (copied != entry.Length)
                {
                    return "COMPONENT_PACKAGE_INVALID";
                }
            }
            return null;
        }
        catch (Exception ex) when (
            ex is InvalidDataException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Only these four exception types map to this code; any other exception propagates.
            return "COMPONENT_PACKAGE_INVALID";
        }
    }

    /// <summary>Verifies required files and the file manifest inside an extracted component directory.</summary>
    public static string? Verify(
        string directory,
        out string sumsSha256,
        ComponentProfile? profile = null,
        string? version = null)
    {
        profile ??= ComponentProfile.Database;
        // Stays empty unless every check passes.
        sumsSha256 = "";
        var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            var sumsPath = Path.Combine(root, "SHA256SUMS.txt");
            // A manifest over 1 MiB gets the same code as a missing one, and is rejected before
            // any bytes are read.
            if (!File.Exists(sumsPath) || new FileInfo(sumsPath).Length > 1024 * 1024)
            {
                return "COMPONENT_PACKAGE_SUMS_MISSING";
            }
            var rawManifest = File.ReadAllBytes(sumsPath);
            string manifest;
            try
            {
                // Strict decoding: invalid UTF-8 throws instead of being replaced with substitute
                // characters.
                manifest = new UTF8Encoding(false, true).GetString(rawManifest);
            }
            catch (DecoderFallbackException)
            {
                return "COMPONENT_PACKAGE_SUMS_INVALID";
            }
            var parsed = profile.ParseSums(manifest);
            if (parsed is null)
            {
                return "COMPONENT_PACKAGE_SUMS_INVALID";
            }
            // The manifest is added to the set, so SHA256SUMS.txt is never flagged as unlisted,
            // but it is not hashed either.
            var names = new HashSet<string>(parsed.Select(f => f.Path), StringComparer.OrdinalIgnoreCase)
            {
                "SHA256SUMS.txt"
            };
            // With no version, the fixed ComponentTrust list applies; otherwise the profile
            // supplies the list for that version.
            var required = version is null
                ? ComponentTrust.RequiredFiles
                : profile.RequiredFiles(version);
            if (required.Any(r => !names.Contains(r)))
            {
                return "COMPONENT_PACKAGE_INCOMPLETE";
            }
            // Every file on disk must appear in the manifest, matched without regard to case;
            // directories themselves are not checked.
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                var name = file[root.Length..].Replace(Path.DirectorySeparatorChar, '/');
                if (!names.Contains(name))
                {
                    return "COMPONENT_PACKAGE_UNLISTED_FILE";
                }
            }
            // In the other direction, every listed file must exist and hash to its listed value,
            // compared ordinally with a lowercase hex digest.
            foreach (var (name, hash) in parsed)
            {
                var path = Path.Combine(root, name.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    return "COMPONENT_PACKAGE_FILE_MISSING";
                }
                using var stream = File.OpenRead(path);
                var actual = Convert.ToHexStringLower(SHA256.HashData(stream));
                if (!string.Equals(actual, hash, StringComparison.Ordinal))
                {
                    return "COMPONENT_PACKAGE_HASH_MISMATCH";
                }
            }
            // Hashes the raw manifest bytes rather than the decoded text, giving the caller a
            // fingerprint of the exact file.
            sumsSha256 = Convert.ToHexStringLower(SHA256.HashData(rawManifest));
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure during the checks returns this code; other exceptions propagate.
            return "COMPONENT_PACKAGE_UNREADABLE";
        }
    }
}
