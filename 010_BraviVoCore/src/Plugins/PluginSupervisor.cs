using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Eklenti süreçlerini başlatır, izler ve durdurur.
///
/// Sürekli çalışır kalması istenen eklentiler için otomatik yeniden başlatma
/// vardır. <c>Crashes</c> son <see cref="PluginSupervisorOptions.RestartWindow"/>
/// penceresindeki çökmeleri sayar; bu sayı <see cref="PluginSupervisorOptions.MaxRestarts"/>
/// değerini aşarsa eklenti Failed olur ve otomatik yeniden başlatma durur.
/// Pencerenin dışına düşen çökmeler silinir; açık bir başlatma sayacı sıfırlar.
/// </summary>
public sealed class PluginSupervisor : IPluginRuntimeView, IAsyncDisposable
{
    private readonly IPluginLauncher _launcher;
    private readonly IPluginDatabase _database;
    private readonly IPluginPermissionStore _permissions;
    private readonly CapabilityBroker _broker;
    private readonly IDiagnosticLog _log;
    private readonly PluginSupervisorOptions _options;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public PluginSupervisor(
        IPluginLauncher launcher,
        IPluginDatabase database,
        IPluginPermissionStore permissions,
        CapabilityBroker broker,
        IDiagnosticLog log,
        PluginSupervisorOptions? options = null)
    {
        _launcher = launcher;
        _database = database;
        _permissions = permissions;
        _broker = broker;
        _log = log;
        _options = options ?? new PluginSupervisorOptions();
    }

    // === IPluginRuntimeView ===

    public event Action<string, PluginState, string?>? StateChanged;

    public PluginState GetState(string pluginId) => _entries.TryGetValue(pluginId, out var e) ? e.State : PluginState.Stopped;

    public string? LastCode(string pluginId) => _entries.TryGetValue(pluginId, out var e) ? e.LastCode : null;

    // === Kullanıcı ara yüzü ===
    // Çalışan eklentinin protokol oturumu; eklenti çalışmıyorsa null döner.
    public PluginSession? Session(string pluginId) =>
        _entries.TryGetValue(pluginId, out var e) && e.State == PluginState.Running ? e.Session : null;

    // Çalışan eklentinin oturumu meşgulse true döner.
    public bool Busy(string pluginId) => Session(pluginId)?.Busy == true;

    // Oturumun bildirdiği aşama değiştiğinde eklenti kimliği ve aşama koduyla tetiklenir.
    public event Action<string, string>? StageChanged;

    public string? StageCode(string pluginId) =>
        _entries.TryGetValue(pluginId, out var e) ? e.Session?.LastStageCode : null;

    // Node gerektirmeyen eklentide hemen null döner. Eklenti bilinmiyorsa ya da
    // çalışmıyorsa EKLENTI_SUREC_CIKTI döner; aksi halde oturumun sağlık
    // bildirimini bekler.
    public Task<string?> WaitHealthyAsync(string pluginId, CancellationToken cancellationToken) =>
        !_entries.TryGetValue(pluginId, out var e)
            ? Task.FromResult<string?>("EKLENTI_SUREC_CIKTI")
            : !PluginRequirements.For(e.Installation.Manifest).NeedsNode
                ? Task.FromResult<string?>(null)
                : Session(pluginId) is { } session
                    ? session.WaitHealthyAsync(_options.HealthSilence, cancellationToken)
                    : Task.FromResult<string?>("EKLENTI_SUREC_CIKTI");

    public int? ProcessId(string pluginId) => _entries.TryGetValue(pluginId, out var e) && e.State == PluginState.Running ? e.Process?.Pid : null;

    public string? ActiveSession(string pluginId) => _entries.TryGetValue(pluginId, out var e) && e.State == PluginState.Running ? e.SessionId : null;

    public IReadOnlyCollection<string>? DeclaredPermissions(string pluginId) => _entries.TryGetValue(pluginId, out var e)
        ? e.Installation.Manifest.Permissions.Select(p => p.Code).ToArray()
        : null;

    private void Set(Entry e, PluginState state, string? code = null)
    {
        e.State = state;
        if (code is not null)
        {
            e.LastCode = code;
        }

        _log.Write(
            state == PluginState.Failed ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
            "eklenti:" + e.Installation.Manifest.Id,
            "DURUM_" + state.ToString().ToUpperInvariant() + (code is null ? "" : " " + code));
        StateChanged?.Invoke(e.Installation.Manifest.Id, state, code);
    }

    // === Başlatma ===

