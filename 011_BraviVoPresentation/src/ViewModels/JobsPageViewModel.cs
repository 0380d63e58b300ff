/*
 * Builds the jobs page from the shell's portal assessments. Refresh drops card-hidden portals,
 * sorts the remaining tiles into the configured category tabs, and picks the visible tab from the
 * shell's stored home tab. It then derives the summary, the issue banner, the readiness flag,
 * recent events and technical rows from that same list. Tab commands write the chosen key back to
 * the shell and call Refresh again, so the selection survives each rebuild and all derived values
 * are recomputed together.
 */
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Services;

namespace BraviVo.Presentation.ViewModels;

public sealed class JobsPageViewModel : PageViewModel
{
    public JobsPageViewModel(ShellViewModel shell) : base(shell, "jobs")
    {
        ShowHistoryCommand = new RelayCommand(() => shell.Navigate("history"));
        HideTechnicalCommand = new RelayCommand(() => shell.ShowTechnicalDetails = false);
        Refresh();
    }

    public ICommand ShowHistoryCommand { get; }
    public override string Title => "e-İmza ve mühür";
    public override string Subtitle => "İşlemi seçin, gerekli ortamı birlikte hazırlayalım.";
    public override bool ShowScanButton => true;

    public SummaryViewModel? Summary { get; private set; }
    public IReadOnlyList<JobTabViewModel> Tabs { get; private set; } = Array.Empty<JobTabViewModel>();
    public IReadOnlyList<JobSectionViewModel> Sections { get; private set; } = Array.Empty<JobSectionViewModel>();
    public IssueViewModel? Issue { get; private set; }
    public bool HasIssue => Issue is not null;
    /// <summary>Hiç tarama yapılmamışken "sorun" yerine nötr bir durum gösterilir.</summary>
    public bool ShowNotCheckedBanner => Issue is { IsWarning: false };
    /// <summary>Üst dilimde zaten gösterilen "kontrol yapılmadı" durumu burada tekrarlanmaz.</summary>
    public bool HasIssueBelow => HasIssue && !ShowNotCheckedBanner;
    /// <summary>Gösterilen tüm işlemler hazırsa true.</summary>
    public bool AllReady { get; private set; }
    public IReadOnlyList<HistoryEvent> RecentEvents { get; private set; } = Array.Empty<HistoryEvent>();
    public bool HasNoEvents => RecentEvents.Count == 0;
    public string NoEventsText => Shell.IsDemoMode
        ? "Henüz işlem yok. Kontrol düğmesiyle demo kaydı oluşturabilirsiniz."
        : "Henüz işlem kaydı yok.";

    public bool ShowTechnicalDetails => Shell.ShowTechnicalDetails;
    public IReadOnlyList<InfoRow> TechnicalRows { get; private set; } = Array.Empty<InfoRow>();
    public ICommand HideTechnicalCommand { get; }

