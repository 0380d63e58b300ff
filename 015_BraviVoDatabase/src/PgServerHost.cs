/*
 * Runs one embedded PostgreSQL cluster for the current user and reports each outcome as a PgResult
 * with a stable code. Initialization runs initdb into a staging folder, writes the access rules,
 * settings and marker there, then moves it into the data folder, so a half-built cluster never
 * passes IsInitialized. Initialize, start and stop are serialized by one semaphore. Start takes an
 * exclusive lock file, launches postgres inside a job object, and polls postmaster.pid and the
 * socket until ready. AcquireAsync counts leases under a separate lock, and the last release can
 * arm an idle timer.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Process = System.Diagnostics.Process;

namespace BraviVo.Database;

/// <summary>
/// Gömülü PostgreSQL sunucu yaşam döngüsü: tek küme, yalnız kullanıcının tanıması
/// bir Unix alan soketi, TCP yok. Her çağrı netleştirilmiş sonuçla döner.
/// </summary>
public sealed partial class PgServerHost : IDisposable
{
    /// <summary>
    /// Written into the staging folder last, so IsInitialized, which requires both this file and
    /// PG_VERSION, only sees clusters whose setup finished.
    /// </summary>
    public const string ClusterMarker = "pusula-kume.json";
    /// <summary>
    /// Applies when the constructor gets no idleTimeout. A zero or negative timeout keeps
    /// ReleaseLease from ever arming the idle timer.
    /// </summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(15);
    /// <summary>
    /// WaitReadyAsync polls every 50 ms, so this allows roughly 400 polls before PG_START_TIMEOUT.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(20);

    private readonly PgLayout _layout;
    private readonly IPgSecretProtector _protector;
    private readonly TimeSpan _idleTimeout;
    /// <summary>
    /// Admits one initialize, start or stop at a time, across awaits. It is not reentrant, so a
    /// locked method must never call a public method that waits on it again.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards _leases and _idleTimer only. It is separate from _gate so counting a lease never
    /// waits behind a running start.
    /// </summary>
    private readonly object _leaseLock = new();
    /// <summary>
    /// Set only while this host owns a postgres it launched. It is cleared on a failed start, on
    /// stop and on a simulated crash.
    /// </summary>
    private PgNative.Job? _job;
    private PgNative.ProcessHandle? _process;
    /// <summary>
    /// Held open with no sharing from a successful start until stop, which keeps a second host from
    /// serving the same cluster root.
    /// </summary>
    private FileStream? _instanceLock;
    private Timer? _idleTimer;
    private int _leases;
    private bool _disposed;

    public PgServerHost(PgLayout layout, IPgSecretProtector? protector = null, TimeSpan? idleTimeout = null)
    {
        _layout = layout;
        _protector = protector ?? new DpapiSecretProtector();
        _idleTimeout = idleTimeout ?? DefaultIdleTimeout;
    }

    /// <summary><c>BraviVoSunucusu/kume</c> düzeni.</summary>
    public PgLayout Layout => _layout;

    /// <summary>
    /// Returns 0 when this host did not launch the process, even if an adopted postgres from an
    /// earlier run is alive.
    /// </summary>
    public int ProcessId => _process?.ProcessId ?? 0;

    /// <summary>Küme yalnız tam kurulum sonunda bu işarete ulaşır; yarım initdb dizini değildir.</summary>
    public bool IsInitialized =>
        File.Exists(Path.Combine(_layout.DataDirectory, "PG_VERSION"))
        && File.Exists(Path.Combine(_layout.DataDirectory, ClusterMarker));

    /// <summary>
    /// InitializeLocked treats a null result as PG_CREDENTIALS_LOST.
    /// </summary>
    public PgCredentials? LoadCredentials() => PgCredentials.Load(_layout.CredentialFile, _protector);

    /// <summary>Bu kurulumun sunucu süreci yaşıyorsa true.</summary>
    public bool IsRunning => RunningPostmaster() is not null;

    /// <summary>
    /// Both socket folders are created and restricted to the current user before every
    /// initialization and every start attempt.
    /// </summary>
    private void CreateSocketDirectory()
    {
        Directory.CreateDirectory(_layout.SocketDirectory);
        UserFolder.Restrict(_layout.SocketDirectory, UserFolder.CurrentUser());
        Directory.CreateDirectory(_layout.PluginSocketDirectory);
        UserFolder.Restrict(_layout.PluginSocketDirectory, UserFolder.CurrentUser());
    }

    /// <summary>Soket dosyasının sahibi geçerli kullanıcı, yöneticiler veya SYSTEM ise güvenilir sayılır.</summary>
    public static bool SocketTrusted(string socketFile)
    {
        try
        {
            // Reads only the owner section of the file's security descriptor, converted to a SID.
            var owner = new FileInfo(socketFile).GetAccessControl(System.Security.AccessControl.AccessControlSections.Owner)
                .GetOwner(typeof(System.Security.Principal.SecurityIdentifier)) as System.Security.Principal.SecurityIdentifier;
            // The owner is accepted if it is the current user, the built-in Administrators group
            // or LocalSystem. A missing owner is rejected.
            return owner is not null && (owner == UserFolder.CurrentUser()
                || owner.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid)
                || owner.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or PlatformNotSupportedException)
        {
            // A missing socket file, denied access or an unsupported platform all count as
            // rejection, so WaitReadyAsync returns PG_SOCKET_UNTRUSTED.
            return false;
        }
    }

    /// <summary>
    /// İlk kurulum: UTF8, yerel sağlayıcı C, veri sağlama toplamları, SCRAM parola dosyası ve
    /// yerel SCRAM kuralıyla bir küme hazırlar.
    /// </summary>
    public async Task<PgResult> InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await InitializeLocked(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<PgResult> InitializeLocked(CancellationToken cancellationToken)
    {
        // The layout and the tools are checked before anything on disk changes.
        var layoutError = PgLayout.Validate(_layout.BaseDirectory, _layout.ComponentDirectory, _layout.Port);
        if (layoutError is not null) return new PgResult(false, layoutError);
        foreach (var tool in new[] { "initdb", "postgres", "pg_ctl" })
            if (!File.Exists(_layout.Executable(tool))) return new PgResult(false, "PG_COMPONENT_MISSING", tool + ".exe");
        // Calling again on a finished cluster succeeds only while the saved credentials can still
        // be loaded.
        if (IsInitialized)
            return LoadCredentials() is null ? new PgResult(false, "PG_CREDENTIALS_LOST") : PgResult.Success;
        // A non-empty data folder without both markers is refused rather than overwritten. An
        // empty folder is allowed and is deleted before the move.
        if (Directory.Exists(_layout.DataDirectory) && Directory.EnumerateFileSystemEntries(_layout.DataDirectory).Any())
            return new PgResult(false, "PG_DATA_FOLDER_UNKNOWN");

        Directory.CreateDirectory(_layout.ClusterRoot);
        Directory.CreateDirectory(_layout.LogDirectory);
        CreateSocketDirectory();
        // Clears staging left by an interrupted run so initdb gets a fresh target.
        if (Directory.Exists(_layout.StagingDirectory)) Directory.Delete(_layout.StagingDirectory, true);

        // Credentials are saved before initdb runs, so the password given to initdb is the one
        // later loads return.
        var credentials = PgCredentials.Create();
        credentials.Save(_layout.CredentialFile, _protector);
        try
        {
            // The file is written with a trailing newline and no BOM. The finally block overwrites
            // and deletes it whatever the outcome.
            await File.WriteAllTextAsync(_layout.PasswordFile, credentials.SuperPassword + "\n",
                new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            var arguments = $"-D \"{_layout.StagingDirectory}\" -U {credentials.SuperUser} --pwfile=\"{_layout.PasswordFile}\" "
                          + "--auth-local=scram-sha-256 --auth-host=scram-sha-256 "
                          + "-E UTF8 --locale=C --locale-provider=builtin --builtin-locale=C.UTF-8 --data-checksums --no-instructions";
            // initdb gets up to 120 seconds. A non-zero exit returns the last five output lines as
            // detail.
            var (exit, output) = await RunAsync(_layout.Executable("initdb"), arguments, TimeSpan.FromSeconds(120), cancellationToken)
                .ConfigureAwait(false);
            if (exit != 0)
            {
                TryDeleteDirectory(_layout.StagingDirectory);
                return new PgResult(false, "PG_INITDB_FAILED", Tail(output));
            }

            // Replaces initdb's generated rules with one local SCRAM line. With no host lines, TCP
            // connections match no rule.
            File.WriteAllText(Path.Combine(_layout.StagingDirectory, "pg_hba.conf"),
                "# Calvavia Pusula: yalniz kullanicinin kendi Unix soketi; TCP satiri yok.\n"
                + "local   all   all   scram-sha-256\n", new UTF8Encoding(false));
            // Appended rather than merged. PostgreSQL uses the last occurrence of a setting, so
            // these values override initdb's defaults.
            File.AppendAllText(Path.Combine(_layout.StagingDirectory, "postgresql.conf"),
                PgConfig.Settings(_layout), new UTF8Encoding(false));
            var marker = Path.Combine(_layout.StagingDirectory, ClusterMarker);
            // The marker records schema 1, major version 17 and the UTC creation time to
            // milliseconds.
            File.WriteAllText(marker, new JsonObject
            {
                ["sema"] = 1,
                ["pgAna"] = 17,
                ["kuruldu"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture)
            }.ToJsonString(), new UTF8Encoding(false));
            // A non-recursive delete succeeds only on the empty folder allowed above.
            // Directory.Move needs the destination to be absent.
            if (Directory.Exists(_layout.DataDirectory)) Directory.Delete(_layout.DataDirectory, false);
            Directory.Move(_layout.StagingDirectory, _layout.DataDirectory);
            return PgResult.Success;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An IO failure discards staging, so the next run starts clean.
            TryDeleteDirectory(_layout.StagingDirectory);
            return new PgResult(false, "PG_INIT_IO_ERROR");
        }
        finally { WipeFile(_layout.PasswordFile); }
    }

    /// <summary>
    /// Sunucuyu başlatır ve bir kiralama döner. Son kiralama bırakıldığında boşta kalma süresi
    /// dolunca sunucu durdurulur.
    /// </summary>
    public async Task<(PgResult Result, IDisposable? Lease)> AcquireAsync(CancellationToken cancellationToken = default)
    {
        // The lease is counted and any pending idle timer cancelled before starting, so the timer
        // cannot fire while a start is in progress.
        lock (_leaseLock)
        {
            _leases++;
            _idleTimer?.Dispose();
            _idleTimer = null;
        }
        PgResult result;
        try
        {
            result = await StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // An exception, including cancellation, undoes the increment before it propagates.
            ReleaseLease();
            throw;
        }
        if (!result.Ok)
        {
            ReleaseLease();
            return (result, null);
        }
        // Disposing the returned lease is the only way this successful acquisition's count is
        // given back.
        return (result, new Lease(this));
    }

    private void ReleaseLease()
    {
        lock (_leaseLock)
        {
            // The floor at zero keeps extra releases from driving the count negative.
            if (_leases > 0) _leases--;
            if (_leases == 0 && !_disposed && _idleTimeout > TimeSpan.Zero)
            {
                _idleTimer?.Dispose();
                // One-shot timer. The task IdleStopAsync returns is discarded, so its failures are
                // not observed here.
                _idleTimer = new Timer(_ => _ = IdleStopAsync(), null, _idleTimeout, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>
    /// postmaster.pid'deki süreç zaten bu kurulumun postgres'i ise hazır olmasını bekler,
    /// yoksa sunucuyu başlatır; en fazla iki kez denenir.
    /// </summary>
    public async Task<PgResult> StartAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked after entering the gate, so a dispose that completes while a call waits is
            // still seen.
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!IsInitialized) return new PgResult(false, "PG_NOT_INITIALIZED");
            var layoutError = PgLayout.Validate(_layout.BaseDirectory, _layout.ComponentDirectory, _layout.Port);
            if (layoutError is not null) return new PgResult(false, layoutError);
            if (!File.Exists(_layout.Executable("postgres"))) return new PgResult(false, "PG_COMPONENT_MISSING", "postgres.exe");
            // Returns true again if this host already holds the lock. A second host on the same
            // cluster root gets PG_SERVER_IN_USE.
            if (!AcquireInstanceLock()) return new PgResult(false, "PG_SERVER_IN_USE");

            PgResult result = new(false, "PG_START_FAILED");
            // A failed attempt has already cleaned up its job and process, so the second attempt
            // starts fresh. The last failure is returned.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                result = await StartOnce(cancellationToken).ConfigureAwait(false);
                if (result.Ok) return result;
            }
            return result;
        }
        finally { _gate.Release(); }
    }

    private async Task<PgResult> StartOnce(CancellationToken cancellationToken)
    {
        // A live postgres from this component's executable is adopted. The code only waits for it
        // and leaves _process null, so exits cannot be watched.
        var existing = ReadPostmasterPid();
        if (existing is not null)
        {
            if (existing.Alive && existing.IsThisComponent) return await WaitReadyAsync(null, cancellationToken).ConfigureAwait(false);
            // Otherwise the pid file, socket and lock files, and postmaster.opts from a dead or
            // foreign server are removed before launching.
            RemoveStaleFiles();
        }
        else RemoveStaleFiles();

        CreateSocketDirectory();
        Directory.CreateDirectory(_layout.LogDirectory);
        var configPath = Path.Combine(_layout.DataDirectory, "postgresql.conf");
        if (File.Exists(configPath)) PgConfig.EnsurePluginSocket(configPath, _layout);
        // Handles from an earlier attempt are released before a new job is created.
        _process?.Dispose();
        _process = null;
        _job?.Dispose();
        _job = new PgNative.Job();
        try
        {
            // The command line repeats the quoted executable as the first argument. The working
            // directory is the cluster root.
            _process = _job.Start(_layout.Executable("postgres"),
                $"\"{_layout.Executable("postgres")}\" -D \"{_layout.DataDirectory}\"", _layout.ClusterRoot);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            // The Win32 error number becomes the detail, for example "Win32 2".
            _job.Dispose();
            _job = null;
            return new PgResult(false, "PG_START_FAILED",
                "Win32 " + exception.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
        }

        var result = await WaitReadyAsync(_process, cancellationToken).ConfigureAwait(false);
        if (!result.Ok)
        {
            // On failure the job is terminated and the process given up to 5 seconds to exit
            // before all handles are dropped.
            _job.Terminate();
            _process.WaitForExit(5000);
            _process.Dispose();
            _process = null;
            _job.Dispose();
            _job = null;
        }
        return result;
    }

    /// <summary>
    /// With ours null, an early exit cannot be detected, and only the deadline ends the wait.
    /// </summary>
    private async Task<PgResult> WaitReadyAsync(PgNative.ProcessHandle? ours, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + ReadyTimeout;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Our process exiting ends the wait at once, with the last five lines of the newest
            // log as detail.
            if (ours?.HasExited == true) return new PgResult(false, "PG_START_FAILED", Tail(ReadLogTail()));
            var state = ReadPostmasterPid();
            // Readiness needs a live pid, the status line "ready" and an existing socket file.
            // Only then is the socket owner checked.
            if (state?.Alive == true && state.Status == "ready" && File.Exists(_layout.SocketFile))
                return SocketTrusted(_layout.SocketFile) ? PgResult.Success : new PgResult(false, "PG_SOCKET_UNTRUSTED");
            // The deadline is checked after the state, so a server that becomes ready at the last
            // poll still succeeds.
            if (DateTime.UtcNow > deadline) return new PgResult(false, "PG_START_TIMEOUT", Tail(ReadLogTail()));
            await Task.Delay(50, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>pg_ctl ile hızlı durdurma; başarısızsa kendi sürecimiz iş nesnesiyle sonlandırılır.</summary>
    public async Task<PgResult> StopAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await StopLocked(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<PgResult> StopLocked(CancellationToken cancellationToken)
    {
        // pg_ctl runs only for a live postgres of this component. Otherwise the state is just
        // cleared and Success returned.
        var state = ReadPostmasterPid();
        if (state?.Alive == true && state.IsThisComponent)
        {
            var (exit, output) = await RunAsync(_layout.Executable("pg_ctl"),
                $"stop -D \"{_layout.DataDirectory}\" -m fast -w -t 20 -s", TimeSpan.FromSeconds(40),
                cancellationToken).ConfigureAwait(false);
            // If pg_ctl fails on a process this host launched, the job is terminated. For an
            // adopted process it returns PG_STOP_FAILED and keeps the lock.
            if (exit != 0 && _process is not null)
            {
                _job?.Terminate();
                _process.WaitForExit(5000);
            }
            else if (exit != 0) return new PgResult(false, "PG_STOP_FAILED", Tail(output));
        }
        _process?.Dispose();
        _process = null;
        _job?.Dispose();
        _job = null;
        ReleaseInstanceLock();
        return PgResult.Success;
    }

    /// <summary>
    /// Releases the job, waits up to 5 seconds for the process, then drops the handle and lock
    /// without running pg_ctl.
    /// </summary>
    internal void SimulateCrashForTest()
    {
        _job?.Dispose();
        _job = null;
        _process?.WaitForExit(5000);
        _process?.Dispose();
        _process = null;
        ReleaseInstanceLock();
    }

    /// <summary>
    /// Pid 0 with Alive false means the first line was missing or not a positive number.
    /// </summary>
    private sealed record PostmasterState(int Pid, string Status, bool Alive, bool IsThisComponent);

    private PostmasterState? ReadPostmasterPid()
    {
        try
        {
            if (!File.Exists(_layout.PostmasterPid)) return null;
            string[] lines;
            // The wide sharing flags let postgres keep writing or removing the pid file while it
            // is read.
            using (var stream = new FileStream(_layout.PostmasterPid, FileMode.Open,
                       FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var reader = new StreamReader(stream)) lines = reader.ReadToEnd().Split('\n');
            // NumberStyles.None rejects signs and inner spaces, so "-5" or "12 3" gives the
            // unparsed state.
            if (lines.Length == 0 || !int.TryParse(lines[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var pid) || pid <= 0)
                return new PostmasterState(0, "", false, false);
            // The eighth line holds the postmaster status. A shorter file yields "", which never
            // equals "ready".
            var status = lines.Length > 7 ? lines[7].Trim() : "";
            bool alive = false, isMine = false;
            // An ArgumentException means no such process, so it is not alive. Access or inspection
            // errors count as a live but foreign process, which IsRunning ignores and StopLocked
            // skips.
            try
            {
                using var process = Process.GetProcessById(pid);
                if (!process.HasExited)
                {
                    alive = true;
                    // The full paths are compared case-insensitively, so a reused pid held by
                    // another program is alive but not ours.
                    var path = process.MainModule?.FileName;
                    isMine = path is not null
                             && string.Equals(Path.GetFullPath(path), Path.GetFullPath(_layout.Executable("postgres")),
                                 StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (ArgumentException) { }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception) { alive = true; }
            return new PostmasterState(pid, status, alive, isMine);
        }
        catch (IOException) { return null; }
    }

    /// <summary>Bu kurulumun yaşayan PostgreSQL süreci.</summary>
    private PostmasterState? RunningPostmaster()
    {
        var state = ReadPostmasterPid();
        return state is { Alive: true, IsThisComponent: true } ? state : null;
    }

    private void RemoveStaleFiles()
    {
        // Each deletion is best effort. A file that stays locked does not stop the others.
        foreach (var stale in new[] { _layout.PostmasterPid, _layout.SocketFile, _layout.SocketFile + ".lock",
                     _layout.PluginSocketFile, _layout.PluginSocketFile + ".lock",
                     Path.Combine(_layout.DataDirectory, "postmaster.opts") })
        {
            try { if (File.Exists(stale)) File.Delete(stale); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }

    private bool AcquireInstanceLock()
    {
        if (_instanceLock is not null) return true;
        try
        {
            Directory.CreateDirectory(_layout.ClusterRoot);
            // Nothing is written to this file. Only its exclusive open matters, and a second open
            // throws IOException and returns false.
            _instanceLock = new FileStream(Path.Combine(_layout.ClusterRoot, "sunucu.kilit"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
    }

    private void ReleaseInstanceLock()
    {
        _instanceLock?.Dispose();
        _instanceLock = null;
    }

    private string ReadLogTail()
    {
        try
        {
            // Picks the log with the latest write time. A missing folder or no logs yields "".
            var file = new DirectoryInfo(_layout.LogDirectory).EnumerateFiles("*.log")
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (file is null) return "";
            using var stream = new FileStream(file.FullName, FileMode.Open,
                FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            // A 5000-character log returns its last 4000 characters.
            return text.Length <= 4000 ? text : text[^4000..];
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return ""; }
    }

    private static string Tail(string text)
    {
        // For example, "a\r\nb\n\nc" becomes "a | b | c". Only the last five non-empty lines are
        // kept.
        var lines = text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(" | ", lines.TakeLast(5));
    }

    private static Task<(int ExitCode, string Output)> RunAsync(string exe, string arguments, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        return PgToolRunner.Default.RunAsync(exe, arguments, timeout, null, cancellationToken);
    }

    private static void WipeFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            // The file is overwritten with as many zero bytes as it holds and flushed to disk
            // before deletion. Failures are swallowed.
            var length = new FileInfo(path).Length;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                stream.Write(new byte[length]);
                stream.Flush(true);
            }
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Bir kiralama; yalnız ilk Dispose sayacı düşürür.</summary>
    private sealed class Lease : IDisposable
    {
        private readonly PgServerHost _host;
        /// <summary>
        /// 0 until the first Dispose. Interlocked.Exchange lets only one caller see 0, so
        /// concurrent disposals release once.
        /// </summary>
        private int _released;

        public Lease(PgServerHost host) => _host = host;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) _host.ReleaseLease();
        }
    }
}
