/*
 * Runs the host side of one plugin process's channel over a single stream. HandshakeAsync must
 * finish first: it sends a random nonce, checks the reply's pid and HMAC, sends session data (and
 * database credentials when present), and waits for the ready frame. Only then does RunAsync start
 * a read loop and a heartbeat loop, which run until the stream ends, the heartbeat deadline
 * passes, a fatal frame arrives or recoverable faults pile up too fast. Host requests are tracked
 * by id in _pending until a matching reply arrives. Stage reports update state under _stageGate
 * and wake WaitHealthyAsync, and Closed completes when the run ends or the session is disposed.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Ana süreç tarafı bir eklenti süreci oturumu: çocuğun (ucun) kuruluş el
/// sıkışmasını yürütür, tüm gelen iletileri (gönderici=eklenti) sıkı doğrular,
/// isteklere korelasyon kimliğiyle vekalet eder (eşzamansız), yetenek
/// çağrılarını aracıya verir, nabız gözetimi yapar.
/// </summary>
public sealed class PluginSession : IAsyncDisposable, IPluginApiChannel
{
    // Aşama bilgisi için özel kilit nesnesi; olay kilit bırakılınca yayımlanır.
    private readonly object _stageGate = new();
    /// <summary>
    /// The stream carries both directions: handshake reads go through ReadStrictAsync, later reads
    /// through ReadLoopAsync, and every write through SendAsync.
    /// </summary>
    private readonly Stream _channel;
    private readonly PluginSessionOptions _options;
    /// <summary>
    /// One permit, so that frames from request senders, the heartbeat and capability replies never
    /// interleave on the stream.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Every incoming sequence number passes through this guard, both during the handshake and
    /// during the run; a rejection ends either one.
    /// </summary>
    private readonly PluginSequenceGuard _incoming = new();
    /// <summary>
    /// Each entry is removed exactly once, by Complete or by SendRequestAsync's finally block,
    /// whichever calls TryRemove first; that single removal also subtracts the body size from
    /// _inFlightBytes.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<PluginResponse>> _pending = new();
    // Bekleyen isteklerin gövde boyutları; toplamları `_inFlightBytes` içinde tutulur.
    private readonly ConcurrentDictionary<long, long> _sizes = new();
    private long _inFlightBytes;
    /// <summary>
    /// Timestamps of tolerated faults, touched only by Strike on the read loop.
    /// </summary>
    private readonly Queue<DateTimeOffset> _strikes = new();
    /// <summary>
    /// Cancelled by the heartbeat watchdog or by Abort; RunAsync links it into its token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource _closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _outgoing;
    private long _requestId;
    /// <summary>
    /// UTC ticks of the last accepted incoming frame of any type, read and written with Interlocked
    /// because the heartbeat loop reads it from another task.
    /// </summary>
    private long _lastBeatTicks;
    /// <summary>
    /// Set only after the full handshake succeeds; RunAsync refuses to start otherwise.
    /// </summary>
    private bool _ready;
    private volatile bool _busy;
    private string? _lastStage;
    private string? _lastStageCode;
    // `depo-aciliyor`, `hazir` ya da `is` aşamasından sonra veri açılmış
    // sayılır; bundan önce gelen `durdu` sağlık beklemesini kodla bitirir.
    private bool _dataOpened;
    /// <summary>
    /// Stays 0 until the first stage report, and WaitHealthyAsync treats 0 as "no report yet".
    /// </summary>
    private long _lastStageTicks;
    /// <summary>
    /// Replaced on every stage report. Waiters capture the current instance under the lock, so one
    /// report wakes everyone who was waiting before it.
    /// </summary>
    private TaskCompletionSource _stageSignal =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public PluginSession(Stream channel, PluginSessionOptions options)
    {
        _channel = channel;
        _options = options;
        // Seeding the heartbeat clock here makes the deadline count from construction rather than
        // from the epoch.
        _lastBeatTicks = options.Now().UtcTicks;
    }

    /// <summary>Kuruluş el sıkışması sonucu (bağlanınca dolar).</summary>
    public int? ApiVersion { get; private set; }
    public int? SchemaVersion { get; private set; }
    public string? LastStage { get { lock (_stageGate) return _lastStage; } }
    public string? LastStageCode { get { lock (_stageGate) return _lastStageCode; } }

    /// <summary>Eklentinin aşama bildirimiyle son ilettiği meşguliyet durumu.</summary>
    public bool Busy => _busy;

    public event Action<string>? StageChanged;

    public System.Threading.Tasks.Task Closed => _closed.Task;
    /// <summary>
    /// Accepts 1 to 48 characters that start with an ASCII capital and then hold only capitals,
    /// digits or underscores: "DB_2" passes, while "2DB" and "db" fail.
    /// </summary>
    private static bool IsCode(string? code) =>
        code is { Length: > 0 and <= 48 } && code[0] >= 'A' && code[0] <= 'Z'
        && code.All(c => c is (>= 'A' and <= 'Z') or '_' or (>= '0' and <= '9'));

    private void OnStage(PluginMessage m)
    {
        var stage = m.Str("ad");
        var code = m.Str("kod");
        TaskCompletionSource signal;
        lock (_stageGate)
        {
            var changed = stage != _lastStage;
            _lastStage = stage;
            // A code is kept only with a durdu stage and only when it has the shape IsCode
            // accepts; any other stage clears it.
            _lastStageCode = stage == "durdu" && IsCode(code) ? code : null;
            if (stage is "depo-aciliyor" or "hazir" or "is")
                _dataOpened = true;
            // The busy flag changes only when mesgul is a JSON boolean; a missing or non-boolean
            // value leaves the previous state in place.
            if (m.Fields.TryGetValue("mesgul", out var b) &&
                b.ValueKind is JsonValueKind.True or JsonValueKind.False)
                _busy = b.GetBoolean();
            _lastStageTicks = _options.Now().UtcTicks;
            // The current signal is captured and a fresh one installed inside the lock, so a
            // waiter cannot miss this report or latch onto a stale one.
            signal = _stageSignal;
            _stageSignal = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Logs only on a stage change or when a durdu code is present, so repeated identical
            // reports stay quiet.
            if (changed || _lastStageCode is not null)
                _options.Log.Write(DiagnosticLevel.Info, $"eklenti:{_options.PluginId}",
                    $"EKLENTI_ASAMA {stage}{(_lastStageCode is null ? "" : " " + _lastStageCode)}");
        }
        signal.TrySetResult();
        StageChanged?.Invoke(stage!);
    }

    /// <summary>
    /// Eklentinin veriyi açmasını bekler. `null` döner = veri açıldı; `durdu`
    /// gelirse onun kodu, süreç çıkarsa ya da `silence` süresince yeni aşama
    /// gelmezse hata kodu döner. Her aşama bildirimi süreyi yeniler.
    /// `cancellationToken` beklemeyi keser.
    /// </summary>
    public async Task<string?> WaitHealthyAsync(TimeSpan silence, CancellationToken cancellationToken)
    {
        // Silence is measured from the later of the call time and the last stage report.
        var began = _options.Now();
        while (true)
        {
            Task signal;
            DateTimeOffset mark;
            lock (_stageGate)
            {
                // _dataOpened is never cleared, so once any data stage has been seen this returns
                // null even if the latest stage is durdu.
                if (_dataOpened) return null;
                if (_lastStage == "durdu") return _lastStageCode ?? "EKLENTI_SAGLIK_DURDU";
                signal = _stageSignal.Task;
                var beat = new DateTimeOffset(_lastStageTicks, TimeSpan.Zero);
                // Example: with silence 10 s, a call at t=0 and a stage report at t=4, mark is 4
                // and the timeout falls at t=14 unless another report arrives.
                mark = _lastStageTicks != 0 && beat > began ? beat : began;
            }
            // Veri açılmadan ölen çocuk için süresiz beklenmez.
            if (_closed.Task.IsCompleted) return "EKLENTI_SUREC_CIKTI";
            var remaining = mark + silence - _options.Now();
            if (remaining <= TimeSpan.Zero) return "EKLENTI_SAGLIK_ZAMAN_ASIMI";
            // Each pass uses a fresh linked source and cancels it after WhenAny, so a losing
            // delay's timer does not linger. WhenAny never throws, and the loop re-checks the
            // state.
            using var tick = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var delay = Task.Delay(remaining, tick.Token);
            await Task.WhenAny(signal, _closed.Task, delay).ConfigureAwait(false);
            tick.Cancel();
            // İPTAL açılmış sayılmaz (sonsuza dek bekleme KESİLİR).
            cancellationToken.ThrowIfCancellationRequested();
        }
    }

    /// <summary>
    /// The field JSON is parsed and each element cloned before the lock is taken, because the
    /// document is disposed. The sequence number is drawn inside the lock, so numbers on the wire
    /// rise in write order.
    /// </summary>
    private async Task SendAsync(string type, string fieldsJson, byte[]? body, CancellationToken ct)
    {
        var f = new Dictionary<string, JsonElement>();
        using (var doc = JsonDocument.Parse(fieldsJson))
        {
            foreach (var p in doc.RootElement.EnumerateObject()) f[p.Name] = p.Value.Clone();
        }
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var seq = Interlocked.Increment(ref _outgoing);
            await PluginFrameCodec.WriteAsync(
                _channel, new PluginMessage(type, seq, f, body ?? PluginMessage.NoBody), ct).ConfigureAwait(false);
        }
        finally { _writeLock.Release(); }
    }

    /// <summary>
    /// Anonymous objects are serialized with default settings, so property names such as
    /// eklenti_surumu go out exactly as written.
    /// </summary>
    private Task SendAsync(string type, object fields, byte[]? body, CancellationToken ct)
        => SendAsync(type, JsonSerializer.Serialize(fields), body, ct);

    /// <summary>
    /// Used only during the handshake, where nothing is tolerated. Codec errors are rewrapped as
    /// non-recoverable EKLENTI_EL_SIKISMA carrying the inner code, and end of stream, a wrong type
    /// or a rejected sequence number also fail.
    /// </summary>
    private async Task<PluginMessage> ReadStrictAsync(string expectedType, CancellationToken ct)
    {
        PluginMessage? m;
        try
        {
            m = await PluginFrameCodec.ReadAsync(_channel, PluginSender.Plugin, ct).ConfigureAwait(false);
        }
        catch (PluginProtocolException ex)
        {
            throw new PluginProtocolException("EKLENTI_EL_SIKISMA", ex.Code, false);
        }
        if (m is null || m.Type != expectedType || !_incoming.Accept(m.Seq))
            throw new PluginProtocolException("EKLENTI_EL_SIKISMA",
                m is null ? "kapandi" : "beklenmeyen " + m.Type, false);
        return m;
    }

    public async Task HandshakeAsync(CancellationToken cancellationToken)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One timeout covers the whole four-frame exchange, not each step.
        cts.CancelAfter(_options.HandshakeTimeout);
        try
        {
            byte[] nonce = PluginHandshake.NewNonce();
            await SendAsync("merhaba", new
            {
                surum = 1,
                cagri = Convert.ToBase64String(nonce),
                eklenti = _options.PluginId,
                eklenti_surumu = _options.Version,
            }, null, cts.Token).ConfigureAwait(false);

            var hello = await ReadStrictAsync("merhaba_yanit", cts.Token).ConfigureAwait(false);
            byte[] hmac;
            // A missing hmac field becomes an empty string, which decodes to an empty array and is
            // still passed to Verify.
            try { hmac = Convert.FromBase64String(hello.Str("hmac") ?? ""); }
            catch (FormatException) { throw new PluginProtocolException("EKLENTI_EL_SIKISMA", "hmac biçimi", false); }
            var pid = hello.Int("pid");
            // The reported pid must equal ExpectedPid, and the HMAC is checked over the secret,
            // the nonce, the plugin id, the version, the manifest hash and that pid.
            if (pid is null || pid != _options.ExpectedPid ||
                !PluginHandshake.Verify(_options.Secret, nonce, _options.PluginId,
                    _options.Version, _options.ManifestSha256, (int)pid.Value, hmac))
            {
                throw new PluginProtocolException("EKLENTI_EL_SIKISMA", "hmac", false);
            }

            var db = _options.Db;
            // Two shapes are used so that the voritabani object, which carries the password, is
            // absent entirely when Db is null.
            object accept = db is null
                ? new
                {
                    oturum = _options.SessionId,
                    subeler = new { ofis = _options.OfficeId, kullanici = _options.UserId },
                    tema = _options.Theme,
                    eklenti_izinleri = _options.Permissions,
                }
                : new
                {
                    oturum = _options.SessionId,
                    voritabani = new
                    {
                        soket_dizini = db.SocketDirectory, port = db.Port,
                        veritabani = db.Database, rol = db.Role, sifre = db.Password,
                    },
                    subeler = new { ofis = _options.OfficeId, kullanici = _options.UserId },
                    tema = _options.Theme,
                    eklenti_izinleri = _options.Permissions,
                };
            await SendAsync("kabul", accept, null, cts.Token).ConfigureAwait(false);

            var ready = await ReadStrictAsync("hazir", cts.Token).ConfigureAwait(false);
            // Either value stays null when the plugin omits its field.
            ApiVersion = (int?)ready.Int("api_surumu");
            SchemaVersion = (int?)ready.Int("saglik");
            _ready = true;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new PluginProtocolException("EKLENTI_EL_SIKISMA", "zaman asimi", false);
        }
        catch (IOException)
        {
            throw new PluginProtocolException("EKLENTI_EL_SIKISMA", "kanal", false);
        }
    }

    /// <summary>
    /// Returns the ending reason, such as EOF, KAPATILDI, EKLENTI_NABIZ, EKLENTI_KANAL_SIRA or a
    /// codec code.
    /// </summary>
    public async Task<string> RunAsync(CancellationToken cancellationToken)
    {
        if (!_ready) throw new InvalidOperationException("handshake first");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        var ct = linked.Token;
        var beat = BeatAsync(ct);
        string reason;
        try { reason = await ReadLoopAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { reason = _stop.IsCancellationRequested && !cancellationToken.IsCancellationRequested ? _deadReason ?? "KAPATILDI" : "KAPATILDI"; }
        catch (IOException) { reason = "EOF"; }
        // Stops the heartbeat and awaits it, ignoring its outcome. Pending request waiters are
        // then cancelled, so blocked SendRequestAsync callers see a cancellation.
        linked.Cancel();
        try { await beat.ConfigureAwait(false); } catch { }
        foreach (var waiter in _pending.Values) waiter.TrySetCanceled();
        // Süreç / kanal bitti: meşgul bayrağı düşer; sağlık bekleyeni
        // (WaitHealthyAsync) de uyanır.
        _busy = false;
        _closed.TrySetResult();
        // _deadReason wins, so a heartbeat expiry is reported as EKLENTI_NABIZ even if the read
        // loop ended with something else.
        return _deadReason ?? reason;
    }

    /// <summary>
    /// On each interval it checks the time since the last incoming frame. Past the deadline it
    /// records the reason and cancels _stop; otherwise it sends nabiz. A silent plugin is therefore
    /// caught within one interval after the deadline.
    /// </summary>
    private async Task BeatAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(_options.HeartbeatInterval, ct).ConfigureAwait(false);
                if (_options.Now() - new DateTimeOffset(
                        Interlocked.Read(ref _lastBeatTicks), TimeSpan.Zero)
                    > _options.HeartbeatDeadline)
                {
                    // Set before the cancel so that RunAsync's catch already sees it.
                    _deadReason = "EKLENTI_NABIZ";
                    _stop.Cancel();
                    return;
                }
                await SendAsync("nabiz", "{}", null, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
    }

    private string? _deadReason;

    private async Task<string> ReadLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            PluginMessage? m;
            try { m = await PluginFrameCodec.ReadAsync(_channel, PluginSender.Plugin, ct).ConfigureAwait(false); }
            catch (PluginProtocolException ex)
            {
                // Kurtarılabilir hatalar pencere içinde sınırlı sayıda hoş görülür.
                _options.Log.Write(DiagnosticLevel.Warning, $"eklenti:{_options.PluginId}", ex.Code);
                // Non-recoverable errors end the session at once. Recoverable ones count a strike,
                // and the run ends once Strike reports the limit reached.
                if (!ex.Recoverable || !Strike())
                {
                    return ex.Code;
                }
                continue;
            }
            if (m is null) return "EOF";
            // A sequence violation ends the session immediately, with no strike.
            if (!_incoming.Accept(m.Seq))
            {
                _options.Log.Write(DiagnosticLevel.Warning, $"eklenti:{_options.PluginId}", "EKLENTI_KANAL_SIRA");
                return "EKLENTI_KANAL_SIRA";
            }
            // Any accepted frame refreshes the heartbeat clock, including unknown types.
            System.Threading.Interlocked.Exchange(ref _lastBeatTicks, _options.Now().UtcTicks);
            switch (m.Type)
            {
                case "gunluk":
                    _options.Log.Write(DiagnosticLevel.Info, $"eklenti:{_options.PluginId}",
                        FormatLog(m));
                    break;
                case "yanit":
                    Complete(m);
                    break;
                case "yetenek":
                    // Capability calls run off the loop so a slow broker cannot stall reads; the
                    // loop token is passed to the handler instead.
                    _ = Task.Run(() => CapabilityAsync(m, ct), CancellationToken.None);
                    break;
                case "asama":
                    // An unknown stage name counts as a strike and never reaches OnStage.
                    if (!PluginMessages.StageNames.Contains(m.Str("ad") ?? ""))
                    {
                        _options.Log.Write(DiagnosticLevel.Warning, $"eklenti:{_options.PluginId}", "EKLENTI_KANAL_SEMA");
                        if (!Strike()) return "EKLENTI_KANAL_SEMA";
                        break;
                    }
                    OnStage(m);
                    break;
                case "nabiz":
                    break;
                default:
                    _options.Log.Write(DiagnosticLevel.Warning, $"eklenti:{_options.PluginId}", "EKLENTI_KANAL_SEMA");
                    if (!Strike()) return "EKLENTI_KANAL_SEMA";
                    break;
            }
        }
        return "KAPATILDI";
    }

    /// <summary>
    /// Records now, drops entries older than the window, and returns true while the count stays
    /// below MaxStrikes. With 3 and 60 s, strikes at t=0 and t=10 are tolerated and a third at t=20
    /// returns false. If the third came at t=75, both older entries are dropped and the count is 1.
    /// </summary>
    private bool Strike()
    {
        var aramaNoktasi = _options.Now();
        _strikes.Enqueue(aramaNoktasi);
        while (_strikes.Count > 0 && aramaNoktasi - _strikes.Peek() > _options.StrikeWindow)
            _strikes.Dequeue();
        return _strikes.Count < _options.MaxStrikes;
    }

    /// <summary>
    /// Example: kod "X" with alanlar {"n":2} yields "X n=2".
    /// </summary>
    private static string FormatLog(PluginMessage m)
    {
        var code = m.Str("kod") ?? "";
        if (m.Fields.TryGetValue("alanlar", out var a))
        {
            foreach (var p in a.EnumerateObject())
                code += " " + p.Name + "=" + p.Value.ToString();
        }
        return code;
    }

    /// <summary>
    /// Missing fields default to id 0 and empty strings. Broker exceptions other than cancellation
    /// become a YETENEK_HATA failure, while cancellation sends no reply at all.
    /// </summary>
    private async Task CapabilityAsync(PluginMessage m, CancellationToken ct)
    {
        var id = m.Int("id") ?? 0;
        CapabilityOutcome outcome;
        try
        {
            outcome = await _options.Broker.HandleAsync(new CapabilityCall(
                _options.PluginId, _options.SessionId, id, m.Str("izin") ?? "", m.Str("islem") ?? "",
                m.Fields.TryGetValue("parametreler", out var p) ? p : default,
                m.Str("eylem_jetonu"), m.Body), ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { return; }
        catch (Exception) { outcome = CapabilityOutcome.Fail("YETENEK_HATA"); }
        try
        {
            // The reply echoes the id; kod and sonuc are added only when present.
            var fields = new Dictionary<string, object?> { ["id"] = id, ["durum"] = outcome.Status };
            if (outcome.Code is not null) fields["kod"] = outcome.Code;
            if (outcome.Result is { } r) fields["sonuc"] = r;
            await SendAsync("yetenek_yanit", fields, outcome.Body, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException or PluginProtocolException)
        {
        }
    }

    private void Complete(PluginMessage m)
    {
        // A missing id becomes -1 and matches no request, and an unknown id is ignored. A missing
        // durum defaults to 500.
        var id = m.Int("id") ?? -1;
        if (_pending.TryRemove(id, out var tcs))
        {
            Interlocked.Add(ref _inFlightBytes, -(_sizes.TryGetValue(id, out var s) ? s : 0));
            _sizes.TryRemove(id, out _);
            tcs.TrySetResult(new PluginResponse(
                (int)(m.Int("durum") ?? 500),
                m.Fields.TryGetValue("basliklar", out var headers) ? headers : default,
                m.Body));
        }
    }

    public Task<PluginResponse> SendRequestAsync(
        string method, string path, byte[]? body, CancellationToken cancellationToken)
        => SendRequestAsync(method, path, new Dictionary<string, string>(), body, cancellationToken);

    /// <summary>Ana süreçten eklentiye bir İSTEK (yanıt beklenir, kimlikle eşlenir).</summary>
    public async Task<PluginResponse> SendRequestAsync(
        string method, string path, IReadOnlyDictionary<string, string> headers,
        byte[]? body, CancellationToken cancellationToken)
    {
        var size = body?.Length ?? 0;
        // Allows at most 16 pending requests and a body total of at most 32 << 20 = 33,554,432
        // bytes. Example: 30 MiB in flight plus a 3 MiB body is rejected with a recoverable
        // exception.
        if (_pending.Count >= 16 || Interlocked.Read(ref _inFlightBytes) + size > (long)(32 << 20))
            throw new PluginProtocolException("EKLENTI_KANAL_COK_BUYUK", "uctaki istek", true);
        var id = Interlocked.Increment(ref _requestId);
        var tcs = new TaskCompletionSource<PluginResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request is registered before sending so that a fast reply already finds it.
        _pending[id] = tcs;
        _sizes[id] = size;
        Interlocked.Add(ref _inFlightBytes, size);
        try
        {
            await SendAsync("istek",
                headers.Count == 0
                    ? new { id, yontem = method, yol = path }
                    : new { id, yontem = method, yol = path, basliklar = headers },
                body, cancellationToken).ConfigureAwait(false);
            // Registered after the send; a cancellation during the send surfaces from SendAsync
            // instead.
            using var reg = cancellationToken.Register(() => tcs.TrySetCanceled());
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            if (_pending.TryRemove(id, out _))
            {
                Interlocked.Add(ref _inFlightBytes, -(_sizes.TryGetValue(id, out var s) ? s : 0));
                _sizes.TryRemove(id, out _);
            }
        }
    }

    /// <summary>
    /// Fire-and-forget event frame; no id or reply is tracked.
    /// </summary>
    public Task SendEventAsync(string name, object? data, CancellationToken cancellationToken)
        => SendAsync("olay",
            data is null ? new { ad = name } : new { ad = name, veri = data },
            null, cancellationToken);

    /// <summary>Temiz çıkışta ana süreç eklentiye kapanmasını duyurur (yanıt beklenmez, kısa süre sınırıyla).</summary>
    public async Task AnnounceClosingAsync()
    {
        try
        {
            // Caps the announcement at 2 seconds, and send failures are swallowed.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await SendEventAsync("kapaniyor", null, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>Oturumu hemen durdurur.</summary>
    public void Abort()
    {
        // Only cancels _stop, which the running RunAsync observes through its linked token.
        try { _stop.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Completes Closed and cancels pending waiters directly, so awaiters are released even if
    /// RunAsync never ran.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Abort();
        _busy = false;
        _closed.TrySetResult();
        foreach (var waiter in _pending.Values) waiter.TrySetCanceled();
        return ValueTask.CompletedTask;
    }
}
