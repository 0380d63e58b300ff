/*
 * Builds and owns the certificate register, which is backed by a separately installed database
 * component, and falls back to a placeholder register when that component is absent or fails.
 * Create loads the saved component state and the migration journal. It starts a PgServerHost only
 * when an installed version directory and an initialized cluster with loadable credentials exist,
 * then opens the register, migrating the old SQLite file if needed. SetupAsync, UpdateAsync and
 * RemoveAsync replace the shared _host, Register and RegisterStatus. Status, HasLegacyRegister and
 * the connection factory in OpenRegister read those fields later. Listed exception types are
 * turned into result objects carrying string codes.
 */
namespace BraviVo.Desktop.Services;

using BraviVo.Core;
using BraviVo.Database;
using BraviVo.Persistence;
using BraviVo.Persistence.Pg;
using BraviVo.Presentation;

/// <summary>
/// Ayrı (kaldırılabilir) kalıcı veri bileşenini okuyan ve kuran sınır.
/// Bileşen kurulu değilse hiçbir motor başlatılmaz; kayıt, bileşen gerektiren
/// bir yer tutucuyla açılır.
/// </summary>
internal sealed class RegisterComposition : IDatabaseComponent, IDisposable
{
    /// <summary>
    /// Groups every path the composition reads or writes so a caller can supply its own set; Create
    /// uses Default when none is given.
    /// </summary>
    internal sealed record RegisterLocations(
        ComponentHome Home, string StatePath, string JournalPath,
        string BackupDirectory, string SqlitePath)
    {
        /// <summary>
        /// Component home combines the app data root, the local and common application data folders
        /// and the current user folder under "veritabani"; state and journal are JSON files in
        /// CoreFileStore.DefaultDirectory.
        /// </summary>
        public static RegisterLocations Default() => new(
            new ComponentHome(
                AppIdentity.DataRoot,
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                UserFolder.CurrentUser(),
                "veritabani"),
            Path.Combine(CoreFileStore.DefaultDirectory, "bilesen.json"),
            Path.Combine(CoreFileStore.DefaultDirectory, "tasima.json"),
            AppIdentity.DataPath(Path.Combine("veri", "yedek")),
            SqliteAppStore.DefaultPath);
    }

    /// <summary>
    /// Fixed at construction; every path property below reads through it.
    /// </summary>
    private readonly RegisterLocations _loc;
    private string InstallRoot => _loc.Home.InstallRoot;
    private string StatePath => _loc.StatePath;
    private string JournalPath => _loc.JournalPath;
    private string BackupDirectory => _loc.BackupDirectory;
    private string SqlitePath => _loc.SqlitePath;
    /// <summary>
    /// ClusterMayExist and DataPaths pass false, while Compose, SetupAsync and UpdateAsync use the
    /// default true.
    /// </summary>
    private IEnumerable<string> ClusterBases(bool create = true)
        => _loc.Home.ClusterBases(create);
    private readonly IClock _clock;
    private readonly Func<HttpMessageHandler?>? _handler;
    /// <summary>
    /// Null when no usable server host exists; Compose, SetupAsync and UpdateAsync set it, and a
    /// failed Create or a successful RemoveAsync clears it.
    /// </summary>
    private PgServerHost? _host;
    /// <summary>
    /// Cache for Status: the size is valid only for _unpackedVersion, and a null version forces a
    /// recount on the next read.
    /// </summary>
    private long? _unpackedBytes;
    private string? _unpackedVersion;

    internal PgServerHost? Host => _host;

    /// <summary>
    /// Bu bilgisayarda bir veri kümesi bulunabilir mi? Okunamayan durumda
    /// temkinli olarak evet kabul edilir.
    /// </summary>
    internal bool ClusterMayExist()
    {
        try
        {
            // A recorded installed version is enough, even if its directory is gone; otherwise
            // each cluster base is probed for pg/data.
            var state = ComponentState.Load(StatePath);
            if (state.Installed is not null)
            {
                return true;
            }
            return ClusterBases(false).Any(b =>
                Directory.Exists(Path.Combine(b, "pg", "data")));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            // Only IO, access and argument errors are caught here; any other exception reaches the
            // caller.
            return true;
        }
    }
    /// <summary>
    /// Starts as the placeholder so the app runs without the component; Create, SetupAsync and
    /// RemoveAsync swap it.
    /// </summary>
    public ICertificateRegister Register { get; private set; } = new ComponentRequiredRegister("component");
    public string? RegisterStatus { get; private set; } = "register.component_required";

