using System.Security.Cryptography;

namespace BraviVo.Windows;

/// <summary>
/// Holds the downloaded/installed broker folder open while entries are verified.
/// Callers must pass <c>exactBrokerSet</c> for installed folders; candidate
/// updates may contain signed run-scoped playbooks beyond the broker-file list.
/// </summary>
public sealed class HeldFiles : IDisposable
{
    private readonly List<FileStream> _streams = new();

    /// <summary>Opens and retains a broker file by full path.</summary>
    internal FileStream Hold(string path)
    {
        var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        _streams.Add(stream);
        return stream;
    }

    /// <summary>Number of files held open.</summary>
    public int Count => _streams.Count;

    /// <inheritdoc />
    public void Dispose()
    {
        foreach (var s in _streams)
        {
            s.Dispose();
        }

        _streams.Clear();
    }
}

/// <summary>Verifies a broker folder against signed evidence.</summary>
public static class BrokerFolder
{
    /// <summary>
    /// Opens every signed broker file with read sharing, then verifies the open bytes
    /// against <paramref name="listed"/> hashes (TOCTOU-safe). On failure previously
    /// opened streams are disposed; nothing is copied or replaced.
    /// </summary>
    public static (string? Code, HeldFiles? Held) VerifyAndHold(
        string folder, IReadOnlyList<(string Name, string Sha256)> listed, bool exactBrokerSet)
    {
        // Names are matched case-insensitively. Two listed entries that differ only in case make
        // ToDictionary throw, and this runs before the try, so that surfaces as an exception
        // rather than a code.
        var map = listed.ToDictionary(
            f => f.Name, f => f.Sha256, StringComparer.OrdinalIgnoreCase);
        // Every stream opened below belongs to this holder until success, and each failure path
        // disposes it before returning.
        var held = new HeldFiles();
        try
        {
            if (!Directory.Exists(folder))
            {
                held.Dispose();
                return ("BROKER_MISSING", null);
            }

            var required = new List<string>(Core.ReleaseFiles.BrokerFiles);
            if (exactBrokerSet)
            {
                // File-system entries include subdirectories, so any folder inside counts as
                // unexpected. Entry names in one folder are unique, so an equal count plus
                // membership means exactly the broker set.
                var present = Directory.EnumerateFileSystemEntries(folder)
                    .Select(Path.GetFileName).ToArray();
                if (present.Length != Core.ReleaseFiles.BrokerFiles.Count
                    || present.Any(p =>
                        !Core.ReleaseFiles.BrokerFiles.Contains(p!, StringComparer.OrdinalIgnoreCase)))
                {
                    held.Dispose();
                    return ("BROKER_FOLDER_UNEXPECTED_FILE", null);
                }
            }
            else
            {
                // Only .dll and .exe files must appear in the list; other files, such as
                // playbooks, pass unchecked here.
                foreach (var path in Directory.EnumerateFiles(folder))
                {
                    var name = Path.GetFileName(path);
                    var ext = Path.GetExtension(name);
                    if (!(ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)
                        || ext.Equals(".exe", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    if (!map.ContainsKey(name))
                    {
                        held.Dispose();
                        return ("BROKER_FOLDER_UNLISTED_FILE", null);
                    }

                    // Listed binaries beyond the broker set join the required list so they are
                    // hashed and held too.
                    if (!required.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        required.Add(name);
                    }
                }
            }

            foreach (var name in required)
            {
                var path = Path.Combine(folder, name);
                if (!File.Exists(path))
                {
                    held.Dispose();
                    return ("BROKER_FILE_MISSING", null);
                }

                // Links are refused so the bytes hashed are the file in this folder itself.
                if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    held.Dispose();
                    return ("BROKER_FILE_CHANGED", null);
                }

                // Read sharing keeps writers out while the file is held. Hashing reads the stream
                // to its end, so readers must seek back first.
                var stream = held.Hold(path);
                // A required broker file absent from the list counts as changed. Listed hashes
                // must be lowercase hex, since the comparison is ordinal.
                if (!map.TryGetValue(name, out var want)
                    || !string.Equals(
                        Convert.ToHexStringLower(SHA256.HashData(stream)), want, StringComparison.Ordinal))
                {
                    held.Dispose();
                    return ("BROKER_FILE_CHANGED", null);
                }
            }

            // The caller now owns the open streams and must dispose them to release the files.
            return (null, held);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            held.Dispose();
            return ("BROKER_FILE_UNREADABLE", null);
        }
    }
}
