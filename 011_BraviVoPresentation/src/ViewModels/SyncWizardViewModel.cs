/*
 * Backs a three-step wizard that creates or edits a sync task record. The constructor fills the
 * fields either from coordinator defaults or from an existing GorevKaydi through Load. It then
 * wires commands that move between steps, add or remove folder pairs, pick a template, cancel or
 * save. Next and Save call Validate, which rebuilds the whole EsitlemeGorevi through Build and
 * sorts validator codes between step 2 and step 3. Save then packs the task into a GorevKaydi for
 * the coordinator. The result is exposed through Saved, Closed, Result and ScheduleFailed for the
 * hosting view to read.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed class SyncWizardViewModel : ObservableObject
{
    /// <summary>
    /// Holds the chosen template. A new task starts from the enum's default value until the user
    /// picks one; an edited task gets it from Load.
    /// </summary>
    private SyncTemplate _template;
    private string _name;
    private string _retention;
    private bool _newerWins;
    private SyncCloudChoice _cloudChoice;
    private string _exclude;
    private bool _verifyFirstRun;
    private bool _advancedOpen;
    /// <summary>
    /// Null for a new task. When set, it is the record being edited, and Build and Save copy any
    /// field the wizard does not show from it.
    /// </summary>
    private readonly GorevKaydi? _existing;
    private int _step = 1;
    private SyncScheduleChoice _schedule = SyncScheduleChoice.Daily;
    private string _time = "22:00";
    private string _hours = "6";
    private string _include = "";
    private string _maxMb = "";
    private bool _excludeDatabases = true;
    private bool _checkOpenFiles = true;

    /// <summary>
    /// Validator codes shown on the folders step (step 2); any other code returned by
    /// GorevDogrulayici is shown on step 3.
    /// </summary>
    private static readonly string[] Step2Codes =
    [
        "ESIT_GOREV_ADI_GECERSIZ", "ESIT_CIFT_YOK", "ESIT_YOL_GECERSIZ", "ESIT_YOL_UZUN",
        "ESIT_KORUNAN_KLASOR", "ESIT_KLASOR_ICICE", "ESIT_AYNI_KLASOR", "ESIT_SURUCU_KOKU",
        "ESIT_HEDEF_CAKISMASI", "ESIT_DONGU", "ESIT_SABLON_KIP_UYUMSUZ", "ESIT_KAYNAK_YOK", "ESIT_HEDEF_YOK",
    ];

    public ObservableCollection<SyncPairDraft> Pairs { get; } = new();
    public ObservableCollection<SyncDayOption> DayOptions { get; } = new();
    public ObservableCollection<string> Errors { get; } = new();

    public IReadOnlyList<string> ScheduleOptions { get; } =
        ["Yalnız ben başlatınca", "Her gün", "Seçtiğim günlerde", "Her … saatte bir"];

    public IReadOnlyList<string> CloudOptions { get; } =
        ["Genel ayarı izle", "Her seferinde sor", "İndir ve kopyala", "Atla"];

    public IReadOnlyList<string> ModeOptions { get; } =
    [
        SyncTexts.ModeName(EsitlemeKipi.Guncelle),
        SyncTexts.ModeName(EsitlemeKipi.Yansit),
        SyncTexts.ModeName(EsitlemeKipi.IkiYonlu),
    ];

    public SyncWizardViewModel(SyncCoordinator coordinator, GorevKaydi? existing = null,
        int nextNumber = 1)
    {
        Coordinator = coordinator;
        _existing = existing;
        // Retention, conflict rule, exclusions and name are seeded from settings first, and Load
        // overwrites them when editing; DayOptions must exist before Load so it can tick the
        // stored days.
        var s = coordinator.Settings;
        _retention = s.VarsayilanSurumSaklamaGun.ToString(CultureInfo.InvariantCulture);
        _newerWins = s.VarsayilanCakisma == CakismaKurali.YeniOlanKazanir;
        _exclude = string.Join(Environment.NewLine, Suzgec.VarsayilanHaric);
        _name = SyncTexts.DefaultTaskName(nextNumber);
        // DayFor maps index 0 to Monday and index 6 to Sunday, so the list reads Monday to Sunday.
        for (var i = 0; i < 7; i++) DayOptions.Add(new SyncDayOption(DayFor(i), false));
        if (existing is null)
        {
            // A new task always starts with one empty pair, because RemovePair never lets the list
            // drop below one.
            Pairs.Add(new SyncPairDraft(this, Guid.NewGuid(), "", "", EsitlemeKipi.Guncelle));
            ApplyTemplateDefaults();
        }
        else
            Load(existing);

        NextCommand = new RelayCommand(Next);
        BackCommand = new RelayCommand(() =>
        {
            // Going back clears messages so errors from a later step don't linger on an earlier
            // one.
            if (_step > 1) { Step = _step - 1; ClearErrors(); }
        });
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(() =>
        {
            // Cancel only sets Closed, and Saved stays false; the view can tell the two outcomes
            // apart by checking Saved.
            Closed = true;
            OnPropertyChanged(nameof(Closed));
        });
        // The add button is enabled only while there are fewer than 50 pairs.
        AddPairCommand = new RelayCommand(() => AddPair(), () => Pairs.Count < 50);
        SelectTemplateCommand = new RelayCommand(p =>
        {
            // Accepts either the enum value itself or its name as a string, for example "Mirror"
            // passed as a command parameter from markup.
            if (p is SyncTemplate t) Template = t;
            else if (p is string sp && Enum.TryParse<SyncTemplate>(sp, out var parsed))
                Template = parsed;
        });
    }

    public SyncCoordinator Coordinator { get; }

    public bool IsEdit => _existing is not null;

    public string Title => IsEdit ? "Eşitleme görevini düzelt" : "Yeni eşitleme görevi";

    public bool HasErrors => Errors.Count > 0;

    public bool Saved { get; private set; }

    public bool Closed { get; private set; }

    public GorevKaydi? Result { get; private set; }

    public bool ScheduleFailed { get; private set; }

    public bool VerifyFirstRun
    {
        get => _verifyFirstRun;
        set => SetProperty(ref _verifyFirstRun, value);
    }

    public int Step
    {
        get => _step;
        private set
        {
            // Every step-derived property is raised here, because they all read _step rather than
            // being stored.
            if (SetProperty(ref _step, value))
            {
                OnPropertyChanged(nameof(StepTitle));
                OnPropertyChanged(nameof(StepLine));
                OnPropertyChanged(nameof(IsStep1));
                OnPropertyChanged(nameof(IsStep2));
                OnPropertyChanged(nameof(IsStep3));
                OnPropertyChanged(nameof(IsLastStep));
                OnPropertyChanged(nameof(CanGoBack));
            }
        }
    }

    public string StepTitle => _step switch
    {
        1 => "Ne yapmak istiyorsunuz?",
        2 => "Klasörler",
        _ => "Ne zaman çalışsın?",
    };

    public string StepLine => SyncTexts.StepLine(_step);

    public bool IsStep1 => _step == 1;
    public bool IsStep2 => _step == 2;
    public bool IsStep3 => _step == 3;
    public bool IsLastStep => _step == 3;
    public bool CanGoBack => _step > 1;

    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand AddPairCommand { get; }
    public ICommand SelectTemplateCommand { get; }

    public SyncTemplate Template
    {
        get => _template;
        set
        {
            // Returns early when the value is unchanged, so re-selecting the same template doesn't
            // reset pair modes.
            if (!SetProperty(ref _template, value)) return;
            // Defaults are applied only for new tasks, so editing never overwrites a stored
            // schedule or retention.
            if (!IsEdit) ApplyTemplateDefaults();
            // Every pair's mode is overwritten to match the template, so per-pair choices are lost
            // on a template change.
            foreach (var pair in Pairs) pair.Mode = ModeOf(value, pair.Mode);
            OnPropertyChanged(nameof(IsBackup));
            OnPropertyChanged(nameof(IsUpdate));
            OnPropertyChanged(nameof(IsMirror));
            OnPropertyChanged(nameof(IsTwoWay));
            OnPropertyChanged(nameof(ShowPairMode));
            OnPropertyChanged(nameof(ShowConflict));
        }
    }

    public bool IsBackup => _template == SyncTemplate.Backup;
    public bool IsUpdate => _template == SyncTemplate.Update;
    public bool IsMirror => _template == SyncTemplate.Mirror;
    public bool IsTwoWay => _template == SyncTemplate.TwoWay;
    public bool ShowPairMode => _template != SyncTemplate.Backup;

    public bool ShowConflict =>
        _template == SyncTemplate.TwoWay || Pairs.Any(p => p.Mode == EsitlemeKipi.IkiYonlu);

    /// <summary>
    /// Mirror gives Yansit, TwoWay gives IkiYonlu, and Backup or Update give Guncelle; the current
    /// argument does not affect the result.
    /// </summary>
    private static EsitlemeKipi ModeOf(SyncTemplate template, EsitlemeKipi current) => template switch
    {
        SyncTemplate.Mirror => EsitlemeKipi.Yansit,
        SyncTemplate.TwoWay => EsitlemeKipi.IkiYonlu,
        _ => EsitlemeKipi.Guncelle,
    };

    private void ApplyTemplateDefaults()
    {
        // Backup forces a daily 22:00 run with 30 days of retention.
        if (_template == SyncTemplate.Backup)
        {
            Schedule = SyncScheduleChoice.Daily;
            Time = "22:00";
            Retention = 30.ToString(CultureInfo.InvariantCulture);
            return;
        }
        // When any other template is chosen, a schedule still sitting on the backup preset (Daily
        // at 22:00) is switched back to Manual. A user-changed time is left alone.
        if (Schedule == SyncScheduleChoice.Daily && Time == "22:00")
            Schedule = SyncScheduleChoice.Manual;
    }

    public string TaskName
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value)) ClearErrors();
        }
    }

    public SyncPairDraft AddPair()
    {
        var pair = new SyncPairDraft(this, Guid.NewGuid(), "", "", ModeOf(_template, EsitlemeKipi.Guncelle));
        Pairs.Add(pair);
        // Each pair's remove button depends on the pair count, so every pair's CanExecute must be
        // refreshed after the count changes.
        foreach (var p in Pairs) p.RemoveCommand.RaiseCanExecuteChanged();
        return pair;
    }

    public void RemovePair(SyncPairDraft pair)
    {
        // Refuses to remove the last pair, so Pairs is never empty after construction.
        if (Pairs.Count <= 1) return;
        Pairs.Remove(pair);
        foreach (var p in Pairs) p.RemoveCommand.RaiseCanExecuteChanged();
    }

    public void ClearErrors()
    {
        if (Errors.Count == 0) return;
        Errors.Clear();
        OnPropertyChanged(nameof(HasErrors));
    }

    /// <summary>
    /// Returns false for a new task. For an edit, it checks consent on a copy of the record whose
    /// cloud-pair list holds only this pair, so OnayDurumu treats the pair as cloud-marked. It
    /// returns true only when the result is OnayEksikligi.Yok.
    /// </summary>
    public bool HasConsentOnRecord(SyncPairDraft pair)
    {
        if (_existing is null) return false;
        return (_existing with { BulutCiftleri = [pair.Id] })
            .OnayDurumu(pair.Id, "1.0", pair.Cloud.Service, pair.Target.Trim()) == OnayEksikligi.Yok;
    }

    public SyncScheduleChoice Schedule
    {
        get => _schedule;
        set
        {
            if (SetProperty(ref _schedule, value))
            {
                OnPropertyChanged(nameof(ScheduleIndex));
                OnPropertyChanged(nameof(ShowTime));
                OnPropertyChanged(nameof(ShowDays));
                OnPropertyChanged(nameof(ShowHours));
                ClearErrors();
            }
        }
    }

    public int ScheduleIndex
    {
        get => (int)_schedule;
        // The index is the enum's numeric value, clamped to 0–3 to match the four ScheduleOptions
        // entries, so the list order must follow the enum order.
        set => Schedule = (SyncScheduleChoice)Math.Clamp(value, 0, 3);
    }

    public bool ShowTime => _schedule is SyncScheduleChoice.Daily or SyncScheduleChoice.Days;
    public bool ShowDays => _schedule == SyncScheduleChoice.Days;
    public bool ShowHours => _schedule == SyncScheduleChoice.Hours;

    public string Time
    {
        get => _time;
        set
        {
            if (SetProperty(ref _time, value)) ClearErrors();
        }
    }

    public string Hours
    {
        get => _hours;
        set
        {
            if (SetProperty(ref _hours, value)) ClearErrors();
        }
    }

    public string Retention
    {
        get => _retention;
        set
        {
            if (SetProperty(ref _retention, value)) ClearErrors();
        }
    }

    public bool AdvancedOpen
    {
        get => _advancedOpen;
        set => SetProperty(ref _advancedOpen, value);
    }

    public bool NewerWins
    {
        get => _newerWins;
        set => SetProperty(ref _newerWins, value);
    }

    public int CloudChoiceIndex
    {
        get => (int)_cloudChoice;
        set
        {
            // Out-of-range indexes are clamped to the four CloudOptions entries, the same way as
            // ScheduleIndex.
            if (SetProperty(ref _cloudChoice, (SyncCloudChoice)Math.Clamp(value, 0, 3)))
                OnPropertyChanged(nameof(CloudChoiceIndex));
        }
    }

    public string Exclude
    {
        get => _exclude;
        set => SetProperty(ref _exclude, value);
    }

    public string Include
    {
        get => _include;
        set => SetProperty(ref _include, value);
    }

    public string MaxMb
    {
        get => _maxMb;
        set => SetProperty(ref _maxMb, value);
    }

    public bool ExcludeDatabases
    {
        get => _excludeDatabases;
        set => SetProperty(ref _excludeDatabases, value);
    }

    public bool CheckOpenFiles
    {
        get => _checkOpenFiles;
        set => SetProperty(ref _checkOpenFiles, value);
    }

    /// <summary>
    /// Example: i = 6 gives (6 + 1) % 7 = 0, which is DayOfWeek.Sunday.
    /// </summary>
    private static DayOfWeek DayFor(int i) => (DayOfWeek)((i + 1) % 7);

    private void Load(GorevKaydi entry)
    {
        // Load writes the backing fields directly, so no change notifications or ClearErrors run
        // during construction.
        var task = entry.Gorev;
        _name = task.Ad;
        // The template is inferred from the first pair's mode unless the task is a YedekAl backup;
        // a task with no pairs falls through to Update.
        _template = task.Sablon == GorevSablonu.YedekAl
            ? SyncTemplate.Backup
            : task.Ciftler.FirstOrDefault()?.Kip switch
            {
                EsitlemeKipi.Yansit => SyncTemplate.Mirror,
                EsitlemeKipi.IkiYonlu => SyncTemplate.TwoWay,
                _ => SyncTemplate.Update,
            };

        foreach (var pair in task.Ciftler)
        {
            Pairs.Add(new SyncPairDraft(this, pair.Id, pair.Kaynak, pair.Hedef, pair.Kip)
            {
                MarkedCloud = entry.BulutCiftleri.Contains(pair.Id)
                              && !Coordinator.Host.DetectCloud(pair.Hedef).InCloud,
            });
        }

        _retention = task.SurumSaklamaGun.ToString(CultureInfo.InvariantCulture);
        _newerWins = task.Cakisma == CakismaKurali.YeniOlanKazanir;
        _cloudChoice = entry.BulutKarari switch
        {
            null => SyncCloudChoice.Follow,
            BulutDosyaKarari.Sor => SyncCloudChoice.Ask,
            BulutDosyaKarari.IndirVeKopyala => SyncCloudChoice.Download,
            _ => SyncCloudChoice.Skip,
        };
        _exclude = string.Join(Environment.NewLine, task.Suzgec.Haric);
        _include = string.Join(Environment.NewLine, task.Suzgec.Dahil);
        // Bytes are shown as whole megabytes with integer division, for example 5,242,880 gives
        // "5" and 1,500,000 gives "1".
        _maxMb = task.Suzgec.EnBuyukBoyut is long maxBytes
            ? (maxBytes / 1048576L).ToString(CultureInfo.InvariantCulture)
            : "";
        _excludeDatabases = task.Suzgec.VeritabaniDosyalariniHaricTut;
        _checkOpenFiles = task.AcikDosya.Denetle;

        var schedule = task.Zamanlama;
        _schedule = schedule.Tur switch
        {
            ZamanlamaTuru.Gunluk => SyncScheduleChoice.Daily,
            ZamanlamaTuru.SecilenGunler => SyncScheduleChoice.Days,
            ZamanlamaTuru.SaatteBir => SyncScheduleChoice.Hours,
            _ => SyncScheduleChoice.Manual,
        };
        if (schedule.Saat is TimeOnly time)
            _time = time.ToString("HH\\:mm", CultureInfo.InvariantCulture);
        if (schedule.SaatAraligi is int hours)
            _hours = hours.ToString(CultureInfo.InvariantCulture);
        var days = schedule.Gunler;
        // Without stored days, all seven options stay unticked.
        if (days != null)
        {
            foreach (var option in DayOptions)
                option.IsChecked = days.Contains(option.Day);
        }
    }

    /// <summary>
    /// Collects problems into errors instead of throwing, and substitutes fallback values so a
    /// complete task can always be returned for validation.
    /// </summary>
    public EsitlemeGorevi Build(List<string> errors)
    {
        // Splits on CR or LF, trims each line and drops empty ones, for example "a\r\n\r\n b "
        // gives ["a", "b"].
        static string[] Lines(string text) =>
            text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToArray();

        var settings = Coordinator.Settings;
        // Manual runs, and any schedule choice not matched below, keep Zamanlama.Elle.
        var schedule = Zamanlama.Elle;
        switch (_schedule)
        {
            case SyncScheduleChoice.Daily:
            case SyncScheduleChoice.Days:
                // Accepts both "07:05" and "7:05"; a bad time is reported and replaced by 22:00 so
                // the build can continue.
                if (!TimeOnly.TryParseExact(_time.Trim(), ["HH:mm", "H:mm"], CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var time))
                {
                    errors.Add(SyncTexts.ValidationText("ESIT_ZAMANLAMA_GECERSIZ"));
                    time = new TimeOnly(22, 0);
                }
                schedule = _schedule == SyncScheduleChoice.Daily
                    ? new Zamanlama(ZamanlamaTuru.Gunluk, time, null, null)
                    : new Zamanlama(ZamanlamaTuru.SecilenGunler, time,
                        [.. DayOptions.Where(d => d.IsChecked).Select(d => d.Day)], null);
                break;
            case SyncScheduleChoice.Hours:
                // NumberStyles.None rejects signs, spaces and separators, so "-3" or "1,5" parse
                // as 0, and 0 is then reported as an invalid interval.
                schedule = new Zamanlama(ZamanlamaTuru.SaatteBir, null, null,
                    int.TryParse(_hours.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
                        ? hours
                        : 0);
                if (schedule.SaatAraligi == 0)
                    errors.Add(SyncTexts.ValidationText("ESIT_ZAMANLAMA_GECERSIZ"));
                break;
        }

        // An unparsable retention becomes 0 without a message here, so only the task validator can
        // reject it.
        if (!int.TryParse(_retention.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var retention))
            retention = 0;

        long? maxBytes = null;
        if (!string.IsNullOrWhiteSpace(_maxMb))
        {
            // Blank means no limit. "10" gives 10 × 1024 × 1024 = 10,485,760 bytes, while "0" or
            // non-digits add the size message.
            if (long.TryParse(_maxMb.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var mb) && mb > 0)
                maxBytes = mb * 1024L * 1024L;
            else
                errors.Add("En büyük dosya boyutu (MB, boş = sınırsız): geçerli bir sayı yazın.");
        }

        var existing = _existing?.Gorev;
        // The with-expression keeps every field of an edited task that isn't listed here. A new
        // task gets a fresh Id, and an edit keeps its old one.
        return (existing ?? new EsitlemeGorevi()) with
        {
            Id = existing?.Id ?? Guid.NewGuid(),
            Ad = _name.Trim(),
            Sablon = _template == SyncTemplate.Backup ? GorevSablonu.YedekAl : GorevSablonu.Ozel,
            Ciftler =
            [
                .. Pairs.Select(p => new KlasorCifti(p.Id, p.Source.Trim(), p.Target.Trim(),
                    _template == SyncTemplate.Backup ? EsitlemeKipi.Guncelle : p.Mode)),
            ],
            Zamanlama = schedule,
            SurumSaklamaGun = retention,
            Suzgec = new Suzgec
            {
                Haric = Lines(_exclude),
                Dahil = Lines(_include),
                EnBuyukBoyut = maxBytes,
                VeritabaniDosyalariniHaricTut = _excludeDatabases,
            },
            Cakisma = _newerWins ? CakismaKurali.YeniOlanKazanir : CakismaKurali.IkiKopyayiSakla,
            AcikDosya = (existing?.AcikDosya ?? new AcikDosyaAyarlari(true, false, false)) with
            {
                Denetle = _checkOpenFiles,
                KapaninceEsitle = _checkOpenFiles,
            },
            DegisimUyariOrani = existing?.DegisimUyariOrani ?? settings.DegisimUyariOrani,
            DegisimUyariEnAz = existing?.DegisimUyariEnAz ?? settings.DegisimUyariEnAz,
        };
    }

    public IReadOnlyList<string> Validate(int step)
    {
        var messages = new List<string>();
        // Step 1 never receives validator codes, because neither condition matches, and the Build
        // messages are removed below, so step 1 always passes.
        foreach (var code in GorevDogrulayici.Dogrula(Build(messages), Coordinator.Host.ProtectedRoots))
        {
            var isStep2 = Step2Codes.Contains(code);
            if ((step == 2 && isStep2) || (step == 3 && !isStep2))
                messages.Add(SyncTexts.ValidationText(code));
        }
        if (step != 3)
        {
            // Build adds the schedule and size messages whatever step is asked for. Steps 1 and 2
            // drop them so that an unfinished step 3 never blocks an earlier step.
            messages.RemoveAll(m => m == SyncTexts.ValidationText("ESIT_ZAMANLAMA_GECERSIZ")
                                    || m.StartsWith("En büyük dosya boyutu (MB, boş = sınırsız)", StringComparison.Ordinal));
        }
        // Distinct removes duplicates, such as the same message coming from two pairs.
        return [.. messages.Distinct()];
    }

    /// <summary>
    /// Replaces the whole list and raises HasErrors, which the collection does not raise by itself.
    /// </summary>
    private void Show(IEnumerable<string> messages)
    {
        Errors.Clear();
        foreach (var message in messages) Errors.Add(message);
        OnPropertyChanged(nameof(HasErrors));
    }

    private void Next()
    {
        if (_step >= 3) return;
        var messages = Validate(_step);
        Show(messages);
        // Advances only when the current step produced no messages; step 3 is left through Save,
        // not Next.
        if (messages.Count == 0) Step = _step + 1;
    }

    private void Save()
    {
        // Save checks both steps at once, so a problem on step 2 is caught even when the user is
        // on step 3.
        var messages = Validate(2).Concat(Validate(3)).Distinct().ToList();
        Show(messages);
        if (messages.Count > 0)
        {
            // Jumps to step 2 if it has folder problems, otherwise to step 3, so the user lands
            // where the first error is shown.
            Step = Validate(2).Count > 0 ? 2 : 3;
            return;
        }

        var entry = new GorevKaydi
        {
            Gorev = Build(new List<string>()),
            BulutKarari = _cloudChoice switch
            {
                SyncCloudChoice.Ask => BulutDosyaKarari.Sor,
                SyncCloudChoice.Download => BulutDosyaKarari.IndirVeKopyala,
                SyncCloudChoice.Skip => BulutDosyaKarari.Atla,
                _ => null,
            },
            Onaylar = _existing?.Onaylar ?? Array.Empty<YurtDisiOnayi>(),
            Duraklatildi = _existing?.Duraklatildi ?? false,
            Olusturma = _existing?.Olusturma ?? default,
        };
        // Only pairs whose targets are detected in the cloud are passed to the coordinator, keyed
        // by pair Id.
        var clouds = Pairs.Where(p => p.Cloud.InCloud).ToDictionary(p => p.Id, p => p.Cloud);
        var result = Coordinator.Save(entry, clouds);
        switch (result.Outcome)
        {
            case SyncSaveOutcome.Saved:
                Saved = true;
                Closed = true;
                Result = result.Record;
                ScheduleFailed = result.ScheduleFailed;
                OnPropertyChanged(nameof(Saved));
                OnPropertyChanged(nameof(Closed));
                return;
            case SyncSaveOutcome.ConsentRefused:
                // A refused consent keeps the wizard open and unchanged, so the user can retry or
                // cancel.
                Show(["Onay verilmediği için görev kaydedilmedi."]);
                return;
            default:
                // Other outcomes turn the coordinator's codes into text, and show a generic
                // message when no codes came back.
                Show(result.Codes.Select(SyncTexts.ValidationText)
                    .DefaultIfEmpty("Görev kaydedilemedi. Değişiklikleri denetleyip yeniden deneyin.")
                    .Distinct());
                return;
        }
    }
}
