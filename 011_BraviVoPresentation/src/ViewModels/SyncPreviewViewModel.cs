/*
 * Builds the sync preview screen from a preview record. Each pair's plan actions, skipped items
 * and identical items become SyncPreviewRow entries, each tagged with a SyncPreviewTab, while the
 * per-plan summaries and byte totals are added up. The full row list is fixed after construction.
 * Rows is a filtered view of it that Rebuild recomputes whenever SelectedTab or Search changes.
 * Tabs creates fresh tab view models on every read, and each one carries a command that sets
 * SelectedTab. The sync command passes this view model to the supplied callback and is enabled
 * only while NoSpaceReason is null and the task is valid.
 */
using System.Collections.ObjectModel;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed record SyncPreviewRow(string Path, string Action, long Size, SyncPreviewTab Tab)
{
    /// <summary>
    /// Sizes of zero or less give an empty string, so skipped rows, which are built with size 0,
    /// show no size.
    /// </summary>
    public string SizeText => Size <= 0 ? "" : SyncTexts.FormatBytes(Size);

    /// <summary>
    /// Slashes become backslashes so GetFileName takes the last segment, for example "docs/a.txt"
    /// gives "a.txt". If that segment is empty, as when the path ends in a separator, the whole
    /// path is used instead.
    /// </summary>
    public string AutomationName =>
        SyncTexts.RowAutomationName(
            System.IO.Path.GetFileName(Path.Replace('/', '\\')) is { Length: > 0 } ad ? ad : Path,
            Action);
}

/// <summary>
/// Holds an immutable snapshot of one tab. Its selection state is fixed at construction, so the
/// parent replaces the whole set of tabs when the selection changes.
/// </summary>
public sealed class SyncPreviewTabViewModel : ObservableObject
{
    public SyncPreviewTabViewModel(SyncPreviewTab tab, string label, int count,
        bool isSelected, System.Windows.Input.ICommand select)
    {
        Tab = tab;
        Text = SyncTexts.TabLabel(label, count);
        Count = count;
        IsSelected = isSelected;
        SelectCommand = select;
    }

    public SyncPreviewTab Tab { get; }
    public string Text { get; }
    public int Count { get; }
    public bool IsSelected { get; }
    public System.Windows.Input.ICommand SelectCommand { get; }

    /// <summary>
    /// Appends ", seçili" to the selected tab so assistive technology announces which tab is
    /// current.
    /// </summary>
    public string AutomationName =>
        Text + (IsSelected ? ", seçili" : "");
}

public sealed class SyncPreviewViewModel : ObservableObject
{
    /// <summary>
    /// Holds every row across all tabs. It is never changed after the constructor, and only the
    /// filtered _view is replaced.
    /// </summary>
    private readonly IReadOnlyList<SyncPreviewRow> _all;
    private readonly Action<SyncPreviewViewModel> _syncAction;
    private SyncPreviewTab _tab;
    private string _search = "";
    private IReadOnlyList<SyncPreviewRow> _view = Array.Empty<SyncPreviewRow>();
    /// <summary>
    /// A null value means no space problem. Any non-null text blocks syncing through CanSync.
    /// </summary>
    private string? _noSpace;
    private readonly bool _firstRun;

