/*
 * Exposes the sync default settings as text, boolean and index properties for a settings page.
 * Every setter funnels its edit through Commit, which hands a record `with` copy to the
 * coordinator's ChangeSettings, shows a saved or refused toast and then announces that every
 * property changed. Each getter rereads the coordinator's current settings through S, so the page
 * always reflects what was actually kept. Text that fails to parse is passed on as 0 or -1 for
 * ChangeSettings to judge. Schedule status comes from ReconcileSchedules, is cached on first read
 * and is refreshed by Repair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels
{
    /// <summary>The sync defaults settings group.</summary>
    public sealed class SyncSettingsViewModel : ObservableObject
    {
        private readonly ShellViewModel _shell;
        private readonly SyncCoordinator _sync;
        /// <summary>
        /// A null value means the status has not been read yet. ScheduleText fills it on first
        /// access.
        /// </summary>
        private SyncScheduleState? _schedule;

        public SyncSettingsViewModel(ShellViewModel shell, SyncCoordinator sync)
        {
            _shell = shell;
            _sync = sync;
            RepairCommand = new RelayCommand(Repair);
            ClearHistoryCommand = new RelayCommand(ClearHistory);
            ShowNoticeCommand = new RelayCommand(() => _sync.Host.ShowNotice());
            _schedule = null;
        }

        /// <summary>
        /// There is no local copy of the settings, so each read sees whatever ChangeSettings last
        /// left in place.
        /// </summary>
        private EsitlemeAyarlari S => _sync.Settings;

        private void Commit(Func<EsitlemeAyarlari, EsitlemeAyarlari> change)
        {
            if (_sync.ChangeSettings(change))
            {
                _shell.ShowToast("Kaydedildi.", ToastKind.Success);
            }
            else
            {
                // The value was refused: tell the user, the prior value stays.
                _shell.ShowToast("Girdiğiniz değer geçerli değil; önceki değer korundu.", ToastKind.Warning);
            }
            // An empty property name notifies every binding. Without it, a refused value would
            // stay visible in its control, for example "abc" typed into Retention, instead of
            // reverting to the kept value.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Trimmed text is parsed with NumberStyles.None, so "12" gives 12 while "-5", "1.5" and
        /// "1,000" all fail. Null text also fails.
        /// </summary>
        private static bool Number(string text, out int value) => int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value);

        public string RateTitle => "Hız sınırı (MB/sn)";
        public string RateNote => "Boş bırakırsanız sınır olmaz. Kopyalama arka planda ve düşük öncelikle çalışır.";
        public string Rate
        {
            // A null limit is shown as empty text, matching the blank-means-no-limit input.
            get => S.HizSiniriMBs?.ToString(CultureInfo.InvariantCulture) ?? "";
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    Commit(s => s with { HizSiniriMBs = null });
                }
                else if (Number(value, out int n))
                {
                    Commit(s => s with { HizSiniriMBs = n });
                }
                else
                {
                    // Unparseable text such as "fast" is committed as 0 rather than ignored.
                    Commit(s => s with { HizSiniriMBs = 0 });
                }
            }
        }

        public string BatteryTitle => "Pilde de çalış";
        public string BatteryNote => "Kapalıyken zamanlı görevler pilde başlamaz. Bilgisayar uykudan uyandırılmaz.";
        public bool Battery
        {
            get => S.PildeCalis;
            set
            {
                // An unchanged value returns early, so no toast appears and no reconciliation
                // runs.
                if (value == S.PildeCalis)
                {
                    return;
                }
                Commit(s => s with { PildeCalis = value });
                // Schedule reconciliation runs after every commit attempt, including a refused
                // one.
                _sync.ReconcileSchedules();
                OnPropertyChanged(nameof(ScheduleText));
            }
        }

        public IReadOnlyList<string> CloudOptions { get; } = new[] { "Her seferinde sor", "İndir ve kopyala", "Atla" };
        public string CloudTitle => "Yalnızca bulutta duran dosyalar (genel ayar)";
        public string CloudNote => "Görevin kendi seçimi yoksa bu geçerlidir. Sorulmadan hiçbir dosya indirilmez.";
        public int CloudIndex
        {
            // The index follows the CloudOptions order. Any value other than the two listed, Sor
            // included, shows as index 0.
            get => S.VarsayilanBulutKarari switch
            {
                BulutDosyaKarari.IndirVeKopyala => 1,
                BulutDosyaKarari.Atla => 2,
                _ => 0
            };
            set
            {
                // An out-of-range index such as -1 or 7 maps to Sor.
                BulutDosyaKarari choice = value switch
                {
                    1 => BulutDosyaKarari.IndirVeKopyala,
                    2 => BulutDosyaKarari.Atla,
                    _ => BulutDosyaKarari.Sor
                };
                if (choice != S.VarsayilanBulutKarari)
                {
                    Commit(s => s with { VarsayilanBulutKarari = choice });
                }
            }
        }

        public string RetentionTitle => "Yeni görevlerde eski hâlleri sakla (gün)";
        public string Retention
        {
            get => S.VarsayilanSurumSaklamaGun.ToString(CultureInfo.InvariantCulture);
            // Unlike the index setters, this one commits even when the text is unchanged, and
            // invalid text becomes 0.
            set => Commit(s => s with { VarsayilanSurumSaklamaGun = Number(value, out int n) ? n : 0 });
        }

        public IReadOnlyList<string> ConflictOptions { get; } = new[] { "İki kopyayı da sakla", "Yeni olan kazansın (eskisi sürüm klasörüne)" };
        public string ConflictTitle => "İki yönlü çakışmada (yeni görevler)";
        public int ConflictIndex
        {
            // Only YeniOlanKazanir shows as 1; every other rule shows as 0.
            get => S.VarsayilanCakisma == CakismaKurali.YeniOlanKazanir ? 1 : 0;
            set
            {
                var rule = value == 1 ? CakismaKurali.YeniOlanKazanir : CakismaKurali.IkiKopyayiSakla;
                if (rule != S.VarsayilanCakisma)
                {
                    Commit(s => s with { VarsayilanCakisma = rule });
                }
            }
        }

        public string ThresholdTitle => "Kırmızı uyarı eşiği";
        public string ThresholdNote => "Değişen dosyaların payı bu orana ve en az şu dosya sayısına ulaşınca bildirim kırmızı uyarı olur. Görev durmaz; eski hâller zaten saklanır.";
        public string RatioLabel => "Oran (%)";
        public string MinLabel => "En az dosya";
        public string Ratio
        {
            // The stored value is a fraction and is shown as a whole percentage, so 0.333 becomes
            // 33.3 and displays as "33".
            get => Math.Round(S.DegisimUyariOrani * 100).ToString("0", CultureInfo.InvariantCulture);
            // Typing "40" commits 0.4, "150" commits 1.5, and unparseable text commits -1.
            set => Commit(s => s with { DegisimUyariOrani = Number(value, out int p) ? p / 100.0 : -1 });
        }
        public string MinFiles
        {
            get => S.DegisimUyariEnAz.ToString(CultureInfo.InvariantCulture);
            set => Commit(s => s with { DegisimUyariEnAz = Number(value, out int n) ? n : 0 });
        }

        public string ReportTitle => "Raporları sakla (gün)";
        public string ReportNote => "Boş bırakırsanız raporlar görev kaldırılana ya da geçmiş temizlenene kadar saklanır. Raporlar dosya adları içerir ve yalnız bu bilgisayarda durur.";
        public string ReportDays
        {
            get => S.RaporSaklamaGun?.ToString(CultureInfo.InvariantCulture) ?? "";
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    // A blank entry commits null, which the note describes as keeping reports
                    // until removal or clearing. Invalid text commits 0.
                    Commit(s => s with { RaporSaklamaGun = null });
                }
                else
                {
                    Commit(s => s with { RaporSaklamaGun = Number(value, out int n) ? n : 0 });
                }
            }
        }

        public string ScheduleTitle => "Zamanlama kaydı";
        public string RepairLabel => "Onar";
        public string ScheduleText
        {
            get
            {
                // The ??= operator means only the first read calls ReconcileSchedules. Later reads
                // reuse the cached state until Repair replaces it.
                SyncScheduleState state = _schedule ??= _sync.ReconcileSchedules();
                // The status text starts from the registered and total counts, appends the failure
                // count only when it is above zero, and adds the repaired sentence last.
                return SyncTexts.ScheduleStatus(state.Registered, state.Total)
                    + (state.Failed > 0 ? " · " + SyncTexts.ScheduleStatusFailed(state.Failed) : "")
                    + (state.Repaired ? " · Zamanlama kaydı onarıldı." : "");
            }
        }

        public string ClearHistoryLabel => "Eşitleme geçmişini temizle";
        public string NoticeLabel => "Eşitleme";
        public ICommand RepairCommand { get; }
        public ICommand ClearHistoryCommand { get; }
        public ICommand ShowNoticeCommand { get; }

        private void Repair()
        {
            // The cache is replaced before the notice is raised, so ScheduleText shows the fresh
            // result. The toast is a warning when any registration failed.
            _schedule = _sync.ReconcileSchedules();
            OnPropertyChanged(nameof(ScheduleText));
            _shell.ShowToast(_schedule.Failed == 0 ? "Kaydedildi." : "Görev kaydedildi ama zamanlama kaydı yapılamadı. Ayarlar › Eşitleme › Onar ile yeniden deneyin.",
                _schedule.Failed == 0 ? ToastKind.Success : ToastKind.Warning);
        }

        private void ClearHistory()
        {
            // Declining the confirmation returns without touching the history.
            if (!_shell.ConfirmSyncRemove("Eşitleme geçmişi silinsin mi?", "Çalışma raporları ve geçmiş satırları silinir. Hedeflere kopyalanmış dosyalara ve sürüm klasörlerine dokunulmaz. Bu işlem geri alınamaz.", "Geçmişi temizle", true))
            {
                return;
            }
            _sync.ClearHistory();
            _shell.ShowToast("Kaydedildi.", ToastKind.Success);
        }
    }
}
