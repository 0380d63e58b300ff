/*
 * Checks for, stages and hands over the program's own updates. CheckAsync fetches the release
 * manifest and its envelope, verifies them against the anchor keys and the stored catalog state,
 * and remembers the parsed release in memory. PrepareAsync accepts only an offer for that same
 * version; it downloads and hash-checks the package, unpacks it into a staging folder and verifies
 * that folder. Apply checks the folder again and starts its updater with every path the updater
 * needs. TakeLastOutcome later reads the result file the updater wrote and then deletes it.
 * PrepareAsync therefore depends on an earlier successful CheckAsync on the same instance.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using BraviVo.Core;

namespace BraviVo.Windows;

/// <summary>
/// The program's own update: the signed release manifest (catalog "releases", anti-rollback state
/// kept by the caller), the package it names (size and SHA-256), the staged folder checked against
/// its SHA256SUMS.txt, and the hand-over to the updater program, which replaces the installed tree
/// after this process has exited and writes its outcome to a result file.
/// </summary>
public sealed class AppUpdateEngine
{
    public const string UpdaterExe = "BraviVo.Updater.exe";
    /// <summary>
    /// The updater writes this file in the updates folder. Apply deletes it before launching the
    /// updater, and TakeLastOutcome deletes it after reading.
    /// </summary>
    private const string ResultFile = "sonuc.json";

    private readonly string _installedVersion;
    private readonly string _installDirectory;
    private readonly string _updatesDirectory;
    private readonly Func<CatalogState?> _loadState;
    private readonly Action<CatalogVerification> _saveState;
    private readonly Func<DateTimeOffset> _now;
    private readonly HttpMessageHandler? _handler;
    /// <summary>
    /// Set only after a manifest is both trusted and parseable; PrepareAsync refuses any offer
    /// whose version differs from it.
    /// </summary>
    private Release? _verified;

    private sealed record Release(string Version, string? Notes, long Size, string Sha256);

    public AppUpdateEngine(string installedVersion, string installDirectory, string updatesDirectory,
        Func<CatalogState?> loadState, Action<CatalogVerification> saveState, Func<DateTimeOffset> now,
        HttpMessageHandler? handler = null)
    {
        _installedVersion = installedVersion;
        _installDirectory = installDirectory;
        _updatesDirectory = updatesDirectory;
        _loadState = loadState;
        _saveState = saveState;
        _now = now;
        _handler = handler;
        // Default launcher: it returns true when Process.Start gives back a process and false when
        // it gives null. The process handle is disposed at once because nothing waits on the
        // updater.
        StartUpdater = start => Process.Start(start) is { } process && Disposed(process);
    }

    /// <summary>Downloads, staged folders, backups and the updater's result file.</summary>
    public static string DefaultUpdatesDirectory => AppIdentity.DataPath("guncelleme");

    /// <summary>Update log lines.</summary>
    public Action<string>? Note { get; init; }

    /// <summary>The keys the release manifest must be signed with.</summary>
    public IReadOnlyList<TrustedCatalogKey> Anchors { get; init; } = ReleaseTrust.Anchors;

    /// <summary>Launcher seam: starts the updater; false when it did not start.</summary>
    internal Func<ProcessStartInfo, bool> StartUpdater { get; init; }

    private static bool Disposed(Process process)
    {
        process.Dispose();
        return true;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        using var downloader = Downloader();
        // The manifest and the envelope share the manifest size limit, and any non-null fetch code
        // ends the check before verification.
        var (code, manifest) = await GetAsync(downloader, ReleaseTrust.ManifestUrl, ReleaseTrust.MaxManifestBytes, cancellationToken);
        if (code is not null) return new UpdateCheckResult(code, null);
        (code, var envelope) = await GetAsync(downloader, ReleaseTrust.EnvelopeUrl, ReleaseTrust.MaxManifestBytes, cancellationToken);
        if (code is not null) return new UpdateCheckResult(code, null);
        // Verification is made against the previously saved state. That state is saved only after
        // the manifest also parses, so a manifest that fails to parse never advances it.
        var verification = CatalogTrust.Verify("releases", manifest, envelope, Anchors, _loadState(), _now());
        if (!verification.Trusted) return new UpdateCheckResult(verification.Code, null);
        if (Parse(manifest) is not { } release) return new UpdateCheckResult("RELEASE_MANIFEST_INVALID", null);
        _saveState(verification);
        _verified = release;
        // An offer is made only when the release compares greater than the installed version. An
        // equal or older release reports up to date but still leaves _verified set.
        return NumericVersionComparer.Compare(release.Version, _installedVersion) > 0
            ? new UpdateCheckResult("UPDATE_AVAILABLE", new ReleaseOffer(release.Version, release.Notes ?? "", release.Size))
            : new UpdateCheckResult("UP_TO_DATE", null);
    }

    /// <summary>
    /// Downloads the package of the offer the last check verified, checks its size and SHA-256,
    /// unpacks it and checks the unpacked folder against its own SHA256SUMS.txt.
    /// </summary>
    public async Task<UpdateStageResult> PrepareAsync(ReleaseOffer offer, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Only the offer from the last successful check can be staged; an offer with any other
        // version number is rejected.
        if (_verified is not { } release || release.Version != offer.Version)
            return new UpdateStageResult("UPDATE_PACKAGE_VERSION_MISMATCH");
        // The updater only replaces a tree that carries its own SHA256SUMS.txt.
        if (!File.Exists(Path.Combine(_installDirectory, ReleasePackage.SumsFile)))
            return new UpdateStageResult("UPDATE_INSTALL_NOT_PACKAGED");
        // Probes by actually writing a file, so nothing is downloaded when the install folder
        // cannot be written.
        if (!Writable(_installDirectory)) return new UpdateStageResult("UPDATE_INSTALL_NOT_WRITABLE");
        var url = ReleaseTrust.PackageUrl(release.Version);
        // The computed package URL must pass the release-asset check before any download starts.
        if (!ReleaseTrust.IsReleaseAssetUrl(url)) return new UpdateStageResult("RELEASE_URL_NOT_PINNED");
        Directory.CreateDirectory(_updatesDirectory);
        // Both names carry the version, so each release downloads and stages into its own paths
        // under the updates folder.
        var package = Path.Combine(_updatesDirectory, "paket-" + release.Version + ".zip");
        var staged = Path.Combine(_updatesDirectory, "hazir-" + release.Version);
        try
        {
            using (var downloader = Downloader())
            {
                // DownloadAsync is given the manifest's size and SHA-256, and any non-null code it
                // returns becomes the stage result. The finally block still deletes whatever was
                // written.
                var code = await downloader.DownloadAsync(url, package, release.Size, release.Sha256, progress, cancellationToken);
                if (code is not null) return new UpdateStageResult(code);
            }
            // Any earlier staging of the same version is removed, so leftover files cannot mix
            // with the new unpack.
            if (Directory.Exists(staged)) Directory.Delete(staged, true);
            using (var zip = ZipFile.OpenRead(package))
            {
                // The trailing separator makes root a full directory prefix for the combined entry
                // paths.
                var root = Path.GetFullPath(staged) + Path.DirectorySeparatorChar;
                foreach (var entry in zip.Entries)
                {
                    // Zip names of directory entries end with a slash. They are skipped, and
                    // folders are created from the file paths instead.
                    if (entry.FullName.EndsWith('/')) continue;
                    // Each entry name is checked before any path is built from it, and one
                    // rejected name stops extraction with a path error.
                    if (!ReleasePackage.IsSafeRelativePath(entry.FullName))
                        return new UpdateStageResult("UPDATE_PACKAGE_PATH_INVALID");
                    var target = Path.GetFullPath(Path.Combine(root, entry.FullName.Replace('\\', '/')));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target);
                }
            }
            // The sums identifier is returned in the stage result so that Apply can detect changes
            // made after staging.
            var problem = ReleasePackage.VerifyDirectory(staged, out _, out var sumsId);
            if (problem is not null) return new UpdateStageResult(problem);
            // The package must ship its own updater, because Apply launches it from the staged
            // folder.
            if (!File.Exists(Path.Combine(staged, UpdaterExe))) return new UpdateStageResult("UPDATE_PACKAGE_UPDATER_MISSING");
            return new UpdateStageResult("UPDATE_READY", release.Version, staged, sumsId);
        }
        catch (InvalidDataException)
        {
            // An unreadable archive surfaces as InvalidDataException and becomes a package error.
            return new UpdateStageResult("UPDATE_PACKAGE_INVALID");
        }
        finally
        {
            // The verified archive is unpacked; it is not kept.
            File.Delete(package);
        }
    }

    /// <summary>
    /// Starts the staged package's updater for this process. The staged folder is checked again
    /// first, so files changed since staging are never handed over.
    /// </summary>
    public string Apply(UpdateStageResult staged, int processId, long processStart)
    {
        // Only a ready stage result that has a version, a folder and a sums identifier can go
        // further; anything else fails before the disk is read.
        if (staged is not { Code: "UPDATE_READY", Version: { } version, Directory: { } folder, SumsSha256: { } sums })
            return "UPDATE_APPLY_FAILED";
        var problem = ReleasePackage.VerifyDirectory(folder, out _, out var live);
        if (problem is not null) return problem;
        // Compares the identifier computed now with the one recorded at staging; any difference
        // blocks the hand-over.
        if (live != sums) return "UPDATE_STAGE_CHANGED";
        // The updater is started directly, without the shell, with the staged folder as its
        // working directory.
        var start = new ProcessStartInfo(Path.Combine(folder, UpdaterExe))
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
        };
        // Passes this process id, the staged and install folders, the sums identifier, a backup
        // folder named after the installed version, the result-file path and the new version. Each
        // argument is added to ArgumentList separately, so paths containing spaces stay whole.
        foreach (var argument in (string[])["--pid", processId.ToString(CultureInfo.InvariantCulture),
                     "--staged", Path.GetFullPath(folder), "--target", Path.GetFullPath(_installDirectory),
                     "--sums", sums, "--backup", Path.GetFullPath(Path.Combine(_updatesDirectory, "yedek-" + _installedVersion)),
                     "--result", Path.GetFullPath(Path.Combine(_updatesDirectory, ResultFile)), "--version", version,
                     "--restart", "yes"])
            start.ArgumentList.Add(argument);
        // The start time is added only when it is positive, so a caller passing 0 leaves out the
        // flag.
        if (processStart > 0)
        {
            start.ArgumentList.Add("--pid-start");
            start.ArgumentList.Add(processStart.ToString(CultureInfo.InvariantCulture));
        }
        try
        {
            // Clearing the old result first means a result file found by TakeLastOutcome comes
            // from this updater run.
            File.Delete(Path.Combine(_updatesDirectory, ResultFile));
            return StartUpdater(start) ? "UPDATE_APPLY_STARTED" : "UPDATE_APPLY_FAILED";
        }
        catch (Exception error) when (error is Win32Exception or IOException or UnauthorizedAccessException)
        {
            // Only the exception type is logged.
            Note?.Invoke("Güncelleyici başlatılamadı: " + error.GetType().Name);
            return "UPDATE_APPLY_FAILED";
        }
    }

    /// <summary>The result the updater left behind, read once; null when there is none.</summary>
    public UpdateOutcome? TakeLastOutcome()
    {
        var path = Path.Combine(_updatesDirectory, ResultFile);
        if (!File.Exists(path)) return null;
        try
        {
            // A missing code property throws KeyNotFoundException, a null code becomes
            // UPDATE_FAILED, and version is optional.
            using (var document = JsonDocument.Parse(File.ReadAllBytes(path)))
            {
                var root = document.RootElement;
                return new UpdateOutcome(root.GetProperty("code").GetString() ?? "UPDATE_FAILED",
                    root.TryGetProperty("version", out var v) ? v.GetString() : null);
            }
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // A malformed result file is still reported as a failed update rather than ignored.
            return new UpdateOutcome("UPDATE_FAILED", null);
        }
        finally
        {
            // The file is deleted in every case, so a given outcome is handed out once.
            File.Delete(path);
        }
    }

    /// <summary>Fetches from the active identity's download host only, without redirects.</summary>
    private ReleaseDownloader Downloader() =>
        new(_installedVersion, new HashSet<string>(StringComparer.Ordinal) { new Uri(AppIdentity.Active.DownloadFolder).Host },
            handler: _handler);

    /// <summary>A missing manifest means nothing is published yet; an oversized one is invalid.</summary>
    private static async Task<(string? Code, byte[] Body)> GetAsync(ReleaseDownloader downloader, string url, int maxBytes,
        CancellationToken cancellationToken)
    {
        // A 404 becomes not-published and a size mismatch on a manifest becomes an invalid
        // manifest; other codes pass through, and a null body becomes empty.
        var (code, body) = await downloader.GetAsync(url, maxBytes, cancellationToken);
        return (code switch
        {
            "UPDATE_HTTP_404" => "UPDATE_NOT_PUBLISHED",
            "UPDATE_SIZE_MISMATCH" => "RELEASE_MANIFEST_INVALID",
            _ => code,
        }, body ?? []);
    }

    private static Release? Parse(byte[] manifest)
    {
        try
        {
            using var document = JsonDocument.Parse(manifest);
            var root = document.RootElement;
            // GetProperty throws KeyNotFoundException when a field is absent, and the typed
            // getters throw InvalidOperationException or FormatException on wrong kinds; all of
            // these map to null.
            var version = root.GetProperty("version").GetString();
            var size = root.GetProperty("size").GetInt64();
            var sha = root.GetProperty("sha256").GetString();
            // Rejects sizes of zero or less, sizes above the package cap, and any hash that is not
            // exactly 64 lowercase hex characters, so uppercase hex fails as well.
            if (!ReleaseFiles.IsReleaseVersion(version) || size <= 0 || size > ReleaseTrust.MaxPackageBytes
                || sha is not { Length: 64 } || !sha.All(char.IsAsciiHexDigitLower))
                return null;
            return new Release(version!, root.TryGetProperty("notes", out var n) ? n.GetString() : null, size, sha);
        }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    private static bool Writable(string folder)
    {
        // A fresh GUID in the name keeps the probe from colliding with an existing file.
        var probe = Path.Combine(folder, ".yazma-denemesi-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Writes and then deletes an empty file; any IO or access error means the folder
            // counts as not writable.
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