    public SyncPreviewViewModel(
        SyncTaskInfo task, OnizlemeKaydi record,
        Action<SyncPreviewViewModel> syncAction)
    {
        Task = task;
        _syncAction = syncAction;

        // Satırlar kaydın plan listelerinden: kopyalanacak, güncellenecek, silinecek.
        var rows = new List<SyncPreviewRow>();
        // When there is more than one pair, each path gets the prefix "Çift N: ". N is the 1-based
        // position of the pair in the task's pair list, matched by Id, so the third entry gives
        // "Çift 3: ". An Id that is not found makes FindIndex return -1 and gives "Çift 0: ".
        bool coklu = record.Ciftler.Count > 1;
        PlanOzeti toplam = new();
        long boyut = 0;
        // This starts true only if there is at least one pair, and each plan's IlkCalisma is ANDed
        // in. The first-run band therefore shows only when every plan is a first run, and never
        // when there are no pairs.
        bool ilk = record.Ciftler.Count > 0;
        foreach (CiftOnizlemesi cp in record.Ciftler)
        {
            EsitlemePlani p = cp.Plan;
            string onEk = coklu
                ? $"Çift {task.Record.Gorev.Ciftler.ToList().FindIndex(c => c.Id == cp.CiftId) + 1}: "
                : "";
            ilk &= p.IlkCalisma;
            foreach (EsitlemeEylemi e in p.Eylemler)
            {
                // The new and old conflict-copy actions are skipped here; the conflict itself is
                // listed once, from its rename step, by the branch below.
                if (e.Tur == EylemTuru.Kopyala && e.Neden == "ESIT_CAKISMA")
                    continue;
                // Any step marked CakismaAdimi, or any of the three conflict reasons, is routed to
                // the Conflict tab regardless of its action type.
                if (e.CakismaAdimi
                    || e.Neden is "ESIT_CAKISMA" or "ESIT_CAKISMA_YENI_KAZANDI"
                        or "ESIT_CAKISMA_DEGISIM_SILME")
                {
                    // Çakışmada iki kopya saklanır; satır "Çakışma" sekmesine düşer.
                    rows.Add(new SyncPreviewRow(onEk + e.Yol, "Çakışma, iki kopya saklanacak",
                        e.Boyut, SyncPreviewTab.Conflict));
                    continue;
                }
                // Action types other than copy, update and delete fall through to the Update tab
                // with the rename text.
                var (tab, text) = e.Tur switch
                {
                    EylemTuru.Kopyala => (SyncPreviewTab.Copy, "Kopyalanacak"),
                    EylemTuru.Guncelle => (SyncPreviewTab.Update, "Güncellenecek, eski hâli saklanacak"),
                    EylemTuru.Sil => (SyncPreviewTab.Delete, "Silinecek, eski hâli saklanacak"),
                    _ => (SyncPreviewTab.Update, "Adı düzeltilecek"),
                };
                rows.Add(new SyncPreviewRow(onEk + e.Yol, text, e.Boyut, tab));
            }
            foreach (AtlananOge a in p.Atlananlar)
            {
                // Skipped items with code ESIT_HEDEFTE_DEGISMIS go to Untouched. All others go to
                // Skipped, and their text depends on whether the item was deferred.
                bool degisim = a.Kod == "ESIT_HEDEFTE_DEGISMIS";
                string metin = degisim
                    ? "Hedefte değişmiş, dokunulmayacak"
                    : a.Ertelendi
                        ? "Sonraya kalacak: " + EsitKodlari.Aciklama(a.Kod)
                        : "Atlanacak: " + EsitKodlari.Aciklama(a.Kod);
                rows.Add(new SyncPreviewRow(onEk + a.Yol, metin, 0,
                    degisim ? SyncPreviewTab.Untouched : SyncPreviewTab.Skipped));
            }
            foreach (AyniOge o in p.Ayniler)
                rows.Add(new SyncPreviewRow(onEk + o.Yol, "Aynı", o.Boyut, SyncPreviewTab.Same));

            PlanOzeti s = p.Ozet;
            // Each counter is summed field by field across plans. Fields not listed here are not
            // carried into the total, and the byte count is summed separately into boyut.
            toplam = new PlanOzeti
            {
                Kopyalanan = toplam.Kopyalanan + s.Kopyalanan,
                Guncellenen = toplam.Guncellenen + s.Guncellenen,
                Silinen = toplam.Silinen + s.Silinen,
                Cakisma = toplam.Cakisma + s.Cakisma,
                Ayni = toplam.Ayni + s.Ayni,
                Atlanan = toplam.Atlanan + s.Atlanan,
                Ertelenen = toplam.Ertelenen + s.Ertelenen,
                IkiTarafta = toplam.IkiTarafta + s.IkiTarafta,
            };
            boyut += s.KopyalanacakBayt;
        }
        _all = rows;
        _firstRun = ilk;
        // HedefteFazlalik comes from the number of Untouched rows, not from the plan summaries.
        var ozet = new PlanOzeti
        {
            Kopyalanan = toplam.Kopyalanan, Guncellenen = toplam.Guncellenen,
            Silinen = toplam.Silinen, Cakisma = toplam.Cakisma, Ayni = toplam.Ayni,
            Atlanan = toplam.Atlanan, Ertelenen = toplam.Ertelenen,
            IkiTarafta = toplam.IkiTarafta,
            HedefteFazlalik = rows.Count(r => r.Tab == SyncPreviewTab.Untouched),
        };
        Summary = ozet;
        Bytes = boyut;
        // Every enum value gets an entry, including those with zero rows, so Counts[t] can be
        // indexed for any defined tab.
        Counts = Enum.GetValues<SyncPreviewTab>()
            .ToDictionary(t => t, t => rows.Count(r => r.Tab == t));
        // The summary line takes its Untouched and Skipped figures from the rows. A deferred item
        // sits in the Skipped tab, so it counts toward Atlanan in this text, while Summary keeps
        // the plan sums.
        SummaryText = SyncTexts.SummaryLine(ozet with
        {
            HedefteFazlalik = Counts[SyncPreviewTab.Untouched],
            Atlanan = Counts[SyncPreviewTab.Skipped],
        }, boyut);

        SyncCommand = new RelayCommand(() => _syncAction(this), () => CanSync);
        // Opens on the first tab that has rows, or on the enum's default value if every tab is
        // empty. Rebuild must run after _all and _tab are set so Rows starts filled.
        _tab = Enum.GetValues<SyncPreviewTab>().FirstOrDefault(t => Counts[t] > 0);
        Rebuild();
    }

