/*
 * Verifies and starts helpers shipped in the bundle folder, removes MSI products that share an
 * upgrade code, builds msiexec command lines and keeps a copy of a failed MSI log. A bundled
 * launch confines the path to the bundle root, checks size and SHA-256 on one open file, checks
 * the publisher, and only then starts the process. Removal first validates every related product,
 * then runs msiexec /x for each one, turns exit codes into result codes, and queries again to
 * confirm nothing is left. Process start, signature check, product query and download timeout are
 * seams that the constructor fills with defaults and that init can replace.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using Microsoft.Win32.SafeHandles;
using BraviVo.Core;

namespace BraviVo.Windows;

/// <summary>Installer acquisition for verified installable helpers.</summary>
public sealed partial class OfficialInstaller
{
    /// <summary>
    /// File names inside an install folder; KeepLog copies a failed removal log to KeptLogName in
    /// the work directory.
    /// </summary>
    internal const string MsiLogName = "msiexec.log";
    internal const string MsiRemovalLogName = "msiexec-kaldirma.log";
    internal const string KeptLogName = "son-msi-kaydi.log";

    private readonly string _workDirectory;
    private readonly string _bundleDirectory;
    private readonly string _productVersion;
    private readonly HttpMessageHandler? _handler;
    /// <summary>
    /// Optional override; when null, VerifySignature falls back to online Authenticode
    /// verification.
    /// </summary>
    private readonly Func<Microsoft.Win32.SafeHandles.SafeFileHandle, string, AuthenticodeResult>? _verifySignature;

    /// <summary>Creates the service for one installer work folder.</summary>
    public OfficialInstaller(
        string workDirectory,
        string bundleDirectory,
        string productVersion,
        HttpMessageHandler? handler = null)
    {
        _workDirectory = workDirectory;
        _bundleDirectory = bundleDirectory;
        _productVersion = productVersion;
        _handler = handler;
        RunInstaller = RunAndWaitAsync;
        // The default start does not wait for the helper to exit, and it disposes the Process
        // object at once; a null return from Process.Start is tolerated.
        StartBundled = start => Process.Start(start)?.Dispose();
        DownloadTimeout = TimeSpan.FromMinutes(20);
        RelatedProducts = WindowsInstallerProducts.Related;
    }

    /// <summary>Standard bounded folder for downloads and logs.</summary>
    public static string DefaultWorkDirectory => AppIdentity.DataPath("installers");

    /// <summary>Install-time log lines.</summary>
    public Action<string>? Note { get; init; }

    internal Func<Microsoft.Win32.SafeHandles.SafeFileHandle, string, AuthenticodeResult> VerifySignature
    {
        // Note is passed on so messages from verification reach the same log callback.
        get => _verifySignature ?? ((file, path) => Authenticode.VerifyOnline(file, path, Note));
        init => _verifySignature = value;
    }

    /// <summary>Launcher seam: runs a fixed native helper and returns its exit code.</summary>
    internal Func<ProcessStartInfo, CancellationToken, Task<int>> RunInstaller { get; init; }

    /// <summary>Launcher seam: starts an already verified bundled helper.</summary>
    internal Action<ProcessStartInfo> StartBundled { get; init; }

    /// <summary>Ceiling for installer downloads.</summary>
    internal TimeSpan DownloadTimeout { get; init; }

    /// <summary>Reader seam: MSI products related to an upgrade code.</summary>
    internal Func<string, IReadOnlyList<InstalledProduct>?> RelatedProducts { get; init; }

    /// <summary>Verifies and starts a helper shipped beside the application.</summary>
    public Task<PackageRunResult> LaunchBundledAsync(
        InstallerPackage package, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A package that is not bundled or has a rejected file name gets the same code as one
        // outside the root.
        if (package.Kind != PackageKind.Bundled || !HelperCatalogLoader.IsSafeProgramPath(package.File))
            return Task.FromResult(new PackageRunResult("PACKAGE_NOT_BUNDLED"));
        string root, path;
        try
        {
            // The trailing separator keeps the prefix check at the folder boundary: with root
            // "C:\App\bundle\", the path "C:\App\bundle2\x.exe" does not match, though it would if
            // the root lacked the separator.
            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(_bundleDirectory)) + Path.DirectorySeparatorChar;
            // GetFullPath resolves ".." segments, so a file such as "..\x.exe" ends up outside the
            // root and is rejected below; a rooted file name also leaves the root and fails.
            path = Path.GetFullPath(Path.Combine(root, package.File));
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        { return Task.FromResult(new PackageRunResult("PACKAGE_NOT_BUNDLED")); }
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(new PackageRunResult("PACKAGE_NOT_BUNDLED"));
        if (!File.Exists(path))
            return Task.FromResult(new PackageRunResult("BUNDLED_MISSING"));
        progress?.Report(new InstallProgress(InstallStage.Verifying));
        try
        {
            // The hash check and the signature check both use this single open handle, and it
            // stays open until after the start call returns.
            using var held = HeldFile.Open(path);
            if (!held.HasSha256(package.Sha256, package.Size))
                return Task.FromResult(new PackageRunResult("BUNDLED_HASH_MISMATCH"));
            // On failure, the code from CheckPublisher becomes the result code unchanged.
            var (trusted, publisherCode) = Authenticode.CheckPublisher(
                VerifySignature(held.Handle, held.Path), package.PublisherSha256);
            if (!trusted)
                return Task.FromResult(new PackageRunResult(publisherCode));
            progress?.Report(new InstallProgress(InstallStage.Starting));
            // Shell execute is off, so the resolved file is started as an executable, with its own
            // folder as the working directory.
            StartBundled(new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(path),
            });
            return Task.FromResult(new PackageRunResult("BUNDLED_STARTED", null, null, package.Sha256));
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            // Start errors raised by the StartBundled seam end up here.
            return Task.FromResult(new PackageRunResult("BUNDLED_START_FAILED"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Errors opening or reading the file are reported like a missing file.
            return Task.FromResult(new PackageRunResult("BUNDLED_MISSING"));
        }
    }

    /// <summary>Copies the single matching inner file out of a held archive and checks its hash.</summary>
    private static (string? Code, HeldFile? Held) ExtractInner(
        HeldFile zip, InnerPackageFile spec, string target, string extension)
    {
        // The shared stream is rewound because earlier reads may have moved it; leaveOpen keeps it
        // usable for the HeldFile that owns it.
        zip.Stream.Position = 0;
        using (var archive = new ZipArchive(zip.Stream, ZipArchiveMode.Read, leaveOpen: true))
        {
            // Entries are matched by declared length and extension; zero matches and several
            // matches both give INSTALLER_INNER_NOT_FOUND.
            var entries = archive.Entries
                .Where(entry => entry.Length == spec.Size
                                && entry.FullName.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (entries.Length != 1)
                return ("INSTALLER_INNER_NOT_FOUND", null);
            using var input = entries[0].Open();
            // CreateNew throws IOException if the target already exists, so an old file is never
            // overwritten.
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = input.Read(buffer)) > 0)
            {
                total += read;
                // Declared entry lengths come from the archive, so the real bytes are counted too:
                // with Size 1000, reaching 1001 bytes stops the copy as a mismatch.
                if (total > spec.Size)
                    return ("INSTALLER_INNER_HASH_MISMATCH", null);
                output.Write(buffer, 0, read);
            }
        }
        // The copy is closed, then reopened and hashed; on success the caller owns the returned
        // HeldFile and must dispose it.
        var held = HeldFile.Open(target);
        if (held.HasSha256(spec.Sha256, spec.Size))
            return (null, held);
        held.Dispose();
        return ("INSTALLER_INNER_HASH_MISMATCH", null);
    }

    /// <summary>
    /// Returns null when nothing is installed or everything was removed, so the caller can go on;
    /// any result means stop. The versions removed are added to the shared removed list.
    /// </summary>
    private async Task<PackageRunResult?> RemoveInstalledAsync(
        InstallerPackage package, InstallerRemoval removal, bool consented, string folder,
        List<string> removed, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        var current = RelatedProducts(removal.UpgradeCode);
        // Null means the query failed, which is kept apart from an empty list.
        if (current is null)
            return new PackageRunResult("UNINSTALL_QUERY_FAILED");
        if (current.Count == 0)
            return null;
        if (!consented)
            return new PackageRunResult("INSTALL_STATE_CHANGED");
        // Every product is checked before any removal starts, so one invalid or foreign product
        // prevents a partial uninstall.
        foreach (var product in current)
        {
            if (!InstallerCatalogLoader.IsMsiGuid(product.ProductCode))
                return new PackageRunResult("UNINSTALL_PRODUCT_INVALID");
            if (!string.Equals(product.Publisher, package.Vendor, StringComparison.Ordinal))
                return new PackageRunResult("UNINSTALL_PRODUCT_MISMATCH");
            // A product with an unknown version counts as newer; package 2.0 against installed 2.1
            // is refused.
            if (product.Version is null
                || !InstallPostcheck.AtLeast(package.Version, product.Version))
                return new PackageRunResult("UNINSTALL_NEWER_INSTALLED");
        }
        foreach (var product in current)
        {
            progress?.Report(new InstallProgress(InstallStage.Uninstalling));
            int exit;
            try
            { exit = await RunInstaller(RemovalStartInfo(product.ProductCode, folder), cancellationToken); }
            catch (Win32Exception e) when (e.NativeErrorCode == 1223)
            { return new PackageRunResult("UNINSTALL_CANCELLED", InstallOutcome.Cancelled, removed: RemovedLabel()); }
            catch (Exception e) when (e is Win32Exception or InvalidOperationException)
            { return new PackageRunResult("UNINSTALL_START_FAILED", InstallOutcome.Failed, removed: RemovedLabel()); }
            // Standard Windows Installer exit codes: 1602 means the user cancelled, 1618 means
            // another installation is running, and 1641 and 3010 mean a restart is needed. Version
            // is non-null here because of the check above.
            switch (exit)
            {
                case 0:
                case 1605:
                    // 1605 means this member was already gone.
                    removed.Add(product.Version!);
                    break;
                case 1602:
                    return new PackageRunResult("UNINSTALL_CANCELLED", InstallOutcome.Cancelled,
                        exit, null, null, RemovedLabel());
                case 1618:
                    return new PackageRunResult("UNINSTALL_BUSY", InstallOutcome.PackageControlLost,
                        exit, null, null, RemovedLabel());
                case 1641:
                case 3010:
                {
                    // Return a restart-gated intermediate removal without
                    // checking the remaining products again.
                    removed.Add(product.Version!);
                    return new PackageRunResult("UNINSTALL_REBOOT_REQUIRED",
                        InstallOutcome.RestartRequired, exit, null, null, RemovedLabel());
                }
                // Any other code keeps a copy of the removal log so the failure can be inspected.
                default:
                    return new PackageRunResult("UNINSTALL_FAILED", InstallOutcome.Failed, exit,
                        null, KeepLog(Path.Combine(folder, MsiRemovalLogName)), RemovedLabel());
            }
        }
        // The query is run again to confirm removal; a failed query and leftover products both
        // count as failure.
        var remaining = RelatedProducts(removal.UpgradeCode);
        return remaining is not null && remaining.Count == 0
            ? null
            : new PackageRunResult("UNINSTALL_FAILED", InstallOutcome.Failed, removed: RemovedLabel());

        // Null when nothing was removed, otherwise a snapshot array of the versions removed so
        // far.
        IReadOnlyList<string>? RemovedLabel() => removed.Count == 0 ? null : removed.ToArray();
    }

    /// <summary>
    /// msiexec is given by its full system path; ArgumentList quotes each argument, including log
    /// paths that contain spaces.
    /// </summary>
    internal static ProcessStartInfo RemovalStartInfo(string productCode, string folder)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
        {
            UseShellExecute = false,
            WorkingDirectory = folder,
        };
        foreach (var argument in new[]
        {
            "/x", productCode, "/norestart", "/l*v", Path.Combine(folder, MsiRemovalLogName),
        })
            start.ArgumentList.Add(argument);
        return start;
    }

    /// <summary>
    /// An MSI goes through msiexec /i with a verbose log in the folder; any other kind runs the
    /// file itself through the shell.
    /// </summary>
    internal static ProcessStartInfo StartInfo(PackageKind kind, string path, string folder)
    {
        if (kind == PackageKind.Msi)
        {
            var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
            {
                UseShellExecute = false,
                WorkingDirectory = folder,
            };
            foreach (var argument in new[] { "/i", path, "/norestart", "/l*v", Path.Combine(folder, MsiLogName) })
                start.ArgumentList.Add(argument);
            return start;
        }
        return new ProcessStartInfo(path) { UseShellExecute = true, WorkingDirectory = folder };
    }

    /// <summary>
    /// Default RunInstaller. Cancelling ends the wait but does not kill the process. A null from
    /// Process.Start becomes an InvalidOperationException, which removal reports as
    /// UNINSTALL_START_FAILED.
    /// </summary>
    private static async Task<int> RunAndWaitAsync(ProcessStartInfo start, CancellationToken cancellationToken)
    {
        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("INSTALLER_NOT_STARTED");
        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode;
    }

    private static string Extension(PackageKind kind) => kind == PackageKind.Msi ? ".msi" : ".exe";

    /// <summary>Copies a finished MSI log into the work folder; null when
    /// nothing was written or the copy failed.</summary>
    private string? KeepLog(string source)
    {
        try
        {
            if (!File.Exists(source))
                return null;
            var keep = Path.Combine(_workDirectory, KeptLogName);
            File.Copy(source, keep, overwrite: true);
            return keep;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Null when no handler was injected; otherwise each call wraps the injected handler in a new
    /// NonDisposingHandler.
    /// </summary>
    private HttpMessageHandler? Handler()
        => _handler is null ? null : new NonDisposingHandler(_handler);


    /// <summary>
    /// Best-effort cleanup: IO and access errors are swallowed.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Forwards progress reports synchronously.</summary>
    internal sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        /// <summary>
        /// The callback runs on the thread that reports, unlike Progress&lt;T&gt;, which posts to a
        /// captured synchronization context.
        /// </summary>
        public void Report(double value) => report(value);
    }
}
