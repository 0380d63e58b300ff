/*
 * Upgrades the main PostgreSQL cluster to a new major version while keeping its data, using
 * dump/restore for data up to 1 GiB and pg_upgrade above that. RunAsync drives the whole sequence.
 * It checks the new component's tools and loads the superuser credentials, dumps the data on the
 * dump/restore path, and stops the old server. It then runs initdb into a sibling directory and,
 * on the pg_upgrade path, runs pg_upgrade twice. Finally it swaps the directories, starts the new
 * server, and restores and verifies. A failure after the swap, or an IO error or cancellation
 * during it, goes through RollBackAsync, which moves the kept old directory back and restarts the
 * old host. The static helpers choose the strategy, measure data, pick ports and build command
 * lines.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BraviVo.Database;

/// <summary>
/// Ana PostgreSQL kümesini belgeler silinmeden majör yükseltir. İki yol vardır:
/// dökü/geri yükleme ve pg_upgrade. Hata olursa eski küme geri konur.
/// </summary>
public sealed class MajorUpgrade
{
    /// <summary>
    /// Veri bu boyutun üstündeyse pg_upgrade, değilse dökü/geri yükleme seçilir.
    /// </summary>
    public const long DumpRestoreLimitBytes = 1L * 1024 * 1024 * 1024;

    /// <summary>
    /// The layout whose data directory is replaced in place; RunAsync derives the new layout from
    /// it by changing only ComponentDirectory, so both share the data path, port and cluster root.
    /// </summary>
    private readonly PgLayout _oldLayout;
    private readonly string _newComponentDirectory;
    private readonly string _backupDirectory;
    private readonly IPgSecretProtector _protector;
    private readonly IPgToolRunner _runner;
    /// <summary>
    /// Port probe handed to PickLoopbackPort; it defaults to IsLoopbackPortFree when the
    /// constructor gets null.
    /// </summary>
    private readonly Func<int, bool> _portFree;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Builds the old host when RunAsync gets no current host, and builds the new host after the
    /// swap; the default shares the same protector.
    /// </summary>
    private readonly Func<PgLayout, PgServerHost> _hostFactory;

    public MajorUpgrade(
        PgLayout oldLayout,
        string newComponentDirectory,
        string backupDirectory,
        IPgSecretProtector protector,
        IPgToolRunner? runner = null,
        Func<int, bool>? portFree = null,
        Func<DateTimeOffset>? now = null,
        Func<PgLayout, PgServerHost>? hostFactory = null)
    {
        _oldLayout = oldLayout;
        // Made absolute once so that later Path.Combine results and tool arguments do not depend
        // on the process's current directory.
        _newComponentDirectory = Path.GetFullPath(newComponentDirectory);
        _backupDirectory = Path.GetFullPath(backupDirectory);
        _protector = protector;
        _runner = runner ?? PgToolRunner.Default;
        _portFree = portFree ?? IsLoopbackPortFree;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _hostFactory = hostFactory ?? (layout => new PgServerHost(layout, protector));
    }

    /// <summary>
    /// The comparison is strict: exactly 1073741824 bytes still gives DumpRestore, while 1073741825
    /// gives PgUpgrade.
    /// </summary>
    public static MajorStrategy Choose(long dataBytes) =>
        dataBytes > DumpRestoreLimitBytes ? MajorStrategy.PgUpgrade : MajorStrategy.DumpRestore;

    /// <summary>
    /// Sums the lengths of all files under the data directory, recursively.
    /// </summary>
    public static long DataBytes(PgLayout layout)
    {
        try
        {
            return new DirectoryInfo(layout.DataDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Any IO or access error during enumeration yields 0, which Choose maps to
            // DumpRestore.
            return 0;
        }
    }

    /// <summary>
    /// Eski ve yeni küme için ikisi de boş olan ardışık bir port çifti seçilir;
    /// çift, sunucunun kendi portunu içermez.
    /// </summary>
    public static int PickLoopbackPort(Func<int, bool> isFree, Random? random = null, int own = 54329)
    {
        random ??= Random.Shared;
        // Up to 200 random tries over 49200–64999, because the upper bound of Random.Next is
        // exclusive; a is for the old cluster and a+1 for the new one. With own = 54329, both a =
        // 54328 and a = 54329 are skipped because one member of the pair would hit the server's
        // own port.
        for (var attempt = 0; attempt < 200; attempt++)
        {
            var a = random.Next(49200, 65000);
            if (a == own || a + 1 == own)
            {
                continue;
            }
            if (isFree(a) && isFree(a + 1))
            {
                return a;
            }
        }

        // RunAsync recognises this message and reports it as its own outcome code rather than a
        // generic IO failure.
        throw new IOException("PG_UPGRADE_NO_PORT");
    }

    /// <summary>
    /// Gerçekten bağlanıp dinlenir; bağlanamazsa port serbest sayılmaz.
    /// </summary>
    private static bool IsLoopbackPortFree(int port)
    {
        try
        {
            using var probe = new TcpListener(System.Net.IPAddress.Loopback, port);
            probe.Start();
            probe.Stop();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// pg_upgrade süresince iki kümenin kullandığı geçici hba dosyası: yalnız
    /// 127.0.0.1 ve yerel soket, ikisi de parolayla.
    /// </summary>
    public const string UpgradeHba =
        "# Calvavia Pusula: yalniz pg_upgrade suresince; saniyeler icinde silinir.\n" +
        "host    all   all   127.0.0.1/32   scram-sha-256\n" +
        "local   all   all   scram-sha-256\n";

    public static string UpgradeArguments(
        PgLayout oldLayout, string newBin, string newData, string superUser,
        int oldPort, int newPort, string hbaFile, bool check)
    {
        // Sunucu seçenekleri -o/-O ile iki kümeye geçer; hba yolu ileri eğik çizgiyle yazılır.
        static string Forward(string path) => path.Replace('\\', '/');
        var conn = $"-c listen_addresses=127.0.0.1 -c hba_file={Forward(hbaFile)}";
        return $"-b \"{oldLayout.BinDirectory}\" -B \"{newBin}\" " +
               $"-d \"{oldLayout.DataDirectory}\" -D \"{newData}\" " +
               $"-p {oldPort.ToString(CultureInfo.InvariantCulture)} -P {newPort.ToString(CultureInfo.InvariantCulture)} " +
               $"-U {superUser} --no-sync" + (check ? " --check" : "") + $" -o \"{conn}\" -O \"{conn}\"";
    }

    /// <summary>
    /// Geçişi yürütür. Başarısızlıkta eski veri dizini geri konur ve eski sunucu
    /// yeniden başlatılır.
    /// </summary>
    public async Task<MajorUpgradeOutcome> RunAsync(
        MajorStrategy strategy,
        PgServerHost? currentHost,
        Func<PgServerHost, CancellationToken, Task<string?>>? prepareTarget,
        Func<PgServerHost, CancellationToken, Task<string?>>? verify,
        CancellationToken cancellationToken)
    {
        // Executables for the new version are resolved through this layout, while the data
        // directory path stays the old one.
        var newLayout = _oldLayout with { ComponentDirectory = _newComponentDirectory };
        // Every required tool is checked before anything is touched; the first missing one ends
        // the run with its name plus ".exe".
        var tools = strategy == MajorStrategy.PgUpgrade ? PgUpgradeTools : DumpRestoreTools;
        foreach (var tool in tools)
        {
            if (!File.Exists(newLayout.Executable(tool)))
            {
                return new MajorUpgradeOutcome(false, "PG_COMPONENT_MISSING", strategy, null, null, null, $"{tool}.exe");
            }
        }

        // A host passed in by the caller is reused and is not disposed at the end; a host built
        // here is disposed on success.
        var oldHost = currentHost ?? _hostFactory(_oldLayout);
        if (!oldHost.IsInitialized)
        {
            return new MajorUpgradeOutcome(false, "PG_NOT_INITIALIZED", strategy, oldHost, null, null, null);
        }
        // The credentials supply the dump and restore password, the initdb password file and the
        // superuser name; without them nothing is changed.
        var credentials = oldHost.LoadCredentials();
        if (credentials is null)
        {
            return new MajorUpgradeOutcome(false, "PG_CREDENTIALS_LOST", strategy, oldHost, null, null, null);
        }

        // Fourteen digits from year to second, taken from the injected clock; the stamp names both
        // the kept old directory and the dump file.
        var stamp = _now().UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        var superEnv = new Dictionary<string, string> { ["PGPASSWORD"] = credentials.SuperPassword };
        // The new cluster is built beside the live one; after the swap the old data sits under
        // oldKept, whose path is returned on success.
        var fresh = _oldLayout.DataDirectory + ".yeni";
        var oldKept = _oldLayout.DataDirectory + ".eski-" + stamp;
        string? dumpFile = null;
        // Becomes true only after both directory moves succeed; the catch blocks use it to decide
        // whether to roll back.
        var swapped = false;
        PgServerHost? newHost = null;

        try
        {
            // Removes a leftover directory from an earlier attempt so that initdb gets an absent
            // target.
            if (Directory.Exists(fresh))
            {
                Directory.Delete(fresh, true);
            }

            // 1) Yedek. Parola komut satırına yazılmaz, ortam değişkeniyle verilir.
            // Döküm eski ikililerle alınır.
            if (strategy == MajorStrategy.DumpRestore)
            {
                // The old server has to be acquired for pg_dump; the lease is released in the
                // finally block whether the dump succeeds or not, and a failed acquire returns
                // before any change.
                var (acquired, lease) = await oldHost.AcquireAsync(cancellationToken).ConfigureAwait(false);
                if (!acquired.Ok)
                {
                    return new MajorUpgradeOutcome(false, acquired.Code, strategy, oldHost, null, null, acquired.Detail);
                }
                try
                {
                    Directory.CreateDirectory(_backupDirectory);
                    dumpFile = Path.Combine(_backupDirectory, $"pg-ana-{stamp}.dump");
                    var (dumpCode, dumpOutput) = await _runner.RunAsync(_oldLayout.Executable("pg_dump"), ComponentUpdater.DumpArguments(_oldLayout, credentials, dumpFile),
                        TimeSpan.FromMinutes(30), superEnv, cancellationToken).ConfigureAwait(false);
                    // The dump counts as failed on a nonzero exit code, a missing file or an empty
                    // file; the detail keeps the last four output lines.
                    if (dumpCode != 0 || !File.Exists(dumpFile) || new FileInfo(dumpFile).Length == 0)
                    {
                        return new MajorUpgradeOutcome(false, "MAJOR_DUMP_FAILED", strategy, oldHost, null, dumpFile, Tail(dumpOutput));
                    }
                }
                finally
                {
                    lease?.Dispose();
                }
            }

            // 2) Durdur: eski sunucu kapanmadan veri dizinine dokunulmaz.
            var stop = await oldHost.StopAsync(cancellationToken).ConfigureAwait(false);
            // Even a reported success is a failure if the server still runs; that case gets
            // PG_STOP_FAILED, otherwise the stop's own code is passed on.
            if (!stop.Ok || oldHost.IsRunning)
            {
                return new MajorUpgradeOutcome(false, stop.Ok ? "PG_STOP_FAILED" : stop.Code, strategy, oldHost, null, dumpFile, stop.Detail);
            }

            // 3) Yeni küme, yeni ikililerle ayrı bir dizinde kurulur.
            var init = await InitNewClusterAsync(newLayout, fresh, credentials, cancellationToken).ConfigureAwait(false);
            // A non-null result is an error code; only the fresh directory is removed, and the old
            // data is still untouched.
            if (init is not null)
            {
                TryDeleteDirectory(fresh);
                return new MajorUpgradeOutcome(false, init, strategy, oldHost, null, dumpFile, null);
            }

            // 4) pg_upgrade: önce --check, sonra asıl yükseltme; ikisi de yalnız
            // loopback üzerinde, boş bir port çiftiyle.
            if (strategy == MajorStrategy.PgUpgrade)
            {
                // Written in the cluster root, outside both data directories, and deleted in the
                // finally block on every path out of this step.
                var hba = Path.Combine(_oldLayout.ClusterRoot, "upgrade_hba.conf");
                try
                {
                    // May throw IOException after 200 misses; the catch below maps that to
                    // PG_UPGRADE_NO_PORT. The old cluster uses oldPort and the new one oldPort+1.
                    var oldPort = PickLoopbackPort(_portFree, own: _oldLayout.Port);
                    await File.WriteAllTextAsync(hba, UpgradeHba, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
                    // A copy is made, so superEnv itself stays without PGHOST.
                    var env = new Dictionary<string, string>(superEnv) { ["PGHOST"] = "127.0.0.1" };
                    // The check pass runs first with a 5-minute limit, then the real run with 60
                    // minutes. If either exits nonzero, the fresh cluster is deleted and the old
                    // one is left in place, still stopped.
                    foreach (var check in new[] { true, false })
                    {
                        var (upCode, upOutput) = await _runner.RunAsync(newLayout.Executable("pg_upgrade"),
                            UpgradeArguments(_oldLayout, newLayout.BinDirectory, fresh, credentials.SuperUser,
                                oldPort, oldPort + 1, hba, check),
                            TimeSpan.FromMinutes(check ? 5 : 60), env, cancellationToken).ConfigureAwait(false);
                        if (upCode != 0)
                        {
                            TryDeleteDirectory(fresh);
                            return new MajorUpgradeOutcome(false, check ? "MAJOR_UPGRADE_CHECK_FAILED" : "MAJOR_UPGRADE_FAILED", strategy, oldHost, null, null, Tail(upOutput));
                        }
                    }
                }
                finally
                {
                    TryDelete(hba);
                }
            }

            // 5) Veri dizinini değiştir: eski dizin kenara alınır, yenisi onun yerine geçer.
            Directory.Move(_oldLayout.DataDirectory, oldKept);
            Directory.Move(fresh, _oldLayout.DataDirectory);
            swapped = true;
            // Runs on the new data under its final path; an IO error here arrives at the catch
            // with swapped already true, so the old cluster is restored.
            WriteClusterFiles(newLayout, _oldLayout.DataDirectory);

            newHost = _hostFactory(newLayout);
            var start = await newHost.StartAsync(cancellationToken).ConfigureAwait(false);
            // A start failure becomes the failure code and skips restore and verification.
            var failure = start.Ok ? null : start.Code;

            // 6) Dökümden gelenler için geri yükleme ve kontrol.
            if (failure is null && strategy == MajorStrategy.DumpRestore)
            {
                // The optional preparation step runs before pg_restore; any non-null string it
                // returns is treated as a failure code.
                failure = prepareTarget is null ? null : await prepareTarget(newHost, cancellationToken).ConfigureAwait(false);
                if (failure is null)
                {
                    // Connects through the layout's socket directory; --clean --if-exists drops
                    // objects before recreating them, and --exit-on-error stops at the first
                    // error. Only the exit code is used.
                    var (restoreCode, _) = await _runner.RunAsync(newLayout.Executable("pg_restore"),
                        $"-h \"{newLayout.SocketDirectoryForward}\" -p {newLayout.Port.ToString(CultureInfo.InvariantCulture)} -U {credentials.SuperUser} " +
                        $"-d pusula --no-password --clean --if-exists --exit-on-error \"{dumpFile}\"",
                        TimeSpan.FromMinutes(30), superEnv, cancellationToken).ConfigureAwait(false);
                    if (restoreCode != 0)
                    {
                        failure = "MAJOR_RESTORE_FAILED";
                    }
                    else if (verify is not null)
                    {
                        // Verification runs only after a successful restore.
                        failure = await verify(newHost, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            else if (failure is null && verify is not null)
            {
                // On the pg_upgrade path, verification follows directly after a successful start.
                failure = await verify(newHost, cancellationToken).ConfigureAwait(false);
            }

            // The new host is stopped with CancellationToken.None so that the rollback cannot be
            // interrupted; the detail joins the failure code and the rollback message.
            if (failure is not null)
            {
                await newHost.StopAsync(CancellationToken.None).ConfigureAwait(false);
                newHost.Dispose();
                var rolledBack = await RollBackAsync(oldKept, oldHost).ConfigureAwait(false);
                return new MajorUpgradeOutcome(false, "MAJOR_UPDATE_ROLLED_BACK", strategy, oldHost, null, dumpFile, $"{failure}; {rolledBack}");
            }

            // 7) --no-sync ile yazılan küme yeni initdb ile diske eşitlenir.
            if (strategy == MajorStrategy.PgUpgrade)
            {
                // Runs only after verification has passed; its exit code does not change the
                // outcome.
                await _runner.RunAsync(newLayout.Executable("initdb"), $"--sync-only -D \"{_oldLayout.DataDirectory}\"",
                    TimeSpan.FromMinutes(5), null, CancellationToken.None).ConfigureAwait(false);
            }

            // A final acquire of the new server; its result does not affect the returned outcome,
            // and the lease is released at once.
            var (finalResult, finalLease) = await newHost.AcquireAsync(cancellationToken).ConfigureAwait(false);
            finalLease?.Dispose();
            // Only a host built by this method is disposed; a caller's host stays theirs.
            if (!ReferenceEquals(oldHost, currentHost))
            {
                oldHost.Dispose();
            }

            // Returns the new host and the kept old directory, which DiscardOldCluster can remove
            // later.
            return new MajorUpgradeOutcome(true, "MAJOR_UPDATED", strategy, newHost, oldKept, dumpFile, null);
        }
        catch (OperationCanceledException)
        {
            TryDeleteDirectory(fresh);
            if (newHost is not null)
            {
                await newHost.StopAsync(CancellationToken.None).ConfigureAwait(false);
                newHost.Dispose();
            }
            // On cancellation the old cluster is restored if the swap completed or stopped
            // between its two moves.
            if (Directory.Exists(oldKept) && (swapped || !Directory.Exists(_oldLayout.DataDirectory)))
            {
                await RollBackAsync(oldKept, oldHost).ConfigureAwait(false);
            }
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            TryDeleteDirectory(fresh);
            if (newHost is not null)
            {
                await newHost.StopAsync(CancellationToken.None).ConfigureAwait(false);
                newHost.Dispose();
            }
            // Here the test is for PG_VERSION rather than the directory, so a half-copied or empty
            // data directory also triggers rollback, as does a completed swap.
            if (Directory.Exists(oldKept) && (swapped || !File.Exists(Path.Combine(_oldLayout.DataDirectory, "PG_VERSION"))))
            {
                await RollBackAsync(oldKept, oldHost).ConfigureAwait(false);
            }

            // Port exhaustion keeps its own code, and every other IO or access error becomes
            // MAJOR_UPDATE_IO; other exception types propagate.
            return new MajorUpgradeOutcome(false,
                exception.Message == "PG_UPGRADE_NO_PORT" ? "PG_UPGRADE_NO_PORT" : "MAJOR_UPDATE_IO",
                strategy, oldHost, null, dumpFile, null);
        }
    }

    /// <summary>
    /// Başarı sonrası eski kümeyi siler. Salt-okunur dosyaların bayrağı önce
    /// kaldırılır, yoksa silinemezler.
    /// </summary>
    public static bool DiscardOldCluster(string oldDataFolder)
    {
        try
        {
            // An absent folder counts as already discarded.
            if (!Directory.Exists(oldDataFolder))
            {
                return true;
            }
            // The ReadOnly flag is cleared on every file first, because the recursive delete stops
            // at read-only files.
            foreach (var file in Directory.EnumerateFiles(oldDataFolder, "*", SearchOption.AllDirectories))
            {
                if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                }
            }
            Directory.Delete(oldDataFolder, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The folder may be partly deleted by then.
            return false;
        }
    }

    /// <summary>
    /// Başarısız olunca eski veri dizini yerine konur ve eski sunucu yeniden başlatılır.
    /// </summary>
    private async Task<string> RollBackAsync(string oldKept, PgServerHost oldHost)
    {
        try
        {
            // Whatever is at the data path, such as the failed new cluster, is moved to this name
            // and deleted; a stale folder of that name is removed first so the move has a free
            // target.
            var failed = _oldLayout.DataDirectory + ".baslamadi";
            TryDeleteDirectory(failed);
            if (Directory.Exists(_oldLayout.DataDirectory))
            {
                Directory.Move(_oldLayout.DataDirectory, failed);
            }
            Directory.Move(oldKept, _oldLayout.DataDirectory);
            TryDeleteDirectory(failed);

            // The old server is restarted with CancellationToken.None; the returned text ends up
            // in the outcome detail.
            var (restart, lease) = await oldHost.AcquireAsync(CancellationToken.None).ConfigureAwait(false);
            lease?.Dispose();
            return restart.Ok ? "old version running again" : $"old version NOT restarted: {restart.Code}";
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Yer değişimi yarıda kalmış olabilir; hatanın türü döndürülür.
            return $"old cluster could not be put back: {exception.GetType().Name}";
        }
    }

    /// <summary>
    /// Parola geçici dosyayla --pwfile= üzerinden verilir ve iş bitince dosya
    /// silinir. Dosya yeni veri dizinine değil küme köküne yazılır.
    /// </summary>
    private async Task<string?> InitNewClusterAsync(PgLayout newLayout, string dataFolder, PgCredentials credentials, CancellationToken cancellationToken)
    {
        // The password file sits in the cluster root; WipeFile in the finally block runs on
        // success, on initdb failure and on cancellation.
        var passwordFile = Path.Combine(_oldLayout.ClusterRoot, "initdb.yeni.pw");
        try
        {
            Directory.CreateDirectory(_oldLayout.ClusterRoot);
            await File.WriteAllTextAsync(passwordFile, credentials.SuperPassword + "\n", new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            // Sets scram-sha-256 for both local and host logins, UTF8 encoding, the builtin
            // C.UTF-8 locale and data checksums, with a 180-second limit.
            var (code, output) = await _runner.RunAsync(newLayout.Executable("initdb"),
                $"-D \"{dataFolder}\" -U {credentials.SuperUser} --pwfile=\"{passwordFile}\" " +
                "--auth-local=scram-sha-256 --auth-host=scram-sha-256 " +
                "-E UTF8 --locale=C --locale-provider=builtin --builtin-locale=C.UTF-8 --data-checksums --no-instructions",
                TimeSpan.FromSeconds(180), null, cancellationToken).ConfigureAwait(false);
            // The failure code carries the tail of initdb's output after the colon.
            return code == 0 ? null : $"PG_INITDB_FAILED:{Tail(output)}";
        }
        finally
        {
            WipeFile(passwordFile);
        }
    }

    private static void WriteClusterFiles(PgLayout layout, string dataFolder)
    {
        var encoding = new UTF8Encoding(false);
        // pg_hba.conf is overwritten unconditionally, so neither initdb's default nor the
        // temporary upgrade file survives in the new cluster.
        File.WriteAllText(Path.Combine(dataFolder, "pg_hba.conf"),
            "# Calvavia Pusula: yalniz kullanicinin kendi Unix soketi; TCP satiri yok.\n" +
            "local   all   all   scram-sha-256\n", encoding);
        var conf = Path.Combine(dataFolder, "postgresql.conf");
        // Settings are appended only when PgConfig.HasSettings reports them absent, so a repeated
        // run does not duplicate them. A missing file is checked as empty text, and AppendAllText
        // then creates it.
        if (!PgConfig.HasSettings(File.Exists(conf) ? File.ReadAllText(conf) : ""))
        {
            File.AppendAllText(conf, PgConfig.Settings(layout), encoding);
        }
        Directory.CreateDirectory(layout.SocketDirectory);
        Directory.CreateDirectory(layout.LogDirectory);
        // Records schema 1, the major version read from PG_VERSION, and the creation time in UTC
        // with milliseconds.
        File.WriteAllText(Path.Combine(dataFolder, "pusula-kume.json"),
            new System.Text.Json.Nodes.JsonObject
            {
                ["sema"] = 1,
                ["pgAna"] = ReadMajor(dataFolder),
                ["kuruldu"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            }.ToJsonString(), encoding);
    }

    /// <summary>
    /// NumberStyles.None accepts only digits after trimming, so "17\n" gives 17 and anything with a
    /// sign or dot gives 0; a missing PG_VERSION throws.
    /// </summary>
    private static int ReadMajor(string dataFolder) =>
        int.TryParse(File.ReadAllText(Path.Combine(dataFolder, "PG_VERSION")).Trim(), NumberStyles.None,
            CultureInfo.InvariantCulture, out var major)
            ? major
            : 0;

    /// <summary>
    /// Drops carriage returns and empty lines and keeps the last four lines joined by " | "; for
    /// example, "a\r\nb\n\nc" gives "a | b | c". Empty text gives an empty string.
    /// </summary>
    private static string? Tail(string text) =>
        string.Join(" | ", text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries).TakeLast(4));

    /// <summary>
    /// Cleanup in which IO and access errors are ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Recursive directory cleanup in which IO and access errors are ignored.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Dosya silinmeden önce sıfırlarla üzerine yazılır ve diske eşitlenir.
    /// </summary>
    private static void WipeFile(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            // Overwrites the file with as many zero bytes as it holds, flushes to disk, then
            // deletes it; IO and access errors are ignored.
            var length = new FileInfo(path).Length;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                stream.Write(new byte[length]);
                stream.Flush(flushToDisk: true);
            }
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Dökü/geri yükleme yolunun yeni bileşende gerektirdiği araçlar.</summary>
    public static readonly IReadOnlyList<string> DumpRestoreTools = new[] { "initdb", "postgres", "pg_ctl", "pg_restore" };

    /// <summary>
    /// The pg_upgrade path checks these nine executables in the new component, against four for
    /// dump/restore; the pg_dump run itself uses the old binaries.
    /// </summary>
    public static readonly IReadOnlyList<string> PgUpgradeTools = new[]
    {
        "initdb", "postgres", "pg_ctl", "pg_upgrade",
        "pg_dump", "pg_dumpall", "pg_restore", "psql", "vacuumdb"
    };
}
