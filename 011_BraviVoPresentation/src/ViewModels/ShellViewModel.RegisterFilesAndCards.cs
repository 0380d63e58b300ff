/*
 * Handles the certificate register: renewal steps, customer messages copied or opened in a share
 * program, spreadsheet export and import, password-protected backup and restore, and register
 * entries drawn from inserted cards. Each change goes through WriteRegister with a label. The
 * event log and toasts are updated only after that write succeeds. EvaluateCardForRegister clears
 * the pending proposal. It then either writes cards through AutoAddCards or builds at most one
 * CardProposal from CardReadings, and it raises the proposal properties last. _cardProposal,
 * _cardProposalFirm, _sessionDeclined and _lastAutoAdd carry card state between these calls.
 */
using BraviVo.Core;
using BraviVo.Core.Spreadsheet;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    // Kaydın yenileme zincirinde kendisinden önce gelen kayıtların sayısı.
    public static int OlderForms(string id, IReadOnlyList<RegisterRecord> records)
    {
        // Starts from the record itself and keeps adding any record whose ReplacedBy points into
        // the set, until a pass adds nothing. With A replaced by B and B by C, asking for C adds B
        // on the first pass and A on the second, giving 2.
        var forms = new HashSet<string>(StringComparer.Ordinal) { id };
        bool grew;
        do
        {
            grew = false;
            foreach (var record in records)
                if (record.ReplacedBy is not null && forms.Contains(record.ReplacedBy) && forms.Add(record.Id))
                    grew = true;
        } while (grew);
        // Minus one removes the starting id. An id that no record points to yields 0, and a cycle
        // still ends because Add refuses members already present.
        return forms.Count - 1;
    }

    // Geçersiz ya da aynı adım yazılmaz; yazılamayan adım başarı göstermez.
    public bool SetCertificateStep(RegisterRecord record, int step)
    {
        // Only steps 0 to 4 are accepted. Setting the current step again returns false without
        // writing, so callers read false as "nothing changed".
        if (step is < 0 or > 4 || step == record.RenewalStep) return false;
        // The `with` copy carries the new step and a fresh UpdatedAt; the caller's record object
        // is not modified.
        if (!WriteRegister(register => register.SaveRecord(record with { RenewalStep = step, UpdatedAt = Now }),
                "Yenileme adımı"))
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return false;
        }
        AddEvent("certificates.step_changed",
            $"Sertifika defterinde bir {CertificateTexts.KindLabel(record.Kind)} kaydının yenileme adımı: {CertificateTexts.StepName(step)}.",
            EventKind.Certificate);
        return true;
    }

    // Müşteriye mesaj GÖNDERİLMEZ: yapılan yalnızca metni panoya kopyalamaktır. Kendi
    // posta ya da mesaj programına yapıştırma ve gönderme kullanıcının işidir.
    public bool CopyCustomerMessage(RegisterRecord record)
    {
        // Uses CertificateToday so the message counts days from the same date the certificate
        // pages use.
        var text = CertificateTexts.CustomerMessage(record, CertificateToday);
        // Pano erişimi OS tarafına dokunur. Hata panoyu kapatan pencereyi değil, bu eylemi etkiler.
        var copied = false;
        // A missing support provider and a throwing Copy both end as false, which shows the
        // warning toast.
        try { copied = _support?.Copy(text) ?? false; } catch (Exception) { copied = false; }
        ShowToast(copied
                ? "Metin panoya kopyalandı. Pusula ileti göndermez; metni kendi e-postanıza ya da mesajınıza yapıştırın."
                : "Pano şu anda kullanılamıyor; metni seçip kendiniz kopyalayın.",
            copied ? ToastKind.Success : ToastKind.Warning);
        return copied;
    }

    // Paylaşım yalnızca ileti programını açar; gönderme kullanıcının işidir.
    public bool ShareCustomerMessageWhatsApp(RegisterRecord record)
        => OpenShare(CustomerShare.WhatsAppUri(CertificateTexts.CustomerMessage(record, CertificateToday), record.ContactPhone),
            "WhatsApp açılıyor. Pusula ileti göndermez; metni gözden geçirip kendiniz gönderin.",
            "WhatsApp açılamadı. “Metni kopyala” ile metni alıp kendiniz yapıştırabilirsiniz.");

    /// <summary>
    /// Works the same way as the WhatsApp share but builds the link from the record's ContactEmail.
    /// </summary>
    public bool ShareCustomerMessageEmail(RegisterRecord record)
        => OpenShare(CustomerShare.EmailUri(CertificateTexts.CustomerMessage(record, CertificateToday), record.ContactEmail),
            "E-posta programınız açılıyor. Pusula ileti göndermez; metni gözden geçirip kendiniz gönderin.",
            "E-posta programı açılamadı. “Metni kopyala” ile metni alıp kendiniz yapıştırabilirsiniz.");

    /// <summary>
    /// Success means only that Open returned without throwing. A missing provider gives the failure
    /// text and no exception.
    /// </summary>
    private bool OpenShare(string? uri, string opened, string failed)
    {
        // Sağlayıcı yoksa, yol bozuksa ya da bu düzende hiç ileti programı yoksa açılamaz.
        var shared = false;
        if (_support is not null) try { _support.Open(uri); shared = true; } catch (Exception) { shared = false; }
        ShowToast(shared ? opened : failed, shared ? ToastKind.Info : ToastKind.Warning);
        return shared;
    }

    /// <summary>
    /// The workbook is built before the save dialog. A cancelled dialog returns false and logs no
    /// event or toast. The history count is the number of records passed in, not the register
    /// total.
    /// </summary>
    public bool ExportCertificates(IReadOnlyList<RegisterRecord> records)
    {
        var bytes = CertificateExport.Build(records, CertificateToday, CertificateThresholds, Now);
        if (!_dialogs.SaveSpreadsheet(
                ExportFileName.Create("Sertifika takibi", "xlsx", day: CertificateToday), bytes))
            return false;
        AddEvent("certificates.exported", CertificateTexts.HistoryExported(records.Count), EventKind.Certificate);
        // Dosya müşteri adlarını ve kimlik numaralarını düz metin taşır: kullanıcı
        // bunu bilmeli. Buluta girmez ama e-postayla, mesajla ya da USB'yle gider.
        ShowToast("Bu dosya kişisel veri içerir; paylaşırken dikkat edin.", ToastKind.Info);
        return true;
    }

    /// <summary>
    /// Saves a sample workbook and logs no event; the result is whatever the save dialog reports.
    /// </summary>
    public bool SaveCertificateSample()
    {
        var bytes = CertificateExport.Sample(CertificateToday);
        return _dialogs.SaveSpreadsheet(
            ExportFileName.Create("Sertifika takibi şablonu", "xlsx", day: CertificateToday), bytes);
    }

    // Yalnız okur; defteri değiştirmez.
    public TableReadResult? OpenCertificateFile()
    {
        // A cancelled dialog gives null. Otherwise the file name and content go to TableReader as
        // they are.
        var chosen = _dialogs.OpenFile("Excel'den al", "Excel ya da CSV (*.xlsx;*.csv)|*.xlsx;*.csv");
        return chosen is null
            ? null
            : TableReader.Read(chosen.Value.Name, chosen.Value.Content);
    }

    // Yeni kayıt açar. Mükerrer: aynı firma + tür + bitiş atlanır.
    public int ImportCertificates(IReadOnlyList<ImportRow> rows)
    {
        // Ok and Warning rows are both imported. Rows without a draft are dropped here and are
        // not counted in skipped below.
        var drafts = rows.Where(r => r.State is ImportRowState.Ok or ImportRowState.Warning && r.Draft is not null).Select(r => r.Draft!).ToArray();
        // One timestamp serves as both created and updated time for every record this import
        // writes.
        var at = Now;
        var added = 0;
        // Seeded with the keys of existing records, so a draft is skipped when it duplicates the
        // register or an earlier row of the same file. Two rows with the same firm, kind and end
        // date add one record.
        var seen = new HashSet<string>(CertificateRecords.Select(r => RegisterImport.DuplicateKey(r.FirmName, r.Kind, r.ValidUntil)), StringComparer.Ordinal);
        var written = WriteRegister(register =>
        {
            foreach (var d in drafts)
            {
                // HashSet.Add returns false for a key already seen; that draft is not written and
                // counts as skipped.
                if (!seen.Add(RegisterImport.DuplicateKey(d.FirmName, d.Kind, d.ValidUntil))) continue;
                // The firm number is hashed once. For a MaliMuhur record the same hash also fills
                // the later nullable slot; other kinds leave it null.
                var firmHash = CertificateVknHash(d.FirmVkn);
                register.SaveRecord(new RegisterRecord(
                    RegisterRecord.NewId(), d.FirmName, firmHash, d.Kind, d.ProviderCode,
                    null,
                    d.Kind == RegisterKind.MaliMuhur ? firmHash : null,
                    d.ValidUntil, d.Owner, 0, RegisterSource.Excel, d.Note, null, at, at) { FirmVkn = d.FirmVkn, ContactEmail = d.ContactEmail, ContactPhone = d.ContactPhone });
                // The count grows inside the write callback. If the write fails, the method still
                // returns the count reached so far, and no import event is logged.
                added++;
            }
        }, "Excel aktarımı");
        if (!written)
        {
            ShowToast("Kayıt kaydedilemedi. (Kod: REGISTER_SAVE_FAILED)", ToastKind.Error);
            return added;
        }
        // Skipped counts rows the reader marked Skipped plus drafts rejected as duplicates. The
        // counts are reported only after WriteRegister has succeeded.
        var skipped = rows.Count(r => r.State == ImportRowState.Skipped) + (drafts.Length - added);
        var errors = rows.Count(r => r.State == ImportRowState.Error);
        AddEvent("certificates.imported", CertificateTexts.HistoryImported(added, skipped, errors), EventKind.Certificate);
        return added;
    }

    public bool BackupCertificates()
    {
        // Without consent, or in demo mode, no backup is offered and the method returns false with
        // no message.
        if (!CertificateConsent || IsDemoMode) return false;
        var password = _dialogs.AskPassword("Defteri yedekle",
            "Yedek dosyası bu şifreyle şifrelenir. Şifre hiçbir yerde saklanmaz; unutulursa yedek açılamaz. En az 10 karakter yazın ve şifreyi güvenli bir yerde tutun.", confirm: true);
        // A null password means the user cancelled the dialog.
        if (password is null) return false;

        // Settings and records are read once, so the backup holds a single consistent snapshot.
        var settings = CertificateSettings;
        var records = CertificateRecords;
        // Bildirim izleri de defterin parçasıdır; okunamazsa yedek onlarsız alınır.
        IReadOnlyList<NoticeMark> notices;
        // If notices fail to load, the failure is logged as a warning and the backup goes ahead
        // with an empty list instead of aborting.
        try { notices = Register.LoadNoticeMarks(); }
        catch (Exception ex) { _log.Write(DiagnosticLevel.Warning, "sertifika takibi", "Bildirim izleri okunamadı: " + DiagnosticLine.Describe(ex)); notices = Array.Empty<NoticeMark>(); }
        var content = new RegisterBackupContent(records, notices, settings.Thresholds, settings.HashKey,
            settings.AutoAdd, Now);
        var bytes = CertificateBackup.Create(content, password);

        // Cancelling the save dialog returns false before any event or toast.
        if (!_dialogs.SaveBackup(CertificateBackup.FileName(CertificateToday), bytes)) return false;
        AddEvent("certificates.backup_saved", CertificateTexts.HistoryBackupSaved(records.Count), EventKind.Certificate);
        ShowToast("Şifreli yedek kaydedildi. Dosyayı ve şifresini ayrı yerlerde saklayın.", ToastKind.Success);
        return true;
    }

    public bool RestoreCertificates()
    {
        // The same consent and demo-mode guard as the backup.
        if (!CertificateConsent || IsDemoMode) return false;

        // The order is file, then password, then decrypt. Cancelling at any step returns false
        // with the register untouched.
        var chosen = _dialogs.OpenFile("Yedekten geri yükle", "Sertifika defteri yedeği (*.modyedek)|*.modyedek");
        if (chosen is null) return false;
        var password = _dialogs.AskPassword("Yedekten geri yükle",
            "Yedeği alırken yazdığınız şifreyi girin.", confirm: false);
        if (password is null) return false;

        // Read gives either content or an error code. A null content, for example from a wrong
        // password, leads to the failure branch.
        var (error, content) = CertificateBackup.Read(chosen.Value.Content, password);
        // Geçerli içerik geçersiz bir sıra taşıyabilir; bu da açılamayan yedek sayılır.
        IReadOnlyList<RegisterRecord>? ordered = null;
        // Only InvalidOperationException from InsertOrder is turned into BACKUP_CONTENT_INVALID;
        // any other exception propagates.
        if (content is not null) try { ordered = CertificateBackup.InsertOrder(content.Records); } catch (InvalidOperationException) { error = "BACKUP_CONTENT_INVALID"; }
        if (content is null || ordered is null)
        {
            // Şifre yanlış, bütünlük bozulmuş ya da dosya okunmaz durumdaysa bilinen defter
            // değişmez; başarılı bir görünüm üretmek teşhisi bozardı.
            _log.Write(DiagnosticLevel.Warning, "sertifika takibi", "Defter yedeği açılamadı: " + error);
            // The user sees a message mapped from the error code, and the method returns before
            // the destructive confirmation.
            _dialogs.Inform("Yedekten geri yükle", CertificateTexts.RestoreError(error));
            return false;
        }

        // Yedekten dönmek mevcut kayıtları SİLER ve geri alınmaz.
        if (_dialogs.ConfirmDestructive("Yedekten geri yükle",
                CertificateTexts.RestoreConfirmMessage(CertificateRecords.Count, content.Records.Count, content.CreatedAt), "Geri yükle") != DialogResultKind.Confirm)
            return false;

        // Settings are read again after the confirmation dialog, so the merge starts from the
        // current values.
        var settings = CertificateSettings;
        // Yedekte anahtar yoksa bu kurulumun anahtarı kalır.
        var hashKey = content.HashKey ?? settings.HashKey;
        // Thresholds and AutoAdd come from the backup. Declined hashes survive only when the
        // resulting key equals the current key; a backup without a key keeps the current key, so
        // Declined stays.
        var merged = settings with
        {
            Thresholds = content.Thresholds, AutoAdd = content.AutoAdd, HashKey = hashKey,
            Declined = string.Equals(hashKey, settings.HashKey, StringComparison.Ordinal)
                ? settings.Declined : Array.Empty<string>()   // başka anahtarın özetleri bu anahtarla geçerli değil
        };
        // Kayıtlar yedekteki zincir sırasıyla, bildirim izleri ve ayarlarla birlikte geri yazılır.
        if (!WriteRegister(r => r.ReplaceAll(ordered, content.Notices, merged), "Defter yedeğinin geri yüklenmesi"))
        {
            // If ReplaceAll fails, the user is told and no event, toast or page refresh follows.
            _dialogs.Inform("Yedekten geri yükle", CertificateTexts.RestoreError("BACKUP_RESTORE_FAILED"));
            return false;
        }
        // Clearing the proposal stops it from pointing at records that the restore replaced.
        _cardProposal = null;   // defterin kendisi değişti
        AddEvent("certificates.backup_restored", CertificateTexts.HistoryBackupRestored(content.Records.Count), EventKind.Certificate);
        ShowToast(CertificateTexts.RestoreDone(content.Records.Count), ToastKind.Success);
        // Pages are refreshed only after a successful restore.
        RefreshCertificatePages();
        return true;
    }

    /// <summary>
    /// Writes a spreadsheet describing the import rows; no history event is recorded.
    /// </summary>
    public bool SaveImportReport(IReadOnlyList<ImportRow> rows)
    {
        var bytes = CertificateExport.ErrorReport(rows, Now);
        return _dialogs.SaveSpreadsheet(ExportFileName.Create(
            "Sertifika takibi aktarma hataları", "xlsx", day: CertificateToday), bytes);
    }

    /// <summary>
    /// Null when no card is waiting for the user to decide.
    /// </summary>
    public CardProposal? CardProposal => _cardProposal;
    public bool HasCardProposal => _cardProposal is not null;

    /// <summary>
    /// Null is stored as an empty string. The accept-as-new command is re-evaluated only when the
    /// value actually changes.
    /// </summary>
    public string CardProposalFirm { get => _cardProposalFirm; set { if (SetProperty(ref _cardProposalFirm, value ?? "")) AcceptCardAsNewCommand.RaiseCanExecuteChanged(); } }

    /// <summary>
    /// Enabled only for proposals that are renewals of a register record.
    /// </summary>
    public RelayCommand AcceptCardRenewalCommand =>
        _acceptRenewal ??= new RelayCommand(AcceptCardRenewal, () => _cardProposal is { IsRenewal: true });

    // Firma adı boş ya da çok uzunsa kayıt açılmaz.
    public RelayCommand AcceptCardAsNewCommand =>
        _acceptNew ??= new RelayCommand(AcceptCardAsNew, () => _cardProposal is not null && CardProposalFirm.Trim().Length > 0 && CardProposalFirm.Trim().Length <= RegisterRecord.MaxFirmName);

    /// <summary>
    /// Any pending proposal can be declined.
    /// </summary>
    public RelayCommand DeclineCardCommand =>
        _declineCard ??= new RelayCommand(DeclineCard, () => _cardProposal is not null);

    /// <summary>
    /// Returns nothing in demo mode, when the certificate check is not OK, or when no hash key
    /// exists. Only present, hardware-bound candidates with a card digest are read, and their
    /// digests are stored as keyed hashes.
    /// </summary>
    private IReadOnlyList<CardFacts> CardReadings()
    {
        if (IsDemoMode || Snapshot?.Certificates is not { State: CheckState.OK } c)
            return Array.Empty<CardFacts>();
        var key = CertificateSettings.HashKeyBytes();
        if (key is null) return Array.Empty<CardFacts>();
        var readings = new List<CardFacts>();
        foreach (var candidate in c.Candidates.Where(x => x.Evidence is { Present: true, HardwareBound: true }
                                                          && x.CardDigest is not null))
        {
            // Only FinancialSeal and Delegate map to a register kind; every other kind is skipped.
            var kind = candidate.Evidence!.Kind switch
            {
                CertificateKind.FinancialSeal => RegisterKind.MaliMuhur,
                CertificateKind.Delegate => RegisterKind.Nes,
                _ => (RegisterKind?)null       // kamu ve belgesiz kartlar defterin kapsamı dışındadır
            };
            if (kind is null) continue;
            // The serial hash and the owner hash use the same key, so they match hashes stored
            // earlier under that key.
            var reading = new RegisterCardReading(kind.Value,
                RegisterProviders.CodeFor(kind.Value, RegisterProviders.FromIssuer(candidate.Issuer)),
                RegisterHash.Keyed(key, candidate.CardDigest!),
                candidate.OwnerDigest is null ? null : RegisterHash.Keyed(key, candidate.OwnerDigest),
                RegisterRules.TurkeyDate(candidate.Evidence.NotAfter))
            {
                // Ham numara ve e-posta yalnız geçerliyse okunur.
                Number = candidate.OwnerNumber is { } n && IdentityNumbers.ValidateFirm(n).State == VknState.Valid
                    ? IdentityNumbers.ValidateFirm(n).Value : null,
                Email = CustomerContact.ValidateEmail(candidate.ContactEmail).State == VknState.Valid ? CustomerContact.ValidateEmail(candidate.ContactEmail).Normalized : null
            };
            // A card counts as trusted when its chain is OK and its revocation is not Revoked; an
            // unknown revocation state still counts as trusted.
            readings.Add(new CardFacts(reading, candidate.HolderName, candidate.FirmTitle, candidate.OwnerIsTaxNumber,
                candidate.Evidence is { Chain: TrustState.OK, Revocation: not TrustState.Revoked }));
        }
        return readings;
    }

    /// <summary>
    /// Rebuilds the card-driven register state after a check.
    /// </summary>
    internal void EvaluateCardForRegister()
    {
        // Cleared first, so a stale proposal never survives. Without consent, the proposal stays
        // null and is still announced.
        _cardProposal = null;
        if (CertificateConsent)
        {
            var settings = CertificateSettings;
            // Runs in both the auto-add and the proposal branch.
            BackfillNumbers();
            if (settings.AutoAdd)
                AutoAddCards(settings);
            else
            {
                var records = CertificateRecords;
                // A card is suppressed if it was declined permanently or earlier in this session.
                var declined = new HashSet<string>(settings.Declined, StringComparer.Ordinal);
                foreach (var facts in CardReadings())
                {
                    var reading = facts.Reading;
                    if (declined.Contains(reading.SerialHash) || _sessionDeclined.Contains(reading.SerialHash)) continue;
                    var match = RegisterRules.Match(reading, records);
                    // Cards already in the register produce no proposal.
                    if (match.Kind == CardMatchKind.Known) continue;
                    _cardProposal = new CardProposal(match.Kind, reading, match.Record, CertificateTexts.MaskHolder(facts.Holder));
                    // Kişi kartında taşınan ad bir İNSAN adıdır; firma alanına basılmaz.
                    // Yenilemede firma eşlemeyle gelir.
                    _cardProposalFirm = match.Record?.FirmName ?? (reading.Kind == RegisterKind.MaliMuhur
                        ? CertificateSubject.CleanName(facts.FirmTitle, RegisterRecord.MaxFirmName) ?? "" : "");
                    // Only the first unknown card becomes a proposal; later cards wait for the
                    // next evaluation.
                    break;
                }
            }
        }
        // Announces the result in every path, including when the proposal became null.
        RaiseCardProposal();
    }

    // Son otomatik eklemeyi geri al komutu.
    public RelayCommand UndoAutoAddCommand =>
        _undoAutoAdd ??= new RelayCommand(UndoAutoAdd, () => _lastAutoAdd is { IsEmpty: false });

    /// <summary>
    /// True only after an auto-add round that wrote at least one record.
    /// </summary>
    public bool CanUndoAutoAdd => _lastAutoAdd is { IsEmpty: false };

    /// <summary>
    /// Set only by AutoAddCards; it is the text of the most recent successful round.
    /// </summary>
    public string? LastAutoAddText { get; private set; }

    /// <summary>
    /// A failed settings write leaves the value unchanged and raises no notification.
    /// </summary>
    public bool CertificateAutoAdd
    {
        get => CertificateSettings.AutoAdd;
        set
        {
            var settings = CertificateSettings;
            if (settings.AutoAdd == value) return;
            if (!WriteRegister(r => r.SaveRegisterSettings(settings with { AutoAdd = value }),
                    "Otomatik ekleme ayarı")) return;
            AddEvent(value ? "certificates.auto_add_enabled" : "certificates.auto_add_disabled",
                value ? "Takılan kartların sertifika defterine otomatik eklenmesi açıldı." : "Takılan kartların sertifika defterine otomatik eklenmesi kapatıldı.", EventKind.Certificate);
            OnPropertyChanged(nameof(CertificateAutoAdd));
        }
    }

    // Takılan kart yalnız otomatik ekleme açıkken okunur.
    public bool ShouldReadInsertedCard => !IsDemoMode && CertificateConsent && CertificateSettings.AutoAdd;

    /// <summary>
    /// Writes trusted cards to the register automatically and records what is needed to undo the
    /// round.
    /// </summary>
    private void AutoAddCards(RegisterSettings settings)
    {
        // Aynı okuma turunda aynı şirketin iki kartı varsa ilki kabul edilince ikincisi onun yenisine
        // dönmüş olur; bu yüzden yazılanlar çalışma listesine de işlenir.
        var working = CertificateRecords.ToList();
        // After each written card its serial hash is added here, so one card cannot be written
        // twice in the same round.
        var blocked = new HashSet<string>(settings.Declined.Concat(_sessionDeclined), StringComparer.Ordinal);
        var ids = new List<string>();
        var replaced = new List<RegisterRecord>();
        var added = new List<AutoAddNoticeItem>();
        var stamp = Now;
        foreach (var facts in CardReadings())
        {
            var reading = facts.Reading;
            // The decision is made against the working list, so it sees the records written
            // earlier in this round.
            var decision = RegisterAutoAdd.Decide(reading, working, blocked, true, true);
            if (decision.Action is AutoAddAction.None or AutoAddAction.Ignored) continue;
            // The trust check applies only to new additions. A decision that carries an older
            // record is written even for an untrusted card.
            if (decision.Action == AutoAddAction.Add && !facts.Trusted)
            {
                // Güvenilmeyen kart yazılmaz; ilk böyle kart için öneri açılır.
                if (_cardProposal is null)
                {
                    var match = RegisterRules.Match(reading, working);
                    _cardProposal = new CardProposal(match.Kind, reading, match.Record,
                    CertificateTexts.MaskHolder(facts.Holder));
                    _cardProposalFirm = match.Record?.FirmName ?? "";
                }
                continue;
            }
            // A display holder name is set only for Nes cards whose holder name cleans to a
            // non-null value.
            var holder = reading.Kind == RegisterKind.Nes && CertificateSubject.CleanName(facts.Holder, RegisterRecord.MaxHolderName) is { } cleaned
                ? Texts.HolderDisplayName(cleaned) : null;
            var firm = RegisterAutoAdd.FirmFor(decision, facts.FirmTitle, working);
            var older = decision.Older;
            // Values from the older record win for firm hash, owner, note, email and phone. Values
            // from the card win for numbers and for the holder name when present.
            var record = RecordFromCard(reading, firm, stamp) with
            {
                FirmVknHash = older?.FirmVknHash ?? (reading.Kind == RegisterKind.MaliMuhur && reading.HolderHash is not null
                    && (facts.OwnerIsTaxNumber || reading.Number is not null) ? reading.HolderHash : null),
                Owner = older?.Owner,
                Note = older?.Note,
                HolderName = holder ?? older?.HolderName,
                FirmVkn = reading.Numbers.Firm ?? older?.FirmVkn,
                HolderTckn = reading.Numbers.Holder ?? older?.HolderTckn,
                ContactEmail = older?.ContactEmail ?? reading.Email,
                ContactPhone = older?.ContactPhone
            };

            // A renewal replaces the older record; otherwise a new record is saved.
            if (older is not null ? WriteRegister(r => r.ReplaceRecord(older, record), "Yenilenen kart (otomatik)")
                                  : WriteRegister(r => r.SaveRecord(record), "Karttan kayıt (otomatik)"))
            {
                ids.Add(record.Id);
                if (older is not null)
                {
                    replaced.Add(older);
                    working.Remove(older);
                    // The working copy marks the older record as replaced at step 4, so later
                    // cards in this round chain from the new record.
                    working.Add(older with { ReplacedBy = record.Id, RenewalStep = 4 });
                }
                working.Add(record);
                blocked.Add(reading.SerialHash);
                added.Add(new AutoAddNoticeItem(CertificateTexts.NoticeName(record), record.Kind, record.ValidUntil, older is not null));
                AddEvent(older is null ? "certificates.record_auto_added" : "certificates.record_auto_renewed",
                    older is null ? CertificateTexts.HistoryAutoAdded(record.Kind) : CertificateTexts.HistoryAutoRenewed(record.Kind),
                    EventKind.Certificate);
            }
        }

        // When nothing was written, the previous undo data and text are kept.
        if (ids.Count == 0) return;
        // Undo holds the ids written and the records they replaced.
        _lastAutoAdd = new AutoAddUndo(ids, replaced);
        LastAutoAddText = CertificateTexts.AutoAddNotice(added);
        UndoAutoAddCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(CanUndoAutoAdd));
        OnPropertyChanged(nameof(LastAutoAddText));
        // The toast carries the undo command, so the round can be reversed from it.
        ShowToast(LastAutoAddText, ToastKind.Success, CertificateTexts.AutoAddLog(added), "Geri al", UndoAutoAddCommand);
        // Raised once per round, with the notice text and a pointer to the certificate page.
        CertificateAutoAddRaised?.Invoke(this, $"{LastAutoAddText} · Geri almak için Sertifika takibi'ni açın.");
        RefreshCertificatePages();
    }

    /// <summary>
    /// Carries the auto-add notice text for listeners outside the view model.
    /// </summary>
    public event EventHandler<string>? CertificateAutoAddRaised;
}
