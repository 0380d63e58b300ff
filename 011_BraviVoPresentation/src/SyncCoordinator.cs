/*
 * Builds the state of every sync task and runs its actions. State is taken from a store of task
 * records, progress files and per-pair reports, and from a platform host that handles worker
 * processes, cloud detection, consent dialogs and the scheduler. Task summaries are never cached:
 * Tasks, Find, Start, Cancel, TrayState and WaitingCount all rebuild them from disk, so each call
 * sees the latest progress. Save and Reconsent go through one consent walk over each pair's
 * written roots before they persist a record and update the host schedule. Poll keeps an in-memory
 * set of finished runs it has already seen, so each completed run raises at most one notice per
 * instance. A failed worker can leave a task id in a handoff file that a later app instance takes
 * once.
 */
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;

namespace BraviVo.Presentation;

/// <summary>
/// Eşitleme görevlerinin uygulama çekirdeği: görev listesi özeti, kaydet/başlat/iptal,
/// ayarlar, aydınlatma ve arka plan izlemesi. Platform parçaları
/// (<see cref="ISyncSystem"/>) enjekte edilir.
/// </summary>
public sealed class SyncCoordinator
{
    /// <summary>
    /// The clock defaults to UTC now. Injecting it controls Now, which feeds the next-run labels
    /// and the timestamp stored on new consents.
    /// </summary>
    public SyncCoordinator(EsitlemeDeposu store, ISyncSystem system, Func<DateTimeOffset>? clock = null)
    {
        Store = store;
        Host = system;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public EsitlemeDeposu Store { get; }
    public ISyncSystem Host { get; }
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Invokes the clock on every read, so two reads within one method can return different
    /// instants.
    /// </summary>
    public DateTimeOffset Now => _clock();

    /// <summary>Zamanlama hesaplarının yerel bölgesi (<see cref="SyncSchedule"/>).</summary>
    public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;

    /// <summary>Bitmiş çalışmaların bildirimlerini tekilleştirir: <see cref="Poll"/>.</summary>
    private bool _primed;
    /// <summary>
    /// Each key pairs a task id with the UTC ticks of its run start, so a new run of the same task
    /// gets a new key. Entries are only ever added.
    /// </summary>
    private readonly HashSet<(Guid Task, long Started)> _seen = [];

    /// <summary>
    /// Read from the store on every access, so a caller that needs one consistent snapshot should
    /// keep the returned value.
    /// </summary>
    public EsitlemeAyarlari Settings => Store.Ayarlar.Oku().Ayarlar;
    public bool IntroNeeded => Settings.AydinlatmaGerekli("1.0");

    public void MarkIntroRead() => Store.Ayarlar.AydinlatmaOkunduIsaretle("1.0");

    /// <summary>Ayarları günceller; geçerliyse kaydeder ve <c>true</c> döndürür.</summary>
    public bool ChangeSettings(Func<EsitlemeAyarlari, EsitlemeAyarlari> change)
    {
        // The delegate receives freshly read settings. If Dogrula reports any problem, nothing is
        // written and the stored settings stay as they were.
        var next = change(Settings);
        if (next.Dogrula().Count > 0) return false;
        Store.Ayarlar.Kaydet(next);
        return true;
    }

    // --------------------------------------------------------------- liste

    public IReadOnlyList<SyncTaskInfo> Tasks()
    {
        var settings = Settings;
        // Settings are read once here and shared by every Describe call in this pass.
        var listed = Store.Gorevler.Listele();
        var result = new List<SyncTaskInfo>();
        foreach (var loaded in listed.Gorevler) result.Add(Describe(loaded, settings));
        return result;
    }

    /// <summary>
    /// Rebuilds the whole task list to find one entry. Returns null when no record has the id.
    /// </summary>
    public SyncTaskInfo? Find(Guid id)
        => Tasks().FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Derives one task's display state from its validity codes, its live progress file and the
    /// latest report of each pair.
    /// </summary>
    private SyncTaskInfo Describe(YuklenenGorev loaded, EsitlemeAyarlari settings)
    {
        var record = loaded.Kayit;
        var task = record.Gorev;
        var progress = SafeProgress(task.Id);

        // Canlı görev: kayıtlı başlangıç zamanıyla sınanan süreç hâlâ yaşıyor.
        bool isNonResponsive = progress is { Bitti: false } && Store.Ilerleme.YanitVermiyor(progress);
        // Worker liveness is only queried for unfinished runs whose progress has stopped
        // responding. The process number is checked together with the recorded start time.
        bool isAlive = isNonResponsive && Host.WorkerAlive(progress!.SurecNo, progress.Baslangic);
        // A responsive unfinished run counts as running. An unresponsive one still counts only
        // while its worker lives and it is in the Sirada phase, which is shown as queued behind
        // another sync.
        bool isRunning = progress is { Bitti: false } && (!isNonResponsive || (isAlive && progress.Evre == CalismaEvresi.Sirada));
        // A live worker past the Sirada phase whose progress has stopped responding is shown as
        // unresponsive; Cancel relies on this state to end the process.
        bool isStopping = isAlive && progress!.Evre != CalismaEvresi.Sirada;
        // Interrupted means the progress stopped responding, its worker is gone, it was past the
        // Sirada phase and it was not a preview. An unfinished, unresponsive preview with a dead
        // worker sets none of the four flags and falls through to the later branches.
        bool isInterrupted = isNonResponsive && !isAlive
            && progress!.Evre != CalismaEvresi.Sirada && !progress.Onizleme;

        // Son çalışma: öncelik raporlardan derlenen bildirim, sonra bitmiş ilerleme bildirimi.
        var (reports, orphan) = LastRun(task);
        // A notice built from reports wins. Without reports, the notice stored in a finished,
        // non-preview progress file is used instead.
        var last = orphan ?? (progress is { Bitti: true, Onizleme: false } ? progress.Bildirim : null);

        // Both sums run over the latest report of each pair only. A report with no Bulut part adds
        // 0 questions.
        int waiting = reports.Sum(r => r.Sayilar.Ertelenen);
        int consent = reports.Sum(r => r.Bulut?.Sorulacak ?? 0);

        // The branches below are tried in order, and the first match wins: invalid definition,
        // running or queued, unresponsive, interrupted, failed with a result code, then the last
        // notice. In the notice branch Kirmizi outranks Hata, which outranks Ertelenen. For
        // example, Hata 2 with Ertelenen 5 gives Warning "2 dosyada hata".
        var state = SyncTaskState.Idle;
        string stateText = "Henüz çalışmadı";

        if (!loaded.Gecerli)
        {
            // Among invalid tasks, only the ESIT_ONAY_GEREKLI code is shown as ConsentNeeded. Any
            // other code is shown as Invalid, even when the task is running.
            state = loaded.Kodlar.Contains("ESIT_ONAY_GEREKLI")
                ? SyncTaskState.ConsentNeeded : SyncTaskState.Invalid;
            stateText = state == SyncTaskState.ConsentNeeded
                ? EsitKodlari.Aciklama("ESIT_ONAY_GEREKLI")
                : "Görev tanımı geçerli değil; Düzelt ile açıp denetleyin.";
        }
        else if (isRunning)
        {
            state = progress!.Evre == CalismaEvresi.Sirada ? SyncTaskState.Queued : SyncTaskState.Running;
            stateText = state == SyncTaskState.Queued
                ? "Sırada: başka bir eşitleme çalışıyor."
                : SyncTexts.RunningText(progress.BitenDosya, progress.ToplamDosya);
        }
        else if (isStopping)
        {
            state = SyncTaskState.Unresponsive;
            stateText = "Yanıt vermiyor; Durdur ile sonlandırabilirsiniz.";
        }
        else if (isInterrupted)
        {
            state = SyncTaskState.Interrupted;
            stateText = "Çalışma yarıda kaldı; sonraki çalışma kaldığı yerden sürer.";
        }
        else if (progress is { Bitti: true, Onizleme: false } && !string.IsNullOrEmpty(progress.SonucKodu))
        {
            state = SyncTaskState.Failed;
            stateText = EsitKodlari.Aciklama(progress.SonucKodu!);
        }
        else if (last is not null)
        {
            (state, stateText) = last switch
            {
                { Kirmizi: true } => (SyncTaskState.Red, "Olağan dışı değişiklik"),
                { Hata: > 0 } => (SyncTaskState.Warning, $"{last.Hata} dosyada hata"),
                { Ertelenen: > 0 } => (SyncTaskState.Warning, $"{last.Ertelenen} dosya sonraya kaldı"),
                _ => (SyncTaskState.Done, "Başarılı"),
            };
        }

        // LastRunText uses the latest Bitis across the pairs' reports. With no reports it reads
        // "Henüz çalışmadı", even when a finished progress file supplied a notice.
        return new SyncTaskInfo(
            record, loaded.Kodlar, state, stateText,
            LastRunText: reports.Count == 0 ? "Henüz çalışmadı"
                : DisplayTime.Format(reports.Max(r => r.Bitis)) + (last is null ? "" : " · " + last.Metin),
            NextRunText: NextRunText(record),
            Progress: progress,
            LastNotice: last,
            Deferred: waiting,
            CloudQuestions: consent);
    }

    /// <summary>İlerleme dosyası okunamazsa <c>null</c> döner.</summary>
    private IlerlemeKaydi? SafeProgress(Guid id)
    {
        // Only I/O, access and store errors become null, and callers treat null as "no progress".
        // Any other exception propagates.
        try { return Store.Ilerleme.Oku(id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DepoHatasi) { return null; }
    }

    // --------------------------------------------------------------- geçmiş ve zamanlama özeti

    /// <summary>Görevin diskteki raporlarından, her çift için en yenisini okur.</summary>
    public (IReadOnlyList<CalismaRaporu> Reports, CalismaBildirimi? Notice) LastRun(EsitlemeGorevi task)
    {
        var reports = LastReports(task);
        // The notice is built from all the latest reports together. It is null only when no pair
        // has a readable report.
        return (reports, reports.Count == 0 ? null : CalismaBildirimi.Olustur(reports));
    }

    public IReadOnlyList<CalismaRaporu> LastReports(EsitlemeGorevi task)
    {
        try
        {
            // For each pair in the task, takes the header with the latest Bitis. Pairs without a
            // header, or whose report reads as null, are skipped. Any I/O or store error drops
            // every report and returns an empty list.
            var items = Store.Raporlar.Listele(task.Id);
            var reports = new List<CalismaRaporu>();
            foreach (var pair in task.Ciftler)
            {
                var latest = items.Where(h => h.Baslik.CiftId == pair.Id).OrderByDescending(h => h.Baslik.Bitis).FirstOrDefault();
                if (latest is null) continue;
                var report = Store.Raporlar.Oku(task.Id, latest.DosyaAdi);
                if (report is not null) reports.Add(report);
            }
            return reports;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or DepoHatasi)
        {
            return Array.Empty<CalismaRaporu>();
        }
    }

    public string NextRunText(GorevKaydi record)
    {
        var task = record.Gorev;
        // The paused flag is ignored for manual tasks, which still show "Elle başlatılır".
        if (record.Duraklatildi && task.Zamanlama.Tur != ZamanlamaTuru.Elle) return "Zamanlama duraklatıldı";
        var next = SyncSchedule.Next(task.Zamanlama, Now, Zone);
        if (next is null)
            return task.Zamanlama.Tur == ZamanlamaTuru.Elle ? "Elle başlatılır" : SyncTexts.ScheduleSummary(task.Zamanlama);
        // Today is taken in Zone, and the next run's calendar date is compared with it. A run due
        // the day after reads, for example, "yarın 07:30"; later days get a Turkish-culture
        // dd.MM.yyyy date.
        var today = TimeZoneInfo.ConvertTime(Now, Zone).Date;
        string day = next.Value.Date == today ? "bugün"
            : next.Value.Date == today.AddDays(1) ? "yarın"
            : next.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        // The escaped colon is written literally, rather than being replaced by the culture's time
        // separator.
        return $"{day} {next.Value:HH\\:mm}";
    }

    // --------------------------------------------------------------- bulut

    /// <summary>Bir çiftin hedefinin bulut durumu: algılanamazsa kayıttaki işaret ayakta tutulur.</summary>
    public SyncCloudInfo CloudOf(string target, bool marked)
    {
        // A blank target is never probed. If detection does not report cloud, a stored cloud mark
        // still yields InCloud with no known service.
        var info = string.IsNullOrWhiteSpace(target) ? SyncCloudInfo.None : Host.DetectCloud(target);
        if (info.InCloud) return info;
        return marked ? new SyncCloudInfo(true, null) : SyncCloudInfo.None;
    }

    // --------------------------------------------------------------- kaydet / durum

    public SyncSaveResult Save(GorevKaydi draft, IReadOnlyDictionary<Guid, SyncCloudInfo> cloud)
    {
        // Works on a copy of the draft's consents. Nothing changes on disk unless every required
        // consent is given.
        var consents = draft.Onaylar.ToList();

        // Bu çiftin kökü için onay geçerli mi? Değilse kullanıcıya sorulur;
        // zaten alınmışsa tekrar sorulmaz.
        bool Consent(KlasorCifti pair, string root, SyncCloudInfo info)
        {
            // The check record marks only this pair as a cloud pair and carries the consents
            // gathered so far. A root approved earlier in the same save is then not asked about
            // again.
            var check = draft with
            {
                BulutCiftleri = [pair.Id],
                Onaylar = [.. consents],
            };
            if (check.OnayDurumu(pair.Id, "1.0", info.Service, root) == OnayEksikligi.Yok)
                return true;

            var consent = new ViewModels.SyncConsentViewModel(info.Service, Host);
            // Refusing the dialog and closing it without confirming both count as a refusal.
            if (!Host.ShowConsent(consent) || !consent.Confirmed) return false;

            // Keeps at most one consent per pair and root: any earlier one for the same root is
            // replaced by the new one stamped with Now.
            consents.RemoveAll(o => o.CiftId == pair.Id && GorevKaydi.AyniKok(o.Hedef, root));
            consents.Add(new YurtDisiOnayi(pair.Id, Now, "1.0",
                info.Service ?? "", root));
            return true;
        }

        // The caller's map decides whether each target is in the cloud. Other written roots are
        // probed live through the host. The first refusal returns ConsentRefused without saving.
        var cloudPairs = new List<Guid>();
        foreach (var pair in draft.Gorev.Ciftler)
        {
            // Artık yazılmayan köklere ait eski onaylar atılır: silinip farklı hedef
            // seçilirse onay ondan önceki hedefe aitti.
            consents.RemoveAll(o => o.CiftId == pair.Id &&
                !pair.YazilanKokler.Any(k => GorevKaydi.AyniKok(k, o.Hedef)));

            // Hedefin kökü bulut mu? Hedef kökü için onay olmadan yazılamaz.
            if (cloud.TryGetValue(pair.Id, out var info) && info.InCloud)
            {
                // Only pairs whose target is in the cloud are recorded as cloud pairs. A pair with
                // only a deeper cloud root is not added.
                cloudPairs.Add(pair.Id);
                if (!Consent(pair, pair.Hedef, info))
                    return new SyncSaveResult(SyncSaveOutcome.ConsentRefused, ["ESIT_ONAY_GEREKLI"], false, null);
            }
            // Hedeften başka yazılan kökler de bulut olabilir; orası için de onay gerekir.
            foreach (var root in pair.YazilanKokler.Where(k => !GorevKaydi.AyniKok(k, pair.Hedef)))
            {
                var deepInfo = Host.DetectCloud(root);
                if (deepInfo.InCloud && !Consent(pair, root, deepInfo))
                    return new SyncSaveResult(SyncSaveOutcome.ConsentRefused, ["ESIT_ONAY_GEREKLI"], false, null);
            }
        }

        // Replaces both the cloud pair list and the consents, so pairs no longer in the cloud lose
        // their mark.
        var finalRecord = draft with { BulutCiftleri = cloudPairs, Onaylar = consents };
        try
        {
            // The schedule is updated only after the store accepts the record. SaveSchedule's
            // result is negated into the third field, so a true result there reports a failure.
            // Only DepoGecersizHatasi is turned into a result; other exceptions propagate.
            var saved = Store.Gorevler.Kaydet(finalRecord);
            var scheduleError = Host.SaveSchedule(saved);
            return new SyncSaveResult(SyncSaveOutcome.Saved, Array.Empty<string>(), !scheduleError, saved);
        }
        catch (DepoGecersizHatasi invalid)
        {
            // Returns the store's validation codes and no saved record.
            return new SyncSaveResult(SyncSaveOutcome.Invalid, invalid.Kodlar, false, null);
        }
    }

    /// <summary>Kayıtlı görevin bulut onayını şimdi yeniden sorar. Onaylandıysa kaydeder
    /// ve zamanlayıcıyı eşitler.</summary>
    public bool Reconsent(Guid taskId)
    {
        // Returns false for an unknown id, and also for any save outcome other than Saved.
        var record = Store.Gorevler.Bul(taskId);
        if (record is null) return false;
        var cloud = new Dictionary<Guid, SyncCloudInfo>();
        foreach (var pair in record.Gorev.Ciftler)
        {
            // Uses the same rule as CloudOf: a pair stays in the cloud if it is detected there or
            // was already marked. Deeper roots are probed later, inside Save.
            var info = Host.DetectCloud(pair.Hedef);
            if (info.InCloud || record.BulutCiftleri.Contains(pair.Id))
                cloud[pair.Id] = info.InCloud ? info : new SyncCloudInfo(true, null);
        }
        return Save(record, cloud).Outcome == SyncSaveOutcome.Saved;
    }

    public void SetPaused(Guid taskId, bool paused)
    {
        var record = Store.Gorevler.Bul(taskId);
        if (record is null) return;
        // The host schedule is refreshed from the saved record. Its result is ignored, and an
        // unknown id does nothing.
        var saved = Store.Gorevler.Kaydet(record with { Duraklatildi = paused });
        Host.SaveSchedule(saved);
    }

    /// <summary>Bekleyen bulut dosya kararını toplu uygular; <c>null</c> sorulmaya döndürür.</summary>
    public void SetCloudChoice(Guid taskId, BulutDosyaKarari? choice)
    {
        var record = Store.Gorevler.Bul(taskId);
        if (record is null) return;
        // Only the record changes; the host schedule is not touched.
        Store.Gorevler.Kaydet(record with { BulutKarari = choice });
    }

    public void Remove(Guid taskId)
    {
        // The task is removed from the store before its schedule is removed from the host.
        Store.GorevKaldir(taskId);
        Host.RemoveSchedule(taskId);
    }

    /// <summary>Zamanlayıcıyı geçerli görevlerle eşitler; sonuç görünür.</summary>
    public SyncScheduleState ReconcileSchedules()
    {
        // Invalid task records are left out, and the battery setting is passed along with the
        // records.
        var valid = Store.Gorevler.Listele().Gorevler
            .Where(g => g.Gecerli).Select(g => g.Kayit).ToList();
        return Host.ReconcileSchedules(valid, Settings.PildeCalis);
    }

    // --------------------------------------------------------------- çalıştır

    /// <summary>
    /// İşçiyi başlatır. Görev yoksa, zaten çalışıyorsa, onay eksikse ya da geçersizse
    /// başlatmaz ve nedeni sonuç olarak döndürür.
    /// </summary>
    public SyncStartResult Start(Guid taskId, SyncRunKind kind)
    {
        // Checks run in order: missing task, already running, consent, then validity. A task that
        // is both invalid and lacking consent reports ConsentNeeded. The consent check probes the
        // cloud live, so a target that moved into the cloud since saving also blocks the start.
        var task = Find(taskId);
        if (task is null) return SyncStartResult.TaskMissing;
        if (task.IsRunning) return SyncStartResult.AlreadyRunning;
        if (task.State == SyncTaskState.ConsentNeeded || NeedsConsent(task.Record) != OnayEksikligi.Yok)
            return SyncStartResult.ConsentNeeded;
        if (!task.Valid) return SyncStartResult.TaskInvalid;

        // Bitmiş ilerleme dosyasını sil: aksi hâlde yeni çalışma başlamadan eski sonuç gösterilirdi.
        try { Store.Ilerleme.Sil(taskId); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* silinemezse başlatmaya devam edilir */ }

        // A false result from the host is reported as CouldNotStart. Here only I/O and access
        // errors from the delete are swallowed.
        return Host.StartWorker(taskId, kind) ? SyncStartResult.Started : SyncStartResult.CouldNotStart;
    }

    /// <summary>Görevin bulut çiftleri için eksik onay.</summary>
    public OnayEksikligi NeedsConsent(GorevKaydi record)
    {
        // Checks every written root of every pair and returns the first gap found. The target root
        // is checked even when it is not in the cloud, with a null service. Other roots are
        // checked only when they are in the cloud.
        foreach (var pair in record.Gorev.Ciftler)
            foreach (var root in pair.YazilanKokler)
            {
                var info = Host.DetectCloud(root);
                // Hedefin kökü her zaman denetlenir; diğer kökler yalnız bulutta ise.
                if (!info.InCloud && !GorevKaydi.AyniKok(root, pair.Hedef)) continue;
                var due = record.OnayDurumu(pair.Id, "1.0", info.InCloud ? info.Service ?? "" : null, root);
                if (due != OnayEksikligi.Yok) return due;
            }
        return OnayEksikligi.Yok;
    }

    public void Cancel(Guid taskId)
    {
        // Yanıt vermeyen işte süreç kimliği iptalden önce alınır; iptalden sonra süreç sonlandırılır.
        var progress = Find(taskId) is { State: SyncTaskState.Unresponsive, Progress: { } p } ? p : null;
        Host.CancelRun(taskId);
        if (progress is not null) Host.EndWorker(progress.SurecNo, progress.Baslangic);
    }

    // --------------------------------------------------------------- arka plan izlemesi

    /// <summary>
    /// Bitmiş ilerleme kayıtlarını tarar ve yeni tamamlanan çalışmalar için bildirim üretir.
    /// İlk taramada görülenler yalnızca işaretlenir.
    /// </summary>
    public IReadOnlyList<SyncNotice> Poll()
    {
        // Only finished, non-preview progress files are considered. The first call records them
        // without notices, so runs finished before startup stay silent. A later run has a
        // different start time and gets its own notice.
        var notices = new List<SyncNotice>();
        foreach (var loaded in Store.Gorevler.Listele().Gorevler)
        {
            var task = loaded.Kayit.Gorev;
            var progress = SafeProgress(task.Id);
            if (progress is not { Bitti: true, Onizleme: false }) continue;
            var key = (task.Id, progress.Baslangic.UtcTicks);
            if (!_seen.Add(key)) continue;
            if (_primed) notices.Add(NoticeFor(task.Ad, task.Id, progress));
        }
        // Set even when no task exists, so a task added later notifies from its first finished
        // run.
        _primed = true;
        return notices;
    }

    public static SyncNotice NoticeFor(string taskName, Guid taskId, IlerlemeKaydi progress)
    {
        // Wraps the task name in typographic quotes ahead of the message.
        string quoted(string text) => "“" + taskName + "”: " + text;
        var notice = progress.Bildirim;
        // A result code takes precedence over any run notice. ESIT_IPTAL is the only listed code
        // whose fifth argument is false.
        if (!string.IsNullOrEmpty(progress.SonucKodu))
        {
            return progress.SonucKodu switch
            {
                "ESIT_ONAY_GEREKLI" => new SyncNotice(taskId, "Eşitleme durdu",
                    quoted("Hedef klasör artık bir bulut hizmetiyle eşitleniyor görünüyor. " +
                           "Devam etmek için onayınız gerekir."), false, true, ""),
                "ESIT_DISK_DOLU" => new SyncNotice(taskId, "Eşitleme başlamadı",
                    quoted("Hedefte yeterli boş yer yok."), false, true, ""),
                "ESIT_IPTAL" => new SyncNotice(taskId, "Eşitleme durduruldu",
                    quoted("Yapılanlar kaydedildi; sonraki çalışma kaldığı yerden devam eder."), false, false, ""),
                "ESIT_HEDEF_YOK" or "ESIT_KAYNAK_YOK" or "ESIT_AG_YOK" => new SyncNotice(taskId, "Eşitleme çalışmadı",
                    quoted(EsitKodlari.Aciklama(progress.SonucKodu) + " Bağlantıyı " +
                           "denetleyip yeniden deneyin."), false, true, ""),
                _ => new SyncNotice(taskId, "Eşitleme çalışmadı",
                    quoted(EsitKodlari.Aciklama(progress.SonucKodu)), false, true, "")
            };
        }
        // A missing notice becomes an all-zero one, so the history line and message can still be
        // built.
        notice ??= new CalismaBildirimi(0, 0, 0, 0, false, 0, 0, 0, null, null);
        string history = SyncTexts.HistoryLine(notice, notice.Ertelenen);
        if (notice.Kirmizi)
            return new SyncNotice(taskId, "Eşitleme tamamlandı: dikkat",
                quoted(notice.Metin + ". " + notice.KirmiziMetin), true, false, history);
        if (notice.Ertelenen > 0)
            return new SyncNotice(taskId, "Eşitleme tamamlandı, bazı dosyalar sonraya kaldı",
                quoted($"{notice.Metin}; {notice.Ertelenen} dosya sonraki çalışmaya kaldı."), false, false, history);
        return new SyncNotice(taskId, "Eşitleme tamamlandı", quoted(notice.Metin + "."), false, false, history);
    }

    /// <summary>Tepsi simgesinin ipucu ve çalışan görevin ilerleme metni.
    /// Yüzde: veri baytlarına göre (<c>ToplamBayt</c> dolu), bilinmiyorsa işlenen dosya oranı.</summary>
    public (string Tip, string? Sonraki) TrayState()
    {
        var tasks = Tasks();
        var running = tasks.FirstOrDefault(t => t.State == SyncTaskState.Running && t.Progress is not null);
        string? next = null;
        if (running?.Progress is { } progress)
        {
            // Progress is measured in bytes when the byte total is known, otherwise in files, and
            // clamped to 100. For example, 750 of 1000 bytes gives 75. Only the first Running task
            // counts; Queued tasks are ignored.
            int percent = progress.ToplamBayt > 0
                ? (int)Math.Min(100, progress.BitenBayt * 100 / progress.ToplamBayt)
                : progress.ToplamDosya > 0 ? Math.Min(100, progress.BitenDosya * 100 / progress.ToplamDosya) : 0;
            next = SyncTexts.TrayRunning(percent);
        }
        var worrying = tasks.Where(t => t.LastNotice is not null ||
            t.State is SyncTaskState.Interrupted or SyncTaskState.Failed).ToList();
        // A failed or interrupted task outranks a red one, which outranks everything else. A task
        // whose notice carries warnings still yields "son çalışma başarılı".
        string? note = worrying.Count == 0 ? null : worrying.Any(t => t.State is SyncTaskState.Interrupted
            or SyncTaskState.Failed) ? "son çalışma tamamlanamadı"
            : worrying.Any(t => t.State == SyncTaskState.Red) ? "son çalışmada olağan dışı değişiklik"
            : "son çalışma başarılı";
        return (SyncTexts.TrayInfo(tasks.Count, note), next);
    }

    // --------------------------------------------------------------- devir ve temizlik

    public static readonly TimeSpan HandoffLifetime = TimeSpan.FromMinutes(2);

    /// <summary>Başarısız görevin kimliğini durum klasörüne bırakır; açılan uygulama onu devralır.</summary>
    public static void WriteFailureHandoff(string dataRoot, Guid taskId)
    {
        // The state folder is never created here: if it is missing, no handoff is written. An
        // existing file is overwritten, and write failures are ignored.
        var layout = new EsitlemeKlasoru(dataRoot);
        if (!Directory.Exists(layout.DurumKlasoru)) return;
        try { File.WriteAllText(Path.Combine(layout.DurumKlasoru, "hata-bildirimi.txt"), taskId.ToString("D")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Hata bildirim devrini alır (tek atımlık, eskimişi çöpe).</summary>
    public Guid? TakeFailureHandoff()
    {
        // The file is deleted whenever it is read, even when it is stale or its content is
        // rejected, so a handoff is taken at most once.
        var file = Path.Combine(Store.Klasor.DurumKlasoru, "hata-bildirimi.txt");
        try
        {
            if (!File.Exists(file)) return null;
            // Age is measured with the system clock, not the injected one.
            bool fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < HandoffLifetime;
            var text = File.ReadAllText(file).Trim();
            File.Delete(file);
            // The content must be exactly 36 characters in the D format and name a task the store
            // still finds.
            return fresh && text.Length == 36 && Guid.TryParseExact(text, "D", out var id) && Store.Gorevler.Bul(id) is not null
                ? id : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // --------------------------------------------------------------- tepsi özeti ve geçmiş temizliği

    /// <summary>Müdahale gerektiren görev sayısı: yanıt vermeyen, yarıda kalan, olağan dışı,
    /// başarısız ya da onay bekleyen.</summary>
    public int WaitingCount() => Tasks().Count(t => t.State is SyncTaskState.Unresponsive
        or SyncTaskState.Interrupted or SyncTaskState.Red or SyncTaskState.Failed or SyncTaskState.ConsentNeeded);

    /// <summary>Geçmiş temizliği: görevlere ait çalışma kayıtlarını diskten siler.</summary>
    public void ClearHistory()
    {
        // Clears the general history first, then every report of each task currently listed.
        // Reports of tasks not in the list are not removed here.
        Store.Raporlar.GecmisiSil();
        foreach (var loaded in Store.Gorevler.Listele().Gorevler)
            Store.Raporlar.GorevinHepsiniSil(loaded.Kayit.Gorev.Id);
    }
}