    private RegisterComposition(IClock clock, Func<HttpMessageHandler?>? handler,
        RegisterLocations locations)
    {
        _loc = locations;
        _clock = clock;
        // A null handler becomes a factory returning null, so NewInstaller can invoke it
        // unconditionally and the installer then gets a null handler.
        _handler = handler ?? (() => null);
    }
    internal static RegisterComposition Create(
        IClock clock,
        Func<HttpMessageHandler?>? handler = null,
        RegisterLocations? locations = null)
    {
        var composition = new RegisterComposition(clock, handler, locations ??
            RegisterLocations.Default());
        try
        {
            // Compose can throw after it has already started _host (for example from
            // OpenRegister), which is why the catch disposes it.
            composition.Compose();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Bileşen açılamazsa uygulama, bileşen gerektiren kayıtla sürer.
            composition._host?.Dispose();
            composition._host = null;
            composition.Register = new ComponentRequiredRegister("component");
            // Differs from the initial "register.component_required", so callers can tell a failed
            // open from a missing component.
            composition.RegisterStatus = "register.component_error";
        }
        return composition;
    }

    /// <summary>Etkin kümenin dizini; kurulu olmayan bir sürüme yönelmez.</summary>
    private string? ActiveDirectory(ComponentState state)
    {
        var installed = state.Installed;
        // Both checks must pass: the state must name a version and ComponentInstaller.IsInstalled
        // must accept InstallRoot/version; a named but incomplete version yields null.
        if (installed is null || !ComponentInstaller.IsInstalled(Path.Combine(InstallRoot, installed.Version)))
        {
            return null;
        }
        return Path.Combine(InstallRoot, installed.Version);
    }

