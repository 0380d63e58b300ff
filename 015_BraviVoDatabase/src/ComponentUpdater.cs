using System.Globalization;

namespace BraviVo.Database;

/// <summary>
/// Updates the managed PostgreSQL build in place, within its current major version.
///
/// A new MAJOR is refused. The running cluster is dumped, stopped and started again on the freshly installed build; when the new build does not start, the old one is brought back up.
///
/// Versions other than the active and the previous one are removed afterwards. Nothing here moves or deletes the DATA directory.
/// </summary>
public sealed class ComponentUpdater
{
    /// <summary>How many pre-update dumps to keep.</summary>
    public const int KeptDumps = 3;

    private readonly ComponentInstaller _installer;
    private readonly ComponentState _state;
    private readonly string _root;
    private readonly IReadOnlyList<string> _clusterBases;
    private readonly string _backupDirectory;
    private readonly IPgSecretProtector _protector;
    private readonly IPgToolRunner _runner;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<PgLayout, PgServerHost> _hostFactory;

    public ComponentUpdater(
        ComponentInstaller installer,
        ComponentState state,
        string root,
        IEnumerable<string> clusterBases,
        string backupDirectory,
        IPgSecretProtector protector,
        IPgToolRunner? runner = null,
        Func<DateTimeOffset>? now = null,
        Func<PgLayout, PgServerHost>? hostFactory = null)
    {
        _installer = installer;
        _state = state;
        _root = Path.GetFullPath(root);
        _clusterBases = clusterBases.ToArray();
        _backupDirectory = Path.GetFullPath(backupDirectory);
        _protector = protector;
        _runner = runner ?? PgToolRunner.Default;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _hostFactory = hostFactory ?? (layout => new PgServerHost(layout, protector));
    }

    public async Task<ComponentUpdateOutcome> UpdateAsync(
        PgServerHost? currentHost,
        IProgress<ComponentProgress>? progress,
        CancellationToken cancellationToken)
    {
        var previous = _state.Installed;
        if (previous is null)
            return new ComponentUpdateOutcome(false, "COMPONENT_NOT_INSTALLED", Host: currentHost);

        // The check runs against each manifest: a different PostgreSQL major is refused with
        // COMPONENT_MAJOR_UPDATE before anything is installed.
        var installed = await _installer.InstallAsync(progress, cancellationToken, new ComponentInstallOptions(
            false,
            manifest => manifest.PgMajor != previous.PgMajor
                ? "COMPONENT_MAJOR_UPDATE"
                : null)).ConfigureAwait(false);

        if (installed.AlreadyCurrent)
            return new ComponentUpdateOutcome(true, "COMPONENT_ALREADY_CURRENT", Version: previous.Version, AlreadyCurrent: true, Host: currentHost);

        if (!installed.Ok || installed.Installed is not { } fresh || installed.NewSignature is not { } signature || installed.Directory is not { } newDirectory)
            return new ComponentUpdateOutcome(false, installed.Code, Host: currentHost);

        // The installer may report a fresh install whose version equals the active one; that is
        // treated as current and nothing is stopped or switched.
        if (string.Equals(fresh.Version, previous.Version, StringComparison.Ordinal))
            return new ComponentUpdateOutcome(true, "COMPONENT_ALREADY_CURRENT", Version: previous.Version, AlreadyCurrent: true, Host: currentHost);

        var oldDirectory = _installer.VersionDirectory(previous.Version);
        // Without a live host the layout is chosen again from the cluster bases against the old
        // build directory, with 54329 passed as the port argument.
        var oldLayout = currentHost?.Layout ?? PgLayout.Choose(_clusterBases, oldDirectory, 54329).Layout;
        var oldHost = oldLayout is null ? null : currentHost ?? _hostFactory(oldLayout);
        // No layout or an uninitialised cluster means no data exists, so the new build is
        // activated directly and no dump is taken.
        if (oldHost is null || !oldHost.IsInitialized)
        {
            // Never initialised: nothing to dump or stop.
            _state.Activate(fresh, signature);
            Prune(fresh.Version, previous.Version);
            return new ComponentUpdateOutcome(true, "COMPONENT_UPDATED", Version: fresh.Version, Host: currentHost);
        }

        var credentials = oldHost.LoadCredentials();
        // Without the stored superuser credentials the cluster can be neither dumped nor reached,
        // so the update stops before touching it.
        if (credentials is null)
            return new ComponentUpdateOutcome(false, "PG_CREDENTIALS_LOST", Host: oldHost);

        // A fresh dump before anything is stopped: it proves the DATA.
        // The dump runs under the CURRENT server's own lease; the lease is released before the cluster is stopped.
        var (leased, lease) = await oldHost.AcquireAsync(cancellationToken).ConfigureAwait(false);
        if (!leased.Ok)
            return new ComponentUpdateOutcome(false, leased.Code, Host: oldHost, Detail: leased.Detail);

        string dumpFile;
        try
        {
            Directory.CreateDirectory(_backupDirectory);
            // The name embeds the old version and a UTC stamp, e.g.
            // pg-oncesi-16.2-20250101093000.dump; the fixed-width stamp lets PruneDumps sort by
            // stamp.
            dumpFile = Path.Combine(_backupDirectory, $"pg-oncesi-{previous.Version}-{_now().UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}.dump");
            var (exitCode, output) = await _runner.RunAsync(oldLayout!.Executable("pg_dump"), DumpArguments(oldLayout, credentials, dumpFile),
                TimeSpan.FromMinutes(10), new Dictionary<string, string> { ["PGPASSWORD"] = credentials.SuperPassword }, cancellationToken).ConfigureAwait(false);
            if (exitCode != 0)
            {
                // A failed dump may leave a partial file, which is removed so it can never be
                // mistaken for a valid backup.
                TryDelete(dumpFile);
                return new ComponentUpdateOutcome(false, "COMPONENT_UPDATE_DUMP_FAILED", Host: oldHost, Detail: Tail(output));
            }
        }
        finally { lease?.Dispose(); }

        var stop = await oldHost.StopAsync(cancellationToken).ConfigureAwait(false);
        // A stop that reports success while the server is still running is treated as a failure,
        // since starting the new build on the same data would conflict.
        if (!stop.Ok || oldHost.IsRunning)
            return new ComponentUpdateOutcome(false, stop.Ok ? "PG_STOP_FAILED" : stop.Code, Host: oldHost, DumpFile: dumpFile, Detail: stop.Detail);

        // Only the binaries directory changes; data directory, port and socket stay the same, so
        // the new build opens the existing cluster.
        var newLayout = oldLayout! with { ComponentDirectory = newDirectory };
        var newHost = _hostFactory(newLayout);
        var start = await newHost.StartAsync(cancellationToken).ConfigureAwait(false);
        if (!start.Ok)
        {
            // The new build is NOT running, so the old one is brought back up under a lease of its own.
            newHost.Dispose();
            // Deliberately not the caller's token: a withdrawn update must not leave the shared database down.
            var (restarted, rollbackLease) = await oldHost.AcquireAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
            rollbackLease?.Dispose();
            return new ComponentUpdateOutcome(false, "COMPONENT_UPDATE_ROLLED_BACK", Host: oldHost, DumpFile: dumpFile,
                Detail: start.Code + "; " + (restarted.Ok ? "old version running again" : "old version NOT restarted: " + restarted.Code));
        }

        // State switches only after the new build started, so a failed start never records it as
        // active.
        _state.Activate(fresh, signature);
        (await newHost.AcquireAsync(cancellationToken).ConfigureAwait(false)).Lease?.Dispose();
        // A host the caller passed in is the caller's to dispose; only one created here is
        // disposed.
        if (!ReferenceEquals(oldHost, currentHost))
            oldHost.Dispose();
        // The previous version is kept so one rollback target always remains on disk.
        Prune(fresh.Version, previous.Version);
        PruneDumps();
        return new ComponentUpdateOutcome(true, "COMPONENT_UPDATED", Version: fresh.Version, Host: newHost, DumpFile: dumpFile);
    }

