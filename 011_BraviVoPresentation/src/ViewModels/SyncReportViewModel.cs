/*
 * Turns a task's run reports into report-screen data. The constructor flattens every report line
 * into Rows and also collects deferred lines and verification-code lines into separate lists.
 * Counts, DurationLine and CloudQuestions sum over all reports on each read. The headline,
 * breakdown and red fields read from the notice, and fall back to empty or false when there are no
 * reports. The creator sets VerifyRan through init, and it affects VerifyText only when no
 * verification issues exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraviVo.Esitleme;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels
{
    /// <summary>The report of one task: counts, duration, verification and the notice wording.</summary>
    public sealed class SyncReportViewModel : ObservableObject
    {
        public SyncReportViewModel(SyncTaskInfo task, IReadOnlyList<CalismaRaporu> reports)
        {
            Task = task;
            Reports = reports;
            // Notice stays null when there are no reports, and the properties below read it with
            // ?. for that reason.
            Notice = reports.Count == 0 ? null : CalismaBildirimi.Olustur(reports);
            var lines = new List<SyncReportRow>();
            var deferred = new List<SyncReportRow>();
            var issues = new List<SyncReportRow>();
            foreach (CalismaRaporu rapor in reports)
            {
                foreach (RaporSatiri s in rapor.Satirlar)
                {
                    // Detail is filled from EsitKodlari.Aciklama only when the line has a
                    // non-empty code.
                    var row = new SyncReportRow(s.Yol, ActionText(s), (s.Kod is { Length: > 0 } k ? EsitKodlari.Aciklama(k) : ""), s.Boyut);
                    lines.Add(row);
                    // Deferred lines also stay in Rows, and one row can appear in both Deferred
                    // and VerifyIssues.
                    if (s.Islem == "Ertelendi")
                    {
                        deferred.Add(row);
                    }
                    // Uses an ordinal prefix match, so any code beginning with ESIT_DOGRULAMA
                    // counts as a verification issue.
                    if (s.Kod is { } code && code.StartsWith("ESIT_DOGRULAMA", StringComparison.Ordinal))
                    {
                        issues.Add(row);
                    }
                }
            }
            Rows = lines;
            Deferred = deferred;
            VerifyIssues = issues;
            // Uses the same prefix test over the same lines, so this is true exactly when
            // VerifyIssues has at least one row.
            VerifiedAnywhere = reports.Any(r => r.Satirlar.Any(l => l.Kod is { } k && k.StartsWith("ESIT_DOGRULAMA", StringComparison.Ordinal)));
        }

        /// <summary>
        /// Islem values not listed here are shown unchanged.
        /// </summary>
        private static string ActionText(RaporSatiri line) => line.Islem switch
        {
            "Kopyala" => "Kopyalandı",
            "Guncelle" => "Güncellendi, eski hâli saklandı",
            "Sil" => "Silindi, eski hâli saklandı",
            "AdDegistir" => "Adı düzeltildi",
            "Hata" => "Hata",
            "Ertelendi" => "Ertelendi",
            "Atlandı" => "Atlandı",
            _ => line.Islem,
        };

        public SyncTaskInfo Task { get; }
        public IReadOnlyList<CalismaRaporu> Reports { get; }
        public CalismaBildirimi Notice { get; }

        public string Title => "Sonuç raporu";
        public bool HasReport => Reports.Count > 0;
        public string EmptyText => "Bu görevin henüz raporu yok.";
        public IReadOnlyList<SyncReportRow> Rows { get; }
        public IReadOnlyList<SyncReportRow> Deferred { get; }
        public IReadOnlyList<SyncReportRow> VerifyIssues { get; }
        public bool VerifiedAnywhere { get; }
        public bool HasDeferred => Deferred.Count > 0;
        public bool HasRows => Rows.Count > 0;

        public string Headline => Notice?.Metin ?? "";
        public string Breakdown => Notice?.Ayrinti ?? "";
        public bool IsRed => Notice?.Kirmizi ?? false;
        public string RedText => Notice?.KirmiziMetin ?? "";

        /// <summary>
        /// Returns an empty list when there are no reports. "Değişen" adds updated and conflict
        /// counts together. N0 uses current-culture grouping, so 12345 shows as "12.345" under
        /// Turkish culture.
        /// </summary>
        public IReadOnlyList<SyncCount> Counts => Reports.Count == 0
            ? Array.Empty<SyncCount>()
            : new[]
        {
            new SyncCount("Kopyalanan", Sum(r => r.Sayilar.Kopyalanan).ToString("N0")),
            new SyncCount("Değişen", Sum(r => r.Sayilar.Guncellenen + r.Sayilar.Cakisma).ToString("N0")),
            new SyncCount("Silinen", Sum(r => r.Sayilar.Silinen).ToString("N0")),
            new SyncCount("Sürüme alınan", Sum(r => r.Sayilar.SurumeAlinan).ToString("N0")),
            new SyncCount("Aynı", Sum(r => r.Sayilar.Ayni).ToString("N0")),
            new SyncCount("Atlanan", Sum(r => r.Sayilar.Atlanan).ToString("N0")),
            new SyncCount("Ertelenen", Sum(r => r.Sayilar.Ertelenen).ToString("N0")),
            new SyncCount("Hata", Sum(r => r.Sayilar.Hata).ToString("N0"))
        };

        private int Sum(Func<CalismaRaporu, int> f) => Reports.Sum(f);

        public string DurationLine
        {
            get
            {
                if (Reports.Count == 0)
                {
                    return "";
                }
                // Elapsed time adds up each report's own span rather than the time from first
                // start to last end. Two runs of 2 and 3 minutes give 5 minutes even if they were
                // hours apart.
                TimeSpan elapsed = TimeSpan.FromTicks(Reports.Sum(r => (r.Bitis - r.Baslangic).Ticks));
                long bytes = Reports.Sum(r => r.Sayilar.Bayt);
                string rate = SyncTexts.ReportRate(bytes, elapsed);
                // The rate segment is left out when ReportRate returns an empty string.
                return SyncTexts.ReportDuration(elapsed) + " · " + SyncTexts.FormatBytes(bytes) + (rate.Length > 0 ? " · " + rate : "");
            }
        }

        public bool VerifyRan { get; init; }

        /// <summary>
        /// Verification issues take priority over the success text. With no issues and VerifyRan
        /// false, the text is empty and HasVerifyText is false.
        /// </summary>
        public string VerifyText => VerifyIssues.Count > 0
            ? SyncTexts.ReportVerifyIssues(VerifyIssues.Count)
            : VerifyRan ? "Doğrulanan kopyaların hepsi kaynakla aynı." : "";

        public bool HasVerifyText => VerifyText.Length > 0;

        /// <summary>
        /// A report with no Bulut value counts as zero questions.
        /// </summary>
        public int CloudQuestions => Reports.Sum(r => r.Bulut?.Sorulacak ?? 0);
        public bool HasCloudQuestion => CloudQuestions > 0;
        public string CloudQuestionText => SyncTexts.CloudQuestionText(CloudQuestions);
    }
}