    /// <summary>
    /// İlk başlatma denemesini yürütür: süreci açar, el sıkışır, çalışma
    /// durumuna geçer ve ardından süreci izlemeye başlar. İlk denemenin
    /// sonucu bu çağrıya döner; daha sonraki çökmelerde yeniden başlatma
    /// arka planda sürer.
    /// </summary>
    public async Task<PluginStartResult> StartAsync(
        PluginInstallation installation,
        CancellationToken cancellationToken = default)
    {
        var id = installation.Manifest.Id;
        var e = _entries.GetOrAdd(id, _ => new Entry { Installation = installation });

        // Durdurulmakta olan eklentinin kapanması beklenir.
        if (GetState(id) == PluginState.Stopping)
        {
            await StopAsync(id).ConfigureAwait(false);
        }

        // Continuations run asynchronously so that the loop, which completes this source, does not
        // go on to run the caller's continuation on its own thread while the entry lock or a set
        // state is still in progress.
        var first = new TaskCompletionSource<PluginStartResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (e)
        {
            // Stopping counts as busy. A StopAsync that has just started can leave the entry in
            // Stopping again after the wait above, and a second loop must never run beside the old
            // one.
            if (e.State is PluginState.Starting or PluginState.Running or PluginState.Restarting or PluginState.Stopping)
            {
                return new PluginStartResult(false, "EKLENTI_ZATEN_CALISIYOR");
            }

            // At most four database-slot plugins may be active at once, this one excluded.
            // Stopping ones still count because their process and connection are not released
            // until the loop ends. With four others active, the fifth start is refused.
            if (PluginLimits.UsesDatabaseSlot(installation.Manifest) && _entries.Values.Count(x => x != e
                && PluginLimits.UsesDatabaseSlot(x.Installation.Manifest)
                && x.State is PluginState.Running
                    or PluginState.Starting
                    or PluginState.Restarting
                    or PluginState.Stopping) >= 4)
            {
                return new PluginStartResult(false, "EKLENTI_COK_FAZLA_CALISAN");
            }

            e.Installation = installation;
            e.StopRequested = false;
            e.ReachedRunning = false;
            // An explicit start resets the crash history, so an earlier Failed plugin gets the
            // full restart allowance again.
            e.Crashes.Clear();
            // A fresh source is needed because StopAsync cancels the previous one, and a cancelled
            // token would end the new loop at once.
            e.Cancel = new CancellationTokenSource();
            e.State = PluginState.Starting;
            e.Loop = Task.Run(() => LoopAsync(e, first));
        }

        // Cancelling only abandons waiting for the first result. The loop keeps running, and the
        // plugin may still reach Running.
        using var reg = cancellationToken.Register(() => first.TrySetCanceled());
        return await first.Task.ConfigureAwait(false);
    }