    private void Compose()
    {
        var state = ComponentState.Load(StatePath);
        var active = ActiveDirectory(state);
        PgLayout? layout = null;
        if (active is not null)
        {
            // Only the chosen Layout is used here; any blocking reason from Choose is ignored
            // during startup.
            layout = PgLayout.Choose(ClusterBases(), active, 54329).Layout;
        }
        // Bileşen var ama küme henüz kurulmamış olabilir (yeni kurulum).
        if (layout is not null)
        {
            _host = new PgServerHost(layout, new DpapiSecretProtector());
            // A host is kept only if its cluster is initialized and credentials load; otherwise it
            // is discarded, so Decide sees componentActive false and OpenRegister, which
            // dereferences _host, is not reached through it.
            if (!_host.IsInitialized || _host.LoadCredentials() is null)
            {
                _host.Dispose();
                _host = null;
            }
        }
        var journal = RegisterMigrationJournal.Load(JournalPath);
        // Demo mode is fixed off; the decision combines host availability with the journal's
        // migration step.
        var action = RegisterBackendSelector.Decide(
            demo: false, componentActive: _host is not null, migration: journal.Step);

        if (action == RegisterBackendKind.NeedsComponent)
        {
            // Register and RegisterStatus keep their placeholder values.
            return;
        }
        (Register, RegisterStatus, _, _) = OpenRegister(migrate: action == RegisterBackendKind.NeedsMigration, null);
        if (action == RegisterBackendKind.Postgres)
        {
            // Runs on the thread pool so Create does not wait; IO and access failures from the
            // cleanup are ignored.
            Task.Run(() =>
            {
                try
                {
                    LegacyRegisterCleanup.Run(SqlitePath, BackupDirectory, JournalPath, _clock.UtcNow);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            });
        }
    }

    /// <summary>
    /// Kalıcı veri kümesindeki kaydı açar; istenirse eski kayıt dosyasını önce kümeye taşır.
    /// </summary>
    private (ICertificateRegister Register, string? Status, string? Failure, int Copied) OpenRegister(bool migrate,
        Action<int, int>? recordProgress)
    {
        // One field protector is shared by the migration and the register it produces.
        var protector = new DpapiFieldProtector();
        // The connection string comes from stored credentials for database "pusula" with
        // host:false; the second argument is a lease factory the source can call.
        var source = new PgConnectionSource(
            _host!.LoadCredentials()!.ConnectionString(_host.Layout, host: false, database: "pusula"), () =>
            {
                // Reads _host when called, not when built, so after RemoveAsync clears it the
                // factory throws instead of touching the old host.
                var host = _host ?? throw new InvalidOperationException("REGISTER_DATABASE_UNAVAILABLE");
                // Runs the async acquire on the thread pool and blocks the calling thread until
                // the result and lease arrive.
                var (result, lease) = Task.Run(() => host.AcquireAsync()).GetAwaiter().GetResult();
                if (!result.Ok)
                {
                    // A failed acquire surfaces with the same code as a missing host.
                    throw new InvalidOperationException("REGISTER_DATABASE_UNAVAILABLE");
                }
                return lease;
            });
        var copied = 0;
        if (migrate)
        {
            var migration = new RegisterMigration(SqlitePath, BackupDirectory, JournalPath, source, protector, _clock)
            {
                RecordProgress = recordProgress,
            };
            var outcome = migration.Run();
            if (!outcome.Ok)
            {
                // The placeholder's reason is "migration:" plus the outcome code, while Failure
                // carries the bare code that SetupAsync checks; the copied count is 0.
                return (new ComponentRequiredRegister("migration:" + outcome.Code),
                    "register.migration_failed", outcome.Code, 0);
            }
            copied = outcome.Journal.CopiedRecords;
        }
        // Success leaves Failure null; Copied is the journal's count after a migration and 0
        // otherwise.
        return (new PgCertificateRegister(source, protector, _clock),
            "register.ok", null, copied);
    }

    public ComponentStatus Status
    {
        get
        {
            // State is reloaded on every read, so changes written by install, update or removal
            // show up here.
            var state = ComponentState.Load(StatePath);
            var installed = state.Installed;
            var active = installed is null ? null : ActiveDirectory(state);
            if (installed is null || active is null)
            {
                return ComponentStatus.NotInstalled;
            }
            // Boyut yalnız sürüm değiştiğinde yeniden hesaplanır.
            if (_unpackedVersion != installed.Version)
            {
                // Size walks the whole tree, so it is recomputed only when the installed version
                // differs from the cached one.
                _unpackedBytes = Size(active);
                _unpackedVersion = installed.Version;
            }
            return new ComponentStatus(
                Installed: true,
                Version: installed.Version,
                UnpackedBytes: _unpackedBytes ?? 0,
                Running: _host?.IsRunning ?? false,
                DataKept: true);
        }
    }

    private static long Size(string directory)
    {
        try
        {
            // Sums the lengths of all files under the directory, recursively.
            return new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories)
                .Sum(static f => f.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Any IO or access error during enumeration returns 0, not a partial sum.
            return 0;
        }
    }

    public bool HasLegacyRegister
    {
        get
        {
            // The answer is cached after the first read; SetupAsync pins it to false and
            // RemoveAsync resets it to null for a fresh check.
            if (_legacyRegister is { } cached)
            {
                return cached;
            }
            var has = false;
            try
            {
                if (File.Exists(SqlitePath))
                {
                    // Read-only with pooling off, so the check neither writes the file nor leaves
                    // it held open by a pool afterwards.
                    var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
                    {
                        DataSource = SqlitePath,
                        Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly,
                        Pooling = false,
                    };
                    using var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
                    connection.Open();
                    using var command = connection.CreateCommand();
                    // Yields 1 only when cert_register has at least one row; an empty table gives
                    // 0 (false), and a missing table throws SqliteException and also ends as
                    // false.
                    command.CommandText = "SELECT EXISTS(SELECT 1 FROM cert_register)";
                    has = Convert.ToInt32(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) == 1;
                }
            }
            catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or IOException
                or UnauthorizedAccessException or InvalidOperationException)
            {
                has = false;
            }
            // Stores the result in the cache and returns it in one step.
            return (_legacyRegister = has).Value;
        }
    }
    private bool? _legacyRegister;

    /// <summary>
    /// The supported schema is the highest version among the embedded migrations, and the handler
    /// factory is invoked once per installer.
    /// </summary>
    private ComponentInstaller NewInstaller(ComponentState state) =>
        new(InstallRoot, state,
            pusulaVersion: Texts.AppVersion,
            supportedSchema: PgMigrator.Embedded().Max(static m => m.Version),
            handler: _handler!());

