/*
 * Runs the sync page as a screen state machine (Intro, List, Waiting, Preview, Report) over task
 * rows that mirror what the SyncCoordinator reports. Reload pulls the coordinator's task infos,
 * matches them to rows by Id and repairs the selection. It then calls FollowWork, which polls the
 * progress store so that a finished comparison opens the preview and a finished watched run opens
 * the report. Commands start work through Begin: Compare records the id in _waiting and shows the
 * Waiting screen, while StartRun records it in _watched and returns to the list. FollowWork runs
 * only inside Reload, so finished work is noticed only when Reload runs again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels
{
    /// <summary>
    /// Eşitleme. Arayüz olmayan tüm mantık <see cref="SyncCoordinator"/>'da; burada yalnız
    /// o modelin durumu yansıtılır ve istekler ona gider (12.md, 7. bölüm).
    /// </summary>
    public sealed class SyncPageViewModel : PageViewModel
    {
        /// <summary>
        /// Backing field for Screen. The constructor and Reload write it directly, skipping the
        /// setter's notifications; Reload makes up for this by raising change for every property at
        /// its end.
        /// </summary>
        private SyncScreen _screen;
        private SyncTaskRowViewModel _selected;
        private bool _narrow;
        private string _banner;
        private bool _bannerBad;
        private SyncPreviewViewModel _preview;
        private SyncReportViewModel _report;
        /// <summary>
        /// Id of the task whose comparison (preview) run the Waiting screen is waiting for;
        /// Guid.Empty means none. FollowWork clears it once that run has finished, and BackToList
        /// and ShowFailure also clear it.
        /// </summary>
        private Guid _waiting;
        private Guid _watched; // çalışan görev: bitince raporu kendisi göster
        /// <summary>
        /// True when the watched run includes verification; passed to OpenReport as verifyRan when
        /// FollowWork opens the report.
        /// </summary>
        private bool _watchedVerify;
        /// <summary>
        /// Ids of tasks whose wizard asked for verification on the first run. DoSync removes the
        /// id, so only the first sync after the wizard uses RunAndVerify; later syncs use Run.
        /// </summary>
        private readonly HashSet<Guid> _verifyFirstRun = new HashSet<Guid>();

        public ObservableCollection<SyncTaskRowViewModel> Tasks { get; } = new ObservableCollection<SyncTaskRowViewModel>();

        public SyncPageViewModel(ShellViewModel shell) : base(shell, "sync")
        {
            // Coordinator may be null, so every action below checks it and returns early.
            Coordinator = shell.Sync;

            NewTaskCommand = new RelayCommand(NewTask);
            // After the intro is marked read, Refresh runs Reload, which moves off the Intro
            // screen once the coordinator no longer reports IntroNeeded.
            StartCommand = new RelayCommand(() =>
            {
                Coordinator?.MarkIntroRead();
                Refresh();
            });
            ShowNoticeCommand = new RelayCommand(() => Coordinator?.Host.ShowNotice());
            BackToListCommand = new RelayCommand(BackToList);

            // The pattern `_selected is { Info.IsRunning: false }` is false when nothing is
            // selected. These predicates are re-evaluated only when Select or Reload raise
            // CanExecuteChanged.
            CompareCommand = new RelayCommand(() => { if (_selected != null) Compare(_selected.Id); }, () => _selected is { Info.IsRunning: false });
            RunNowCommand = new RelayCommand(RunNow, () => _selected is { Info.IsRunning: false });
            PauseCommand = new RelayCommand(TogglePause, () => _selected != null);
            FixCommand = new RelayCommand(Fix, () => _selected is { Info.IsRunning: false });
            RemoveCommand = new RelayCommand(Remove, () => _selected is { Info.IsRunning: false });
            StopCommand = new RelayCommand(() => { if (_selected != null) Coordinator?.Cancel(_selected.Id); }, () => _selected is { Info.IsRunning: true });
            VerifyCommand = new RelayCommand(() => { if (_selected != null) StartRun(_selected.Id, SyncRunKind.VerifyOnly); }, () => _selected is { Info.IsRunning: false });
            ShowReportCommand = new RelayCommand(() => { if (_selected != null) OpenReport(_selected.Id); }, () => _selected != null);
            OpenVersionFolderCommand = new RelayCommand(OpenVersionFolder);
            OpenInHistoryCommand = new RelayCommand(() => Shell.Navigate("history"));
            CloudDownloadCommand = new RelayCommand(() => AnswerCloud(BulutDosyaKarari.IndirVeKopyala));
            CloudSkipCommand = new RelayCommand(() => AnswerCloud(BulutDosyaKarari.Atla));
            CloudLaterCommand = new RelayCommand(() => { });

            // Without a coordinator the Intro screen is never shown; otherwise the coordinator
            // decides whether the intro comes first.
            _screen = Coordinator == null ? SyncScreen.List : Coordinator.IntroNeeded ? SyncScreen.Intro : SyncScreen.List;
            Reload();

            // The banner is shown only if the shell reports a repaired schedule record while this
            // page is being built.
            if (shell.TakeSyncScheduleRepaired())
                ShowBanner("Zamanlama kaydı onarıldı.", bad: false);
        }

        /// <summary>Eşitleme koordinatörü; veri yolu çözülemüyorsa boş kalır.</summary>
        public SyncCoordinator Coordinator { get; }

        public override string Title => Screen switch
        {
            SyncScreen.Waiting or SyncScreen.Preview => "Karşılaştırma",
            SyncScreen.Report => "Sonuç raporu",
            _ => "Eşitleme",
        };

        public override string Subtitle => Screen is SyncScreen.Waiting or SyncScreen.Preview or SyncScreen.Report
            ? ""
            : "Seçtiğiniz klasörleri seçtiğiniz yere kopyalar. Dosyaların içeriği okunmaz, BraviVo'e gönderilmez.";

        public SyncScreen Screen
        {
            get => _screen;
            private set
            {
                // SetProperty returns false for an unchanged value, so no notifications are raised
                // then. Any new property that depends on Screen must be added to this list, or the
                // view will not refresh it.
                if (!SetProperty(ref _screen, value)) return;
                foreach (var name in new[] { nameof(Title), nameof(Subtitle), nameof(IsIntro), nameof(IsList), nameof(IsWaiting), nameof(IsPreview), nameof(IsReport), nameof(HeaderPrimary), nameof(BreadcrumbParent), nameof(ShowList), nameof(ShowDetail), nameof(ShowEmpty) })
                    OnPropertyChanged(name);
            }
        }

        public bool IsIntro => Screen == SyncScreen.Intro;
        public bool IsList => Screen == SyncScreen.List;
        public bool IsWaiting => Screen == SyncScreen.Waiting;
        public bool IsPreview => Screen == SyncScreen.Preview;
        public bool IsReport => Screen == SyncScreen.Report;

        /// <summary>
        /// Null hides the header button. It appears only on the list screen with a coordinator and
        /// at least one task.
        /// </summary>
        public override PageAction HeaderPrimary => IsList && Coordinator != null && Tasks.Count > 0
            ? new PageAction("Yeni görev", "arti", NewTaskCommand) : null;

        public override string BreadcrumbParent => IsPreview || IsReport || IsWaiting ? "Eşitleme" : null;
        public override ICommand BreadcrumbCommand => BackToListCommand;

        // --- giriş (8.1) ---------------------------------------------------
        public string IntroTitle => "Eşitleme";
        public IReadOnlyList<string> IntroPoints => SyncTexts.IntroPoints;
        public string IntroNoticeLink => "Aydınlatma metni";
        public string IntroStart => "Başla";
        public ICommand StartCommand { get; }
        public ICommand ShowNoticeCommand { get; }

        // --- liste (8.2) ---------------------------------------------------
        public bool HasTasks => Tasks.Count > 0;
        public bool ShowEmpty => IsList && Tasks.Count == 0;
        public string EmptyTitle => "Henüz eşitleme görevi yok.";
        public string EmptyNote => "Bir klasörün kopyasını başka bir yerde güncel tutmak için görev ekleyin.";
        public string NewTaskLabel => "Yeni görev";
        public string TaskListName => "Eşitleme görevleri";
        public ICommand NewTaskCommand { get; }

        public bool Narrow
        {
            get => _narrow;
            set
            {
                if (!SetProperty(ref _narrow, value)) return;
                // When the window widens with nothing selected, the first row is selected so the
                // wide layout does not show an empty detail panel.
                if (!_narrow && _selected == null && Tasks.Count > 0) Select(Tasks[0]);
                OnPropertyChanged(nameof(ShowList));
                OnPropertyChanged(nameof(ShowDetail));
                OnPropertyChanged(nameof(ShowBack));
            }
        }

        /// <summary>
        /// In narrow mode the list and the detail take turns. With a row selected, ShowList is
        /// false and ShowDetail and ShowBack are true; when the selection is cleared, the list
        /// comes back.
        /// </summary>
        public bool ShowList => IsList && HasTasks && (!_narrow || _selected == null);
        // Geniş pencerede hiçbir zaman boş panel verilmez (8.2).
        public bool ShowDetail => IsList && _selected != null;
        public bool ShowBack => _narrow && ShowDetail;

        public SyncTaskRowViewModel SelectedTask
        {
            get => _selected;
            set => Select(value);
        }

        /// <summary>
        /// Returns early when the same row is chosen again. Otherwise it syncs each row's
        /// IsSelected flag, raises change for all properties because the Detail* properties are
        /// computed from _selected, and refreshes the task commands. The casts hold because the
        /// constructor creates each of these commands as a RelayCommand.
        /// </summary>
        private void Select(SyncTaskRowViewModel row)
        {
            if (!SetProperty(ref _selected, row, nameof(SelectedTask))) return;
            foreach (var item in Tasks) item.IsSelected = ReferenceEquals(item, row);
            OnPropertyChanged(string.Empty);
            foreach (var command in new[] { CompareCommand, RunNowCommand, PauseCommand, FixCommand, RemoveCommand, StopCommand, VerifyCommand, ShowReportCommand })
                ((RelayCommand)command).RaiseCanExecuteChanged();
        }

        public string BackLabel => "Geri";

        /// <summary>
        /// HasBanner follows null. Begin sets Banner to null after a successful start, which hides
        /// the banner.
        /// </summary>
        public string Banner { get => _banner; private set { if (SetProperty(ref _banner, value)) OnPropertyChanged(nameof(HasBanner)); } }
        public bool HasBanner => _banner != null;
        public bool BannerBad { get => _bannerBad; private set => SetProperty(ref _bannerBad, value); }

        public void ShowBanner(string text, bool bad)
        {
            Banner = text;
            BannerBad = bad;
        }

        // --- detay ---------------------------------------------------------
        public string DetailName => _selected?.Name ?? "";
        public string DetailState => _selected?.StateText ?? "";
        /// <summary>
        /// The detail texts read through _selected.Info.Record.Gorev. They have no change events of
        /// their own and are refreshed by the all-properties change in Select and Reload.
        /// </summary>
        public string DetailMode => _selected == null ? "" : SyncTexts.ModeNameOf(_selected.Info.Record.Gorev);
        public IReadOnlyList<string> DetailPairs =>
            _selected == null ? Array.Empty<string>() : _selected.Info.Record.Gorev.Ciftler.Select(SyncTexts.PairLine).ToArray();

        public string DetailSchedule => _selected == null
            ? ""
            : SyncTexts.ScheduleSummary(_selected.Info.Record.Gorev.Zamanlama) + (_selected.Info.Record.Duraklatildi ? " · Zamanlama duraklatıldı" : "");

        public string DetailRetention => _selected == null ? "" : SyncTexts.RetentionText(_selected.Info.Record.Gorev.SurumSaklamaGun);
        public string DetailLastRun => _selected?.LastRunText ?? "";
        public string DetailNextRun => _selected?.NextRunText ?? "";
        public string DetailLastCounts => _selected?.Info.LastNotice?.Ayrinti ?? "";
        public int DetailDeferred => _selected?.Info.Deferred ?? 0;
        public bool HasDeferred => DetailDeferred > 0;

        public bool DetailRunning => _selected?.IsRunning ?? false;
        public bool DetailIdle => !DetailRunning;
        public double DetailPercent => _selected?.Percent ?? 0;
        public bool DetailIndeterminate => _selected?.Indeterminate ?? false;
        public string DetailProgressText => _selected?.StateText ?? "";
        public string PauseLabel => _selected?.Info.Record.Duraklatildi == true ? "Sürdür" : "Duraklat";
        /// <summary>
        /// Pause is offered only for tasks whose schedule type is not Elle.
        /// </summary>
        public bool CanPause => _selected != null && _selected.Info.Record.Gorev.Zamanlama.Tur != ZamanlamaTuru.Elle;

        public bool DetailProblem => _selected?.IsProblem ?? false;
        /// <summary>
        /// True when the selected task has at least one pending cloud-file question. AnswerCloud
        /// answers these questions.
        /// </summary>
        public bool DetailCloudQuestion => (_selected?.Info.CloudQuestions ?? 0) > 0;
        public string DetailCloudQuestionText => SyncTexts.CloudQuestionText(_selected?.Info.CloudQuestions ?? 0);
        public bool DetailRed => _selected?.Info.LastNotice?.Kirmizi == true;
        public string DetailRedText => _selected?.Info.LastNotice?.KirmiziMetin ?? "";

        public ICommand CompareCommand { get; }
        public ICommand RunNowCommand { get; }
        public ICommand PauseCommand { get; }
        public ICommand FixCommand { get; }
        public ICommand RemoveCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand VerifyCommand { get; }
        public ICommand ShowReportCommand { get; }
        public ICommand BackToListCommand { get; }
        public ICommand CloudDownloadCommand { get; }
        public ICommand CloudSkipCommand { get; }
        public ICommand CloudLaterCommand { get; }

        // --- karşılaştırma / rapor -----------------------------------------
        public SyncPreviewViewModel Preview { get => _preview; private set { _preview = value; OnPropertyChanged(nameof(Preview)); } }
        public SyncReportViewModel Report { get => _report; private set { _report = value; OnPropertyChanged(nameof(Report)); } }

        public ICommand OpenVersionFolderCommand { get; }
        public ICommand OpenInHistoryCommand { get; }

        public string WaitingText => "Karşılaştırma hazırlanıyor…";
        /// <summary>
        /// Looks up the row of the waited task. With no such row, for example when _waiting is
        /// Guid.Empty, the bar reads 0 and is shown as indeterminate.
        /// </summary>
        public double WaitingPercent => Tasks.FirstOrDefault(t => t.Id == _waiting)?.Percent ?? 0;
        public bool WaitingIndeterminate => Tasks.FirstOrDefault(t => t.Id == _waiting)?.Indeterminate ?? true;

        // --- yazılım -------------------------------------------------------
        public override void Refresh() => Reload();

        /// <summary>
        /// Matches rows to coordinator data by Id and updates existing rows in place, so row
        /// objects and the selected reference stay the same. Example: rows [A, B] with coordinator
        /// tasks [C, A] end up as [A, C]: B is removed, A is updated and C is appended.
        /// </summary>
        private void Reload()
        {
            if (Coordinator == null) { OnPropertyChanged(string.Empty); return; }
            if (_screen == SyncScreen.Intro && !Coordinator.IntroNeeded) _screen = SyncScreen.List;

            var infos = Coordinator.Tasks();
            // Runs backwards so that RemoveAt does not shift indexes that have not been visited
            // yet.
            for (var i = Tasks.Count - 1; i >= 0; i--)
                if (infos.All(x => x.Id != Tasks[i].Id)) Tasks.RemoveAt(i);
            foreach (var info in infos)
            {
                var existing = Tasks.FirstOrDefault(t => t.Id == info.Id);
                if (existing == null) Tasks.Add(new SyncTaskRowViewModel(info));
                else existing.Update(info);
            }

            // A selected task that has disappeared is deselected. The lines after it then write
            // _selected directly, and notifications wait until the end of the method.
            if (_selected != null && Tasks.All(t => t.Id != _selected.Id)) Select(null);
            if (_selected == null && !_narrow && Tasks.Count > 0) _selected = Tasks[0];
            // Points the selection at the row with the same Id now in Tasks. First cannot fail,
            // because the step above cleared any selection that has no matching row.
            if (_selected != null) _selected = Tasks.First(t => t.Id == _selected.Id);
            foreach (var item in Tasks) item.IsSelected = ReferenceEquals(item, _selected);

            // Runs before the all-properties change, so any screen FollowWork switches to is
            // included in that refresh.
            FollowWork();
            OnPropertyChanged(string.Empty);
            foreach (var command in new[] { CompareCommand, RunNowCommand, PauseCommand, FixCommand, RemoveCommand, StopCommand, VerifyCommand, ShowReportCommand })
                ((RelayCommand)command).RaiseCanExecuteChanged();
        }

        /// <summary>Biten karşılaştırma önizlemeye, biten görev rapora düşer.</summary>
        private void FollowWork()
        {
            if (Coordinator == null) return;

            // The waited id is cleared before branching, so a later Reload does not open the same
            // preview again. A non-empty SonucKodu means the comparison failed, and it is shown in
            // a red banner on the list.
            if (_screen == SyncScreen.Waiting && _waiting != Guid.Empty)
            {
                var progress = Coordinator.Store.Ilerleme.Oku(_waiting);
                if (progress != null && progress.Bitti)
                {
                    var id = _waiting;
                    _waiting = Guid.Empty;
                    if (!string.IsNullOrEmpty(progress.SonucKodu))
                    {
                        Screen = SyncScreen.List;
                        ShowBanner("Karşılaştırma yapılamadı. " + EsitKodlari.Aciklama(progress.SonucKodu), bad: true);
                    }
                    else OpenPreview(id);
                }
            }

            // Checked only on the list screen, so while a preview or report is open, the watched
            // run's report waits until the user returns to the list. A finished record from a
            // preview run (Onizleme) does not count.
            if (_watched != Guid.Empty && _screen == SyncScreen.List)
            {
                var progress = Coordinator.Store.Ilerleme.Oku(_watched);
                if (progress != null && progress.Bitti && !progress.Onizleme)
                {
                    var id = _watched;
                    _watched = Guid.Empty;
                    OpenReport(id, verifyRan: _watchedVerify);
                }
            }
        }

        // --- yeni görev / düzelt / kaldır ----------------------------------
        private int NextNumber => Tasks.Count + 1;

        /// <summary>
        /// When the wizard is cancelled or gives no result, nothing happens. Otherwise Reload runs
        /// first so the new row exists before it is selected, and a comparison of the new task
        /// starts at once.
        /// </summary>
        private void NewTask()
        {
            if (Coordinator == null) return;
            var wizard = new SyncWizardViewModel(Coordinator, null, NextNumber);
            if (!Coordinator.Host.ShowWizard(wizard) || wizard.Result == null) return;
            Afterwards(wizard);
            if (wizard.VerifyFirstRun) _verifyFirstRun.Add(wizard.Result.Gorev.Id);
            Reload();
            Select(Tasks.FirstOrDefault(t => t.Id == wizard.Result.Gorev.Id));
            Compare(wizard.Result.Gorev.Id);
        }

        private void Afterwards(SyncWizardViewModel wizard)
        {
            // 12.1 adım 4: görev kaydedildi ama zamanlama kaydı yapılamadı.
            if (wizard.ScheduleFailed)
                Shell.ShowToast("Görev kaydedildi ama zamanlama kaydı yapılamadı. Ayarlar › Eşitleme › Onar ile yeniden deneyin.", ToastKind.Warning);
        }

        /// <summary>
        /// Same flow as NewTask, but the wizard edits the selected task's record and the selection
        /// is left as it is.
        /// </summary>
        private void Fix()
        {
            if (Coordinator == null || _selected == null) return;
            var wizard = new SyncWizardViewModel(Coordinator, _selected.Info.Record, NextNumber);
            if (!Coordinator.Host.ShowWizard(wizard) || wizard.Result == null) return;
            Afterwards(wizard);
            if (wizard.VerifyFirstRun) _verifyFirstRun.Add(wizard.Result.Gorev.Id);
            Reload();
            Compare(wizard.Result.Gorev.Id);
        }

        /// <summary>
        /// Select(null) comes before Reload, so in wide mode Reload falls back to the first
        /// remaining row.
        /// </summary>
        private void Remove()
        {
            if (Coordinator == null || _selected == null) return;
            if (!Shell.ConfirmSyncRemove("Görev kaldırılsın mı?", SyncTexts.RemoveText(_selected.Name), "Görevi kaldır", destructive: true)) return;
            Coordinator.Remove(_selected.Id);
            Select(null);
            Reload();
        }

        private void TogglePause()
        {
            if (Coordinator == null || _selected == null) return;
            // Flips the stored paused flag, and Reload then updates the row and PauseLabel.
            Coordinator.SetPaused(_selected.Id, !_selected.Info.Record.Duraklatildi);
            Reload();
        }

        /// <summary>
        /// Nothing runs directly: it starts a comparison, and the real run starts only from the
        /// preview through DoSync.
        /// </summary>
        private void RunNow()
        {
            if (_selected == null) return;
            Compare(_selected.Id);
        }

        /// <summary>Karşılaştırma: önizleme çalıştırması, eşitlemeden önce.</summary>
        public void Compare(Guid id)
        {
            // When Begin fails, it has already shown the reason in the banner and reloaded, so the
            // current screen stays.
            if (Coordinator == null) return;
            if (!Begin(id, SyncRunKind.Preview)) return;
            _waiting = id;
            Screen = SyncScreen.Waiting;
            Reload();
        }

        /// <summary>
        /// Tries once more only if the coordinator asks for consent and Reconsent returns true. If
        /// consent is still needed, the ConsentNeeded banner is shown. On any failure, Reload
        /// refreshes the row states and false is returned.
        /// </summary>
        private bool Begin(Guid id, SyncRunKind kind)
        {
            if (Coordinator == null) return false;
            var result = Coordinator.Start(id, kind);
            if (result == SyncStartResult.ConsentNeeded && Coordinator.Reconsent(id))
                result = Coordinator.Start(id, kind);
            switch (result)
            {
                case SyncStartResult.Started:
                    Banner = null;
                    return true;
                case SyncStartResult.AlreadyRunning:
                    ShowBanner(EsitKodlari.Aciklama("ESIT_GOREV_CALISIYOR"), bad: true);
                    break;
                case SyncStartResult.ConsentNeeded:
                    ShowBanner(EsitKodlari.Aciklama("ESIT_ONAY_GEREKLI"), bad: true);
                    break;
                case SyncStartResult.TaskInvalid:
                    ShowBanner("Görev tanımı geçerli değil; Düzelt ile açıp denetleyin.", bad: true);
                    break;
                default:
                    ShowBanner(EsitKodlari.Aciklama("ESIT_BEKLENMEDIK"), bad: true);
                    break;
            }
            Reload();
            return false;
        }

        /// <summary>
        /// Used for verify-only runs and for syncs started from the preview. Returning to the list
        /// lets FollowWork open the report once the run finishes.
        /// </summary>
        private void StartRun(Guid id, SyncRunKind kind)
        {
            if (!Begin(id, kind)) return;
            _watched = id;
            // Both verifying run kinds set the flag; Run and Preview do not.
            _watchedVerify = kind is SyncRunKind.VerifyOnly or SyncRunKind.RunAndVerify;
            Screen = SyncScreen.List;
            Reload();
        }

        /// <summary>Karşılaştırma ekranı: çalışma bitti, plan önizleme defterinden okundu (12.2).</summary>
        public void OpenPreview(Guid id)
        {
            // The task info and the stored preview are both required; if either is missing, the
            // list screen comes back with a red banner. The preview's sync action calls back into
            // DoSync.
            if (Coordinator == null) return;
            var info = Coordinator.Find(id);
            var preview = Coordinator.Store.Ilerleme.OnizlemeOku(id);
            if (info == null || preview == null)
            {
                Screen = SyncScreen.List;
                ShowBanner("Karşılaştırma yapılamadı.", bad: true);
                return;
            }
            var vm = new SyncPreviewViewModel(info, preview, p => DoSync(p));
            vm.NoSpaceReason = SpaceProblem(info, preview);
            Preview = vm;
            Screen = SyncScreen.Preview;
        }

        /// <summary>Diskte kopyalanacaktan az yer varsa neden; yoksa boş (3.3, 7). Ağ yolu denenmez.</summary>
        private string SpaceProblem(SyncTaskInfo info, OnizlemeKaydi record)
        {
            if (Coordinator == null) return null;
            foreach (var pair in record.Ciftler)
            {
                var needs = pair.Plan.Ozet.KopyalanacakBayt;
                var cift = info.Record.Gorev.Ciftler.FirstOrDefault(c => c.Id == pair.CiftId);
                if (cift == null || needs <= 0) continue;
                // tryWrite is false, so the probe does not try writing to the target.
                var probe = Coordinator.Host.Probe(cift.Hedef, tryWrite: false);
                if (probe.FreeBytes is { } free && free < needs)
                    return SyncTexts.NoSpace(needs - free);
            }
            return null;
        }

        private void DoSync(SyncPreviewViewModel preview)
        {
            // Exactly 100 updates goes ahead without a prompt; 101 or more asks first, and
            // declining leaves the preview open.
            if (Coordinator == null || !preview.CanSync) return;
            // 12.2: 100'den fazla güncelleme varsa çalışmadan önce sorulur.
            if (preview.UpdateCount > 100 &&
                !Shell.ConfirmSyncRemove("Çok sayıda dosya güncellenecek", SyncTexts.ConfirmManyText(preview.UpdateCount), "Eşitle", destructive: false))
                return;
            var id = preview.Task.Id;
            // Remove returns true only when the id was present, so RunAndVerify is used once per
            // wizard request.
            var kind = _verifyFirstRun.Remove(id) ? SyncRunKind.RunAndVerify : SyncRunKind.Run;
            Preview = null;
            StartRun(id, kind);
        }

        /// <summary>Rapor ekranı; çalışma bitti, rapor defterleri diskten okundu (12.3).</summary>
        public void OpenReport(Guid id, bool verifyRan = false)
        {
            if (Coordinator == null) return;
            var info = Coordinator.Find(id);
            if (info == null) return;
            // VerifyRan defaults to false, so reports opened from ShowReportCommand or AnswerCloud
            // are built without the verification flag.
            Report = new SyncReportViewModel(info, Coordinator.LastReports(info.Record.Gorev)){VerifyRan = verifyRan};
            Screen = SyncScreen.Report;
        }

        private void BackToList()
        {
            // Only the waiting state is dropped. _watched is kept, so the report of a task that is
            // still running can still open on the list.
            _waiting = Guid.Empty;
            Preview = null;
            Report = null;
            Screen = SyncScreen.List;
            Reload();
        }

        private void OpenVersionFolder()
        {
            if (Coordinator == null || Report == null) return;
            // Only the first pair's target is used. The versions subfolder is opened if it exists;
            // otherwise the target itself is opened, with any trailing backslash trimmed before
            // Combine.
            var cift = Report.Task.Record.Gorev.Ciftler.FirstOrDefault();
            if (cift == null) return;
            var dir = Path.Combine(cift.Hedef.TrimEnd('\\'), "_Pusula sürümleri");
            if (!Coordinator.Host.OpenFolder(Directory.Exists(dir) ? dir : cift.Hedef))
                Shell.ShowToast("Görev kaydedilemedi. Değişiklikleri denetleyip yeniden deneyin.", ToastKind.Error);
        }

        private void AnswerCloud(BulutDosyaKarari choice)
        {
            if (Coordinator == null) return;
            // The task shown in the report takes precedence; otherwise the selected task is used;
            // with neither, nothing is saved.
            var id = Report?.Task.Id ?? _selected?.Id;
            if (id == null) return;
            Coordinator.SetCloudChoice(id.Value, choice);
            Shell.ShowToast("Kaydedildi.", ToastKind.Success);
            Reload();
            // Rebuilds the open report so it shows the updated cloud question counts.
            if (Report != null) OpenReport(id.Value);
        }

        /// <summary>Planlı çalıştırma başarısız oldu (7, Arka plan): görev seçilir, durumu üst şeritte gösterilir.</summary>
        public void ShowFailure(Guid taskId)
        {
            // Reload runs first so the failed task's row exists. _watched is left unchanged, and
            // the banner adds the row's current state text.
            Reload();
            _waiting = Guid.Empty;
            Preview = null;
            Report = null;
            Screen = SyncScreen.List;
            var row = Tasks.FirstOrDefault(t => t.Id == taskId);
            if (row != null)
            {
                Select(row);
                ShowBanner("Zamanlı görev çalışmadı; sonucu aşağıda. " + row.StateText, bad: true);
            }
        }
    }
}