    public SyncTaskInfo Task { get; }
    public PlanOzeti Summary { get; }
    public long Bytes { get; }
    public IReadOnlyDictionary<SyncPreviewTab, int> Counts { get; }

    public string Title => "Karşılaştırma";
    public string TaskName => Task.Name;
    public string SummaryText { get; }

    public bool ShowFirstRunBand => _firstRun;
    public string FirstRunBand =>
        "Bu görevin ilk çalışması. Hiçbir dosya silinmeyecek; üzerine yazılan dosyaların eski hâli “_Pusula sürümleri” klasörüne alınacak.";

    /// <summary>
    /// Counts all rows across every tab, not just the filtered view.
    /// </summary>
    public int RowCount => _all.Count;
    public int UpdateCount => Counts[SyncPreviewTab.Update];

    /// <summary>
    /// A new list is built on every read. For that reason, SelectedTab raises a change for Tabs so
    /// that bindings pick up the new IsSelected values.
    /// </summary>
    public IReadOnlyList<SyncPreviewTabViewModel> Tabs
    {
        get
        {
            var items = new List<SyncPreviewTabViewModel>();
            items.AddRange(Enum.GetValues<SyncPreviewTab>().Select(t =>
                new SyncPreviewTabViewModel(t, TabLabel(t), Counts[t], t == _tab,
                    new RelayCommand(() => SelectedTab = t))));
            return new ReadOnlyCollection<SyncPreviewTabViewModel>(items);
        }
    }

    /// <summary>
    /// The fallback arm gives "Aynı" for Same and for any other value.
    /// </summary>
    private static string TabLabel(SyncPreviewTab t) => t switch
    {
        SyncPreviewTab.Copy => "Kopyalanacak",
        SyncPreviewTab.Update => "Güncellenecek",
        SyncPreviewTab.Delete => "Silinecek",
        SyncPreviewTab.Conflict => "Çakışma",
        SyncPreviewTab.Untouched => "Dokunulmayacak",
        SyncPreviewTab.Skipped => "Atlanacak",
        _ => "Aynı",
    };

    public SyncPreviewTab SelectedTab
    {
        get => _tab;
        // Nothing happens when the same tab is chosen again. Otherwise the filter is rebuilt
        // first, then Tabs is refreshed.
        set { if (SetProperty(ref _tab, value)) { Rebuild(); OnPropertyChanged(nameof(Tabs)); } }
    }

    public string Search
    {
        get => _search;
        // A null value is stored as an empty string so Rebuild can always trim it.
        set { if (SetProperty(ref _search, value ?? "")) Rebuild(); }
    }

    public IReadOnlyList<SyncPreviewRow> Rows
    {
        get => _view;
        // IsEmpty is derived from _view, so it is raised together with Rows.
        private set { _view = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsEmpty)); }
    }

    public bool IsEmpty => _view.Count == 0;
    public string EmptyText => "Bu sekmede dosya yok.";

    private void Rebuild()
    {
        // An empty trimmed query matches every row in the tab. Matching is a case-insensitive,
        // current-culture substring test on the full Path, including any pair prefix, so "çift 2"
        // matches every row of pair 2.
        string q = _search.Trim();
        Rows = new ReadOnlyCollection<SyncPreviewRow>(_all.Where(r =>
            r.Tab == _tab && (q.Length == 0
                || r.Path.Contains(q, StringComparison.CurrentCultureIgnoreCase))).ToList());
    }

    // Yer yetmezse eşitleme başlatılamaz.
    public string? NoSpaceReason
    {
        get => _noSpace;
        set
        {
            // SetProperty returns false when the value is unchanged, which skips the dependent
            // notifications. When the value does change, the command's CanExecute is re-raised so
            // the button follows CanSync.
            if (SetProperty(ref _noSpace, value))
            {
                OnPropertyChanged(nameof(HasNoSpace));
                OnPropertyChanged(nameof(CanSync));
                SyncCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasNoSpace => _noSpace is not null;
    public bool CanSync => _noSpace is null && Task.Valid;
    public RelayCommand SyncCommand { get; }
}
