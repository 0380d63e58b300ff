using System.Security.Cryptography;
using BraviVo.Core;

namespace BraviVo.Windows;

/// <summary>
/// Verified staging of the broker files into a versioned folder under the target
/// root, then removal of superseded versions.
/// </summary>
public static class BrokerInstaller
{
    /// <summary>Protected broker root.</summary>
    public static string ProtectedRoot => Core.AppIdentity.BrokerRoot;

    /// <summary>Resolved <c>%ProgramFiles%</c> (canonical final path for trust checks).</summary>
    public static string ProgramFilesRoot =>
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

    /// <summary>
    /// Checks the signature state first, then verifies the signed release evidence
    /// and copies the vendored broker files. Returns a failure code, or null on success.
    /// </summary>
    /// <param name="keys">
    /// Optional key reader overlap set (active plus freshly rotated verification
    /// material), passed through to the release verification.
    /// </param>
    public static string? InstallVerified(
        string sourceFolder,
        string targetRoot,
        string version,
        string sumsPath,
        string envelopePath,
        (UpdateSignatureState State, string? Code) signatureState,
        IReadOnlyList<TrustedCatalogKey> anchors,
        DateTimeOffset now,
        Func<string, string?> checkProtected,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null)
    {
        // A signature failure returns before any evidence file is read.
        if (signatureState.Code is { } signatureFailure)
        {
            return signatureFailure;
        }

        byte[] sums;
        byte[] envelope;
        try
        {
            sums = File.ReadAllBytes(sumsPath);
            envelope = File.ReadAllBytes(envelopePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "BROKER_EVIDENCE_UNAVAILABLE";
        }

        var (code, listed) = ReleaseFiles.Verify(
            sums, envelope, version, anchors, keys, state: signatureState.State, now: now);
        // A null list means verification failed, and its code is returned unchanged.
        if (listed is null)
        {
            return code;
        }

        return Install(sourceFolder, targetRoot, version, listed, checkProtected);
    }

    /// <summary>
    /// Copies the vendored broker files into a random-named staging directory under
    /// <paramref name="targetRoot"/>, verifies each SHA-256, then moves it into place
    /// and checks that every installed file is protected. On failure the staging
    /// directory is removed.
    /// Expects per-file hashes (the catalog does not include itself).
    /// </summary>
    public static string? Install(
        string sourceFolder,
        string targetRoot,
        string version,
        IReadOnlyList<(string Name, string Sha256)> listed,
        Func<string, string?> checkProtected)
    {
        // The version is validated before it becomes a path.
        if (!ReleaseFiles.IsReleaseVersion(version))
        {
            return "BROKER_VERSION_INVALID";
        }

        var map = listed.ToDictionary(f => f.Name, f => f.Sha256, StringComparer.OrdinalIgnoreCase);
        var final = Path.Combine(targetRoot, version);
        // Random-named staging avoids collisions with a concurrent updater.
        var staging = Path.Combine(targetRoot, $".{version}-{Guid.NewGuid():N}");

        // Fail only removes staging. Once staging has been moved, later failures must delete the
        // final folder themselves.
        string? Fail(string code)
        {
            try
            {
                if (Directory.Exists(staging))
                {
                    Directory.Delete(staging, recursive: true);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // best effort; nothing was published under the final name
            }

            return code;
        }

        try
        {
            Directory.CreateDirectory(staging);
            foreach (var name in ReleaseFiles.BrokerFiles)
            {
                // Every broker file must be listed. Extra listed names are not copied.
                if (!map.TryGetValue(name, out var want))
                {
                    return Fail("BROKER_EVIDENCE_INCOMPLETE");
                }

                var src = Path.Combine(sourceFolder, name);
                var dst = Path.Combine(staging, name);
                // Hash from the EXACT open local copy we write, never a second file
                // open (no TOCTOU between hashing and the verified copy).
                var copyHash = CopyHashed(src, dst);
                // A mismatch means the source bytes differ from the signed hash, and nothing is
                // moved into place.
                if (!string.Equals(copyHash, want, StringComparison.Ordinal))
                {
                    return Fail("BROKER_INSTALL_SOURCE_CHANGED");
                }

                string checkHash;
                // Re-reading the written file from disk confirms what landed there, not only what
                // was passed to the write stream.
                using (var check = new FileStream(
                    dst, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    checkHash = Convert.ToHexStringLower(SHA256.HashData(check));
                }

                if (!string.Equals(checkHash, want, StringComparison.Ordinal))
                {
                    return Fail("BROKER_INSTALL_COPY_CHANGED");
                }
            }

            // Directory.Move fails when the destination exists, so reinstalling the same version
            // first removes the previous copy.
            if (Directory.Exists(final))
            {
                Directory.Delete(final, recursive: true);
            }

            Directory.Move(staging, final);
            // Protection is checked on the final paths after the move, because it depends on where
            // the files now sit. One failing file removes the whole version.
            foreach (var name in ReleaseFiles.BrokerFiles)
            {
                var protectedReason = checkProtected(Path.Combine(final, name));
                if (protectedReason is not null)
                {
                    Directory.Delete(final, recursive: true);
                    return "BROKER_INSTALL_NOT_PROTECTED:" + protectedReason;
                }
            }

            // Remove superseded versions (best effort).
            foreach (var old in Directory.GetDirectories(targetRoot))
            {
                // Every other subdirectory is removed, dot-prefixed staging folders included. A
                // failed delete leaves that folder in place without changing the result.
                if (!string.Equals(Path.GetFileName(old), version, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        Directory.Delete(old, recursive: true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                    }
                }
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // After the move the staging folder no longer exists, so Fail only returns the code.
            return Fail("BROKER_INSTALL_FAILED");
        }
    }

    /// <summary>Read-share copy computing the hash of the exact bytes written.</summary>
    private static string CopyHashed(string source, string copy)
    {
        using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        // CreateNew throws if the destination already exists. The staging folder is freshly named,
        // so it starts empty.
        using var dst = new FileStream(copy, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // 81,920 bytes stays below the 85,000-byte large-object heap threshold.
        var buffer = new byte[81920];
        int read;
        while ((read = src.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The same buffer feeds both the hash and the write, so the hash covers exactly the
            // bytes written.
            hash.AppendData(buffer, 0, read);
            dst.Write(buffer, 0, read);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>Delegates to <see cref="ProtectedPathTrust.Check"/> (final paths).</summary>
    public static string? CheckProtected(string path) => ProtectedPathTrust.Check(path, ProgramFilesRoot);
}