    public override void Refresh()
    {
        var all = Shell.AssessAll().Where(x => !Shell.HiddenByCard(x.Profile)).ToArray();
        var tabs = Texts.JobTabs.Select(t =>
        {
            // Tiles follow the tab's category order, and within a category the order AssessAll
            // returns; a tab whose categories match no portal ends up empty.
            var items = t.Categories.SelectMany(g => all.Where(x => x.Profile.Group == g))
                .Select(x => Shell.JobTile(x.Profile, x.Assessment))
                .ToArray();
            // The health flag is checked against the full list, not just this tab, so the public
            // tab's note depends on whether any health portal is shown at all.
            return (t.Key, t.Label, items, note: TabNote(t.Key, all.Any(x => x.Profile.Group == "Sağlık İşlemleri")));
        }).ToArray();

        // A stored home tab that is unknown or empty falls back to "all", for example when the
        // card filter hides every portal in it.
        var home = tabs.Any(t => t.Key == Shell.HomeTab && t.items.Length > 0) ? Shell.HomeTab : "all";
        // The "all" tab always comes first, and its count is the sum of the category tabs' item
        // counts; empty category tabs get no tab.
        var metas = new List<JobTabViewModel> { new("all", "Tümü", tabs.Sum(t => t.items.Length), home == "all", SelectTab("all")) };
        metas.AddRange(tabs.Where(t => t.items.Length > 0).Select(t => new JobTabViewModel(t.Key, t.Label, t.items.Length, home == t.Key, SelectTab(t.Key))));
        Tabs = metas;

        var sections = new List<JobSectionViewModel>();
        // With "all" selected, every non-empty tab becomes a titled section; otherwise only the
        // home tab's section is kept, and its title is hidden.
        sections.AddRange(tabs.Where(t => t.items.Length > 0 && (home == "all" || home == t.Key))
            .Select(t => new JobSectionViewModel(t.Label, home == "all", t.items, t.note)));
        Sections = sections;

        Summary = SummaryViewModel.For(Shell, all.Select(x => x.Assessment).ToArray());
        Issue = BuildIssue(all);
        AllReady = all.All(x => x.Assessment.IsReady);
        RecentEvents = Shell.Events.Take(4).ToArray();
        TechnicalRows = BuildTechnicalRows();
        // An empty property name tells WPF bindings that every property changed, so one rebuild
        // refreshes all derived values in the view.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Returns a section footer. The tax tab gets the e-YMM note only while it is in the catalog's
    /// later list. The public tab gets the health-data note only when health portals are shown,
    /// plus an e-Reçetem line if that is listed later. All other tabs get null.
    /// </summary>
    private string? TabNote(string tab, bool healthShown)
    {
        var roadmap = Shell.Catalog.Portals.Later;
        switch (tab)
        {
            case "vergi":
                if (!roadmap.Contains("e-YMM Tasdik Raporları")) return null;
                return "e-YMM Tasdik Raporları · sonraki sürüm";
            case "kamu":
                if (!healthShown) return null;
                var ready = "Sağlık işlerinde hasta, muayene veya reçete verisi okunmaz.";
                return ready + (roadmap.Contains("e-Reçetem") ? "\ne-Reçetem · sonraki sürüm" : "");
            default:
                return null;
        }
    }

    /// <summary>
    /// Demo mode gets fixed descriptive rows, a missing snapshot gives one not-checked row, and
    /// otherwise rows are read from the last inventory snapshot.
    /// </summary>
    private IReadOnlyList<InfoRow> BuildTechnicalRows()
    {
        if (Shell.IsDemoMode)
            return new[]
            {
                new InfoRow("Kart ara yazılımı", "Seçili cihaz ailesine göre"),
                new InfoRow("Java", "Yalnız gerektiren işte"),
                new InfoRow("Yerel yardımcı", "Doğrulanmış profil"),
            };
        if (Shell.Snapshot is null)
            return new[] { new InfoRow("Durum", "Kontrol yapılmadı") };
        var s = Shell.Snapshot;
        return new[]
        {
            new InfoRow("Kart ara yazılımı", Related(s, "akis", "etoken")),
            new InfoRow("Java", Related(s, "java")),
            new InfoRow("Yerel yardımcılar", Related(s, "arksigner", "edevlet-helper")),
            new InfoRow("PC/SC", s.Pcsc.Code == "NO_READER" ? "Okuyucu yok" : $"{s.Pcsc.Readers.Count} okuyucu · kod {s.Pcsc.Code}"),
            new InfoRow("Sertifika sondası", s.Certificates is null ? "Çalışmadı" : $"kod {s.Certificates.Code} · {s.Certificates.Candidates.Count} sertifika (tür yalnız doğrulanmış eşlemeyle)"),
            new InfoRow("Tarama uyarıları", s.Warnings.Count == 0 ? "Yok" : string.Join(", ", s.Warnings)),
        };
    }

    /// <summary>
    /// Storing the key on the shell before Refresh is what makes the rebuilt tabs mark it as
    /// selected.
    /// </summary>
    private RelayCommand SelectTab(string key) => new(() => { Shell.HomeTab = key; Refresh(); });

    private IssueViewModel? BuildIssue(IReadOnlyList<(PortalProfile Portal, PortalAssessment Assessment)> all)
    {
        // All is true on an empty list, so with no portals shown the neutral not-checked issue
        // appears; unlike the other two cases, it is built with false as its last argument.
        if (all.All(x => x.Assessment.State == PortalState.NotChecked))
            return new IssueViewModel("Kontrol yapılmadı", "Bu bilgisayar için henüz sonuç yok", "Salt-okunur kontrol başlatın",
                "Tarama yalnız okur: kurulum, imza veya PIN işlemi yapılmaz. Kart okuyucu, kart ve kurulum izleri ayrı değerlendirilir.",
                Array.Empty<string>(), "Bilgisayarı kontrol et", Shell.ScanCommand, false);
        var problem = all.Where(x => !x.Assessment.IsReady).ToArray();
        if (problem.Length == 0) return null;
        var sharedProblem = Shell.IsDemoMode && Shell.SelectedDemoScenario.Scenario == DemoScenario.Shared && !Shell.DemoRepaired;
        // Groups are ordered by size, with ties broken by ordinal code. For example, NO_CARD×3,
        // JAVA×3 and one other make JAVA primary, giving "3 işlem bu durumdan etkileniyor · 2
        // farklı durum daha".
        var groups = problem.GroupBy(x => x.Assessment.Code, StringComparer.Ordinal)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).ToArray();
        var primary = groups[0].ToArray();
        var listed = primary.Select(x => x.Portal.Name).ToList();
        // At most five names are listed: seven affected portals show five names followed by "+2
        // işlem".
        var etkilenenler = listed.Take(5).Concat(listed.Count > 5 ? new[] { $"+{listed.Count - 5} işlem" } : Array.Empty<string>()).ToArray();
        var affected = $"{primary.Length} işlem bu durumdan etkileniyor" + (groups.Length > 1 ? $" · {groups.Length - 1} farklı durum daha" : "");
        if (sharedProblem) return new IssueViewModel("1 ortak sorun", affected, "E-imza ara yazılımı kontrol edilmeli",
            "Her portal için yeniden kurulum yapmayız. Ortak bileşen bir kez değerlendirilir; etkilenen işlemler yeniden test edilir.",
            etkilenenler, "Düzeltme planını incele", new RelayCommand(Shell.ReviewRepairPlan), true);
        // Outside demo mode, reader or card codes lead to a fresh scan; otherwise the action opens
        // a primary-group portal, preferring public-edevlet when present.
        var hardwareFirst = groups[0].Key is "NO_CARD" or "NO_READER" or "PCSC_UNAVAILABLE" or "CARD_PRESENCE_UNKNOWN";
        var target = primary.Select(x => x.Portal).FirstOrDefault(p => p.Id == "public-edevlet") ?? primary[0].Portal;
        return new IssueViewModel(primary.Length > 1 ? "1 ortak durum" : "Hazırlık için kontrol gerekli", affected, Texts.IssueTitle(groups[0].Key), Texts.DecisionMessage(groups[0].Key),
            etkilenenler, hardwareFirst && !Shell.IsDemoMode ? "Yeniden kontrol et" : "Ayrıntıyı görüntüle",
            hardwareFirst && !Shell.IsDemoMode ? Shell.ScanCommand : new RelayCommand(() => Shell.OpenPortal(target.Id)), true);
    }

    /// <summary>
    /// Matches components by package id, lists each display name once, and marks the result as
    /// unverified traces.
    /// </summary>
    private static string Related(InventorySnapshot s, params string[] ids)
    {
        var names = s.Components.Where(c => ids.Contains(c.PackageId)).Select(c => c.DisplayName).Distinct().ToArray();
        return names.Length == 0 ? "Bu yöntemle bulunamadı" : string.Join(" · ", names) + " (iz; doğrulanmadı)";
    }
}