    public async Task<ComponentSetupResult> SetupAsync(
        IProgress<ComponentSetupProgress> progress, CancellationToken cancellationToken)
    {
        try
        {
            var state = ComponentState.Load(StatePath);
            // 1) Bileşen kurulu değilse indirilip kurulur.
            string? active;
            // Download and install are skipped when an active directory already exists.
            if (ActiveDirectory(state) is null)
            {
                // A non-null result is a blocking reason that is returned as the failure code.
                var clusterRootBlocked = _loc.Home.PrepareInstallRoot();
                if (clusterRootBlocked is not null)
                {
                    return new ComponentSetupResult(false, clusterRootBlocked, null);
                }
                using var installer = NewInstaller(state);
                // Downloading with Fraction below 1 reports Downloading with that fraction; a
                // fraction of 1 or more, or any other stage, reports Installing. For example, 0.4
                // gives Downloading 0.4 and 1.0 gives Installing.
                var install = await installer.InstallAsync(new Progress<ComponentProgress>(p =>
                    progress.Report(p.Stage == ComponentStage.Downloading
                        ? (p.Fraction >= 1d
                            ? new ComponentSetupProgress(ComponentSetupStage.Installing)
                            : new ComponentSetupProgress(
                                ComponentSetupStage.Downloading, p.Fraction))
                        : new ComponentSetupProgress(ComponentSetupStage.Installing))),
                    cancellationToken).ConfigureAwait(false);
                if (!install.Ok)
                {
                    return new ComponentSetupResult(false, install.Code, null);
                }
                // Reloaded so ActiveDirectory works on the state as it stands after installation.
                state = ComponentState.Load(StatePath);
            }
            active = ActiveDirectory(state);
            if (active is null)
            {
                return new ComponentSetupResult(false, "COMPONENT_IO_ERROR", null);
            }

            // 2) Küme başlatılır, veritabanı hazırlanır ve şema güncellenir.
            progress.Report(new ComponentSetupProgress(ComponentSetupStage.PreparingDatabase));
            // Uses the same arguments as Compose; a blocking reason is returned as is, and
            // "PG_PATH_INVALID" is used when there is none.
            var choice = PgLayout.Choose(ClusterBases(), active, 54329);
            if (choice.Layout is not { } layout)
            {
                return new ComponentSetupResult(false, choice.Blocked ?? "PG_PATH_INVALID", null);
            }
            // Any previous host is disposed before the field is overwritten.
            _host?.Dispose();
            _host = new PgServerHost(layout, new DpapiSecretProtector());
            var init = await _host.InitializeAsync();
            if (!init.Ok)
            {
                return new ComponentSetupResult(false, init.Code, null);
            }
            var credentials = _host.LoadCredentials();
            if (credentials is null)
            {
                return new ComponentSetupResult(false, "PG_CREDENTIALS_LOST", null);
            }
            // The lease holds the server for bootstrap and schema migration and is released in
            // finally, whatever the outcome.
            var (acquired, lease) = await _host.AcquireAsync(CancellationToken.None);
            if (!acquired.Ok) return new ComponentSetupResult(false, acquired.Code, null);
            try
            {
                // Bootstrap connects through the host:true connection string to "postgres" and
                // returns the connection string used for schema migration.
                var url = await PgBootstrap.EnsureAsync(
                    credentials.ConnectionString(layout, host: true, database: "postgres"),
                    credentials.AppPassword);
                // Pooling is off so this connection is really closed when the block ends.
                await using var conn = new Npgsql.NpgsqlConnection(
                    new Npgsql.NpgsqlConnectionStringBuilder(url) { Pooling = false }.ConnectionString);
                await conn.OpenAsync();
                await PgMigrator.MigrateAsync(conn);
            }
            catch (PgMigrationException ex)
            {
                return new ComponentSetupResult(false, ex.Code, null);
            }
            catch (Npgsql.NpgsqlException)
            {
                return new ComponentSetupResult(false, "PG_START_FAILED", null);
            }
            finally
            {
                lease?.Dispose();
            }

            // 3) Kayıt taşıması; tamamlanmışsa tekrarlanmaz.
            var journal = RegisterMigrationJournal.Load(JournalPath);
            // Register migration runs unless the journal already records Done.
            var migrate = journal.Step != RegisterMigrationStep.Done;
            progress.Report(new ComponentSetupProgress(ComponentSetupStage.Migrating));
            // OpenRegister is synchronous and may block in its lease factory, so it runs on the
            // thread pool; its progress reports done/total with fraction 0.
            var opened = await Task.Run(() => OpenRegister(migrate,
                (done, total) => progress.Report(
                    new ComponentSetupProgress(ComponentSetupStage.Migrating, 0, done, total))));
            if (opened.Failure is not null)
            {
                return new ComponentSetupResult(false, opened.Failure, null);
            }

            // 4) Açılan kayıt etkinleştirilir.
            progress.Report(new ComponentSetupProgress(ComponentSetupStage.Checking));
            // Register, status and the legacy flag are replaced only after every earlier step
            // succeeded, and the legacy flag is set to false without rechecking the file.
            Register = opened.Register;
            RegisterStatus = opened.Status;
            _legacyRegister = false;
            progress.Report(new ComponentSetupProgress(ComponentSetupStage.Ready));
            return new ComponentSetupResult(true, "COMPONENT_OK", Register, opened.Copied);
        }
        catch (OperationCanceledException)
        {
            // Cancellation at any await point maps to COMPONENT_CANCELLED.
            return new ComponentSetupResult(false, "COMPONENT_CANCELLED", null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException)
        {
            // Cryptographic failures, such as stored secrets that cannot be unprotected, are
            // reported as IO errors too.
            return new ComponentSetupResult(false, "COMPONENT_IO_ERROR", null);
        }
        catch (Npgsql.NpgsqlException)
        {
            return new ComponentSetupResult(false, "PG_START_FAILED", null);
        }
        catch (InvalidOperationException)
        {
            // Also catches REGISTER_DATABASE_UNAVAILABLE thrown by OpenRegister's lease factory.
            return new ComponentSetupResult(false, "COMPONENT_IO_ERROR", null);
        }
    }

    public async Task<ComponentUpdateResult> UpdateAsync(
        IProgress<ComponentSetupProgress> progress, CancellationToken cancellationToken)
    {
        try
        {
            var before = ComponentState.Load(StatePath);
            // Only the recorded state is checked here, not whether the version directory is
            // complete.
            if (before.Installed is null)
            {
                return new ComponentUpdateResult(false, "COMPONENT_NOT_INSTALLED", null, false);
            }
            using var installer = NewInstaller(before);
            // The updater receives the current host and may return a different one in its outcome.
            var updater = new ComponentUpdater(installer, before, InstallRoot,
                ClusterBases(), BackupDirectory, new DpapiSecretProtector());
            var outcome = await updater.UpdateAsync(_host, progress: null, cancellationToken)
                ;
            // A new host is adopted, and the size cache is cleared so Status recounts for the new
            // version.
            if (outcome.Host is not null && !ReferenceEquals(outcome.Host, _host))
            {
                _host = outcome.Host;
                _unpackedVersion = null;
            }
            return new ComponentUpdateResult(outcome.Ok, outcome.Code, outcome.Version,
                outcome.AlreadyCurrent);
        }
        catch (OperationCanceledException)
        {
            return new ComponentUpdateResult(false, "COMPONENT_CANCELLED", null, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ComponentUpdateResult(false, "COMPONENT_IO_ERROR", null, false);
        }
    }

    public async Task<ComponentRemoveResult> RemoveAsync(bool deleteData,
        CancellationToken cancellationToken)
    {
        try
        {
            var remover = new ComponentRemover(ComponentState.Load(StatePath), InstallRoot);
            // Data paths are gathered only when data deletion is requested.
            var paths = deleteData ? DataPaths() : null;
            var outcome = await remover.RemoveAsync(_host, deleteData, paths, cancellationToken);
            // On success every field returns to its freshly created state; on failure nothing here
            // changes.
            if (outcome.Ok)
            {
                _host?.Dispose();
                _host = null;
                _unpackedVersion = null;
                Register = new ComponentRequiredRegister("component");
                RegisterStatus = "register.component_required";
                _legacyRegister = null;
            }
            return new ComponentRemoveResult(outcome.Ok, outcome.Code);
        }
        catch (OperationCanceledException)
        {
            return new ComponentRemoveResult(false, "COMPONENT_CANCELLED");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ComponentRemoveResult(false, "COMPONENT_REMOVE_IO");
        }
    }

    /// <summary>Bileşenin veri tuttuğu dizinler ve dosyalar.</summary>
    private ComponentDataPaths DataPaths()
    {
        var clusters = new List<string>();
        // A base's pg folder counts only if it holds the cluster marker file or the protected
        // credential file.
        foreach (var b in ClusterBases(create: false))
        {
            var pg = Path.Combine(b, "pg");
            if (File.Exists(Path.Combine(pg, "data", "pusula-kume.json"))
                || File.Exists(Path.Combine(pg, "kimlik.dpapi")))
            {
                clusters.Add(pg);
            }
        }
        // The backup directory is always listed, whether or not any cluster was found.
        clusters.Add(BackupDirectory);
        var sqlite = SqlitePath;
        // The SQLite file, its -wal and -shm companions and the journal are listed even when
        // absent.
        var files = new List<string> { sqlite, sqlite + "-wal", sqlite + "-shm", JournalPath };
        try
        {
            var dir = Path.GetDirectoryName(sqlite);
            if (Directory.Exists(dir))
            {
                // Adds corrupt copies next to the database; for "a.db" the pattern is
                // "a.db.corrupt-*".
                files.AddRange(Directory.EnumerateFiles(dir!, Path.GetFileName(sqlite) + ".corrupt-*"));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        return new ComponentDataPaths(clusters, files);
    }

    /// <summary>
    /// Only the host holds resources here; without a host this does nothing.
    /// </summary>
    public void Dispose() => _host?.Dispose();
}