    private async Task LoopAsync(Entry e, TaskCompletionSource<PluginStartResult> first)
    {
        while (true)
        {
            string? end;
            try
            {
                end = await RunOnceAsync(e, first).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                end = "EKLENTI_BEKLENMEYEN";
            }

            // A stop request wins over any exit reason, so a requested stop never counts as a
            // crash and never triggers a restart.
            if (e.StopRequested)
            {
                Set(e, PluginState.Stopped, end);
                first.TrySetResult(new PluginStartResult(false, end));
                return;
            }

            // Çalışma durumuna hiç ulaşmayan eklenti için yeniden başlatma denenmez.
            if (!e.ReachedRunning)
            {
                Set(e, PluginState.Failed, end);
                first.TrySetResult(new PluginStartResult(false, end));
                return;
            }

            var now = _options.Now();
            // Only crashes inside the window count. For example, with a ten-minute window, a crash
            // from eleven minutes ago is dropped before the new one is added.
            e.Crashes.RemoveAll(t => now - t > _options.RestartWindow);
            e.Crashes.Add(now);
            var count = e.Crashes.Count;
            // The check is strictly greater than, so with MaxRestarts = 3 the third crash in the
            // window still restarts and the fourth marks the plugin Failed.
            if (count > _options.MaxRestarts)
            {
                // Failed otomatik yeniden başlatmayı durdurur; kullanıcı
                // eklentiyi yine açıkça başlatabilir.
                Set(e, PluginState.Failed, "EKLENTI_CALISMA_DURDU");
                return;
            }

            Set(e, PluginState.Restarting, end);
            try
            {
                // The delay is cancellable so that StopAsync during the backoff ends the loop at
                // once instead of waiting it out.
                await Task.Delay(_options.Backoff(count), e.Cancel.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Set(e, PluginState.Stopped);
                break;
            }
        }
    }

    /// <summary>
    /// Bir hazırlan-aç-el sıkış döngüsü. Dönüş değeri çıkış nedenidir (bir
    /// <see cref="ProtocolErrors.TableV1"/> kodu veya KAPATILDI). El sıkışma
    /// başarılıysa oturumu çalıştırır ve oturum ya da süreç bitene kadar bekler.
    /// </summary>
    private async Task<string?> RunOnceAsync(Entry e, TaskCompletionSource<PluginStartResult> first)
    {
        var inst = e.Installation;
        var id = inst.Manifest.Id;
        Set(e, PluginState.Starting);

        var secret = PluginHandshake.NewSecret();
        // This gives 16 random bytes as 32 lowercase hex characters. It is a fresh id for every
        // attempt, so a restarted process cannot reuse an old session.
        var sessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

        PluginDbAccess? db = null;
        // A database is prepared only when the manifest's engine is the default value. In every
        // error case the attempt ends before any process is launched, so there is nothing to clean
        // up.
        if (inst.Manifest.Data.Engine == default)
        {
            try
            {
                db = await _database.PrepareAsync(id, inst.Manifest.Data.Schema, e.Cancel.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return "KAPATILDI";
            }
            catch (PluginLaunchException ex)
            {
                return ex.Code;
            }
            catch
            {
                return "EKLENTI_VERITABANI";
            }
        }

        PluginLaunch launch;
        try
        {
            launch = await _launcher.LaunchAsync(
                new PluginLaunchRequest(inst, sessionId, secret, "uygulama"), e.Cancel.Token).ConfigureAwait(false);
        }
        catch (PluginLaunchException ex)
        {
            return ex.Code;
        }
        catch (OperationCanceledException)
        {
            return "KAPATILDI";
        }
        catch
        {
            return "EKLENTI_KUM_HAVUZU";
        }

        var process = launch.Process;
        var session = new PluginSession(launch.Channel, new PluginSessionOptions(
            id, inst.Manifest.Version, inst.ManifestSha256, sessionId, secret, process.Pid,
            _broker, db, _options.OfficeId, _options.UserId, _options.Theme, _permissions.Granted(id), _log)
        {
            HandshakeTimeout = _options.HandshakeTimeout,
            HeartbeatInterval = _options.HeartbeatInterval,
            HeartbeatDeadline = _options.HeartbeatDeadline,
            Now = _options.Now,
        });
        session.StageChanged += stage => StageChanged?.Invoke(id, stage);

        e.Process = process;
        e.Session = session;
        // The session id stays hidden until the handshake succeeds, so ActiveSession never reports
        // an unverified session.
        e.SessionId = null;

        try
        {
            try
            {
                await session.HandshakeAsync(e.Cancel.Token).ConfigureAwait(false);
            }
            catch (PluginProtocolException pex)
            {
                return pex.Code;
            }
            catch (OperationCanceledException)
            {
                return "KAPATILDI";
            }

            e.SessionId = sessionId;
            e.ReachedRunning = true;
            Set(e, PluginState.Running);
            // Only the first successful attempt completes the start result. Later restarts call
            // TrySetResult on a source that is already completed, which has no effect.
            first.TrySetResult(new PluginStartResult(true, "OK"));

            var run = session.RunAsync(e.Cancel.Token);
            // Waiting on process exit is not cancelled, so a process that dies without closing its
            // channel still ends the attempt.
            var exit = process.WaitForExitAsync(CancellationToken.None);
            var end = await Task.WhenAny(run, exit).ConfigureAwait(false) == run
                ? await run.ConfigureAwait(false)
                : "EKLENTI_SUREC_CIKTI";
            // Whatever the session reported, an exit caused by StopAsync is recorded as KAPATILDI.
            if (e.StopRequested)
            {
                end = "KAPATILDI";
            }

            return end;
        }
        finally
        {
            // Önce oturum kesilir, süreç sonlandırılır ve eklentinin yetkileri
            // bırakılır; ardından oturum, süreç ve kanal serbest bırakılır.
            e.SessionId = null;
            session.Abort();
            // The kill comes before the broker release and the disposals, so the plugin cannot use
            // its capabilities after they are withdrawn.
            process.Kill();
            _broker.PluginStopped(id);
            await session.DisposeAsync().ConfigureAwait(false);
            await process.DisposeAsync().ConfigureAwait(false);
            e.Session = null;
            e.Process = null;
            await launch.Channel.DisposeAsync().ConfigureAwait(false);
        }
    }

    // === Durdurma ===

    public async Task StopAsync(string pluginId)
    {
        if (!_entries.TryGetValue(pluginId, out var e))
        {
            return;
        }

        Task? loop;
        lock (e)
        {
            if (e.State == PluginState.Stopped)
            {
                return;
            }

            // This is set under the lock so the loop sees it on its next check and ends in Stopped
            // instead of restarting.
            e.StopRequested = true; // yeniden başlatmasın
            loop = e.Loop;
            if (e.State == PluginState.Running)
            {
                Set(e, PluginState.Stopping);
            }
        }

        var s = e.Session;
        var p = e.Process;
        if (s is not null)
        {
            // The plugin is told it is closing before the grace wait, so it has the chance to exit
            // on its own.
            await s.AnnounceClosingAsync().ConfigureAwait(false);
        }

        if (p is not null)
        {
            try
            {
                using var grace = new CancellationTokenSource(_options.StopGrace);
                await p.WaitForExitAsync(grace.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // süre doldu; süreç döngü iptal edilince sonlandırılır
            }
        }

        // Cancelling after the grace period forces the process to be killed in RunOnceAsync's
        // finally block and aborts any backoff delay.
        e.Cancel.Cancel();
        if (loop is not null)
        {
            await loop.ConfigureAwait(false);
        }

        // The loop usually sets Stopped itself. This covers entries whose loop was already over,
        // such as Failed ones.
        if (e.State != PluginState.Stopped)
        {
            Set(e, PluginState.Stopped);
        }
    }

    /// <summary>Tüm eklentileri durdurur.</summary>
    public async Task StopAllAsync() => await Task.WhenAll(_entries.Keys.Select(StopAsync)).ConfigureAwait(false);

    /// <summary>
    /// Yalnız koşulu sağlayan eklentileri durdurur.
    /// </summary>
    public async Task StopWhereAsync(Func<PluginManifest, bool> where) =>
        await Task.WhenAll(_entries.Where(x => where(x.Value.Installation.Manifest)).Select(x => StopAsync(x.Key)))
            .ConfigureAwait(false);

    // Çalışan, başlayan ya da yeniden başlayan eklentilerden koşulu sağlayanlar.
    public IReadOnlyList<string> RunningWhere(Func<PluginManifest, bool> where) => _entries
        .Where(x => x.Value.State is PluginState.Running or PluginState.Starting or PluginState.Restarting
            && where(x.Value.Installation.Manifest))
        .Select(x => x.Key).ToArray();

    public async ValueTask DisposeAsync() => await StopAllAsync().ConfigureAwait(false);

    /// <summary>
    /// Bir eklentinin denetim kaydı: kurulumu, durumu, etkin oturumu ve
    /// süreci, çökme geçmişi ve denetim döngüsü.
    /// </summary>
    private sealed class Entry
    {
        public required PluginInstallation Installation;
        public PluginState State;
        public string? SessionId;
        public string? LastCode;
        public PluginSession? Session;
        public IPluginProcess? Process;
        public readonly List<DateTimeOffset> Crashes = [];
        public CancellationTokenSource Cancel = new();
        public bool StopRequested;
        public bool ReachedRunning;
        public Task? Loop;
    }
}

/// <summary>
/// Beyanname haftasında (Türkiye tarihine göre ayın 20–26. günleri)
/// otomatik güncellemeler ve bileşen güncellemeleri yapılmaz; bu haftada
/// yalnız belirli durumdaki eklentiler otomatik güncellenebilir.
/// </summary>
public static class PluginUpdateWindow
{
    public const int FirstDay = 20;
    public const int LastDay = 26;
    public static bool IsDeclarationWeek(DateTimeOffset now)
    {
        var day = RegisterRules.TurkeyDate(now).Day;
        return day >= FirstDay && day <= LastDay;
    }
    /// <summary>
    /// Plugins that need an update (UpdateRequired) or are closed by a revocation (Closed) can
    /// still be updated automatically during declaration week.
    /// Everything else waits until after the 26th by Turkey date.
    /// </summary>
    public static bool AllowsAutomatic(DateTimeOffset now, PluginStanding installed) =>
        !IsDeclarationWeek(now) || installed is PluginStanding.UpdateRequired or PluginStanding.Closed;
    public static bool AllowsComponentUpdate(DateTimeOffset now) => !IsDeclarationWeek(now);
}