    public static string DumpArguments(PgLayout layout, PgCredentials credentials, string file) =>
        $"-h {Quote(layout.SocketDirectoryForward)} -p {layout.Port.ToString(CultureInfo.InvariantCulture)} -U {Quote(credentials.SuperUser)} -d pusula -Fc --no-password -f {Quote(file)}";

    private static string Quote(string? value) => "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Only directories whose names parse as versions are candidates, so unrelated folders under
    /// the root are left alone.
    /// </summary>
    private void Prune(string activeVersion, string previousVersion)
    {
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(_root))
            {
                var name = Path.GetFileName(directory);
                if (!BraviVo.Core.ComponentTrust.IsVersion(name) || name == activeVersion || name == previousVersion)
                    continue;
                TryDeleteDirectory(directory);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Keeps the last <see cref="KeptDumps"/> dumps by stamp — and only ever names THIS updater's files.</summary>
    private void PruneDumps()
    {
        try
        {
            if (!Directory.Exists(_backupDirectory))
                return;
            // Ordinal descending order of the trailing stamp is newest first because the stamp is fixed-width;
            // everything after the first KeptDumps is deleted.
            foreach (var old in new DirectoryInfo(_backupDirectory).EnumerateFiles("pg-oncesi-*.dump")
                .OrderByDescending(f => { var n = Path.GetFileNameWithoutExtension(f.Name); return n[(n.LastIndexOf('-') + 1)..]; }, StringComparer.Ordinal)
                .ThenByDescending(f => f.Name, StringComparer.Ordinal).Skip(KeptDumps))
                TryDelete(old.FullName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Keeps the last four non-empty output lines joined by " | ", e.g. five lines a..e become "b |
    /// c | d | e".
    /// </summary>
    private static string Tail(string text) =>
        string.Join(" | ", text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(4));

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}

public sealed record ComponentUpdateOutcome(
    bool Ok,
    string Code,
    string? Version = null,
    bool AlreadyCurrent = false,
    PgServerHost? Host = null,
    string? DumpFile = null,
    string? Detail = null);
