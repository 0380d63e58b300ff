/*
 * Runs the certificate register page as one view model that switches between five screens: a
 * consent intro, a paged list, an editor form, a record detail view and a four-step spreadsheet
 * import. A component gate overrides all of them. All persistence and dialogs go through the
 * Shell. The model keeps a snapshot of the records in _records; Refresh reloads it from
 * Shell.CertificateRecords, then RefreshList rebuilds the status chips, the owner filter options
 * and the visible page of rows. Every mode change goes through SetMode, which calls Refresh. That
 * way, losing consent forces the intro screen and a detail view whose record has vanished falls
 * back to the list. After most changes the model raises OnPropertyChanged with an empty name, so
 * bindings re-read every property.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Core.Spreadsheet;
using BraviVo.Esitleme;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Sertifika takibi: defter, yenileme adımları ve aydınlatma onayı (1.2.0). İsteğe bağlı,
/// tam cihaz üstünde.</summary>
public sealed class CertificatesPageViewModel : PageViewModel
{
    /// <summary>
    /// Rows per list page. The page commands, PageText and the page clamp in RefreshList all
    /// compute from this value.
    /// </summary>
    public const int PageSize = 50;
    /// <summary>
    /// The Turkish culture only feeds the case-insensitive comparer below, which sorts firm and
    /// owner names by Turkish alphabet rules.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");
    private static readonly StringComparer TurkishOrder =
        StringComparer.Create(Turkish, ignoreCase: true);
    /// <summary>
    /// Current screen. The Is* properties read it only while the component gate is inactive.
    /// </summary>
    private CertificatesMode _mode;
    private bool _consentChecked;
    private string _search = "";
    private ChoiceOption _kindFilter;
    private ChoiceOption _ownerFilter;
    private RegisterStatus? _statusFilter;
    private bool _showRenewed;
    private bool _unassignedOnly;
    /// <summary>
    /// Either "kalan" (orders by ValidUntil) or "firma" (orders by firm name); Sort rejects any
    /// other key.
    /// </summary>
    private string _sortKey = "kalan";
    private bool _sortDescending;
    /// <summary>
    /// Zero-based page number. Filter setters reset it to 0, and RefreshList pulls it back when the
    /// filtered set shrinks.
    /// </summary>
    private int _pageIndex;
    private RelayCommand? _toggleUnassigned;
    /// <summary>
    /// Snapshot of Shell.CertificateRecords. It is replaced in Refresh, after an import, and before
    /// returning to detail after a save.
    /// </summary>
    private IReadOnlyList<RegisterRecord> _records = Array.Empty<RegisterRecord>();
    public IReadOnlyList<ChoiceOption> OwnerFilters { get; private set; } = Array.Empty<ChoiceOption>();
    public IReadOnlyList<StatusChipViewModel> Chips { get; private set; } = Array.Empty<StatusChipViewModel>();
    public IReadOnlyList<CertificateRowViewModel> Rows { get; private set; } = Array.Empty<CertificateRowViewModel>();
    /// <summary>
    /// Null while creating a new record. When editing, the id, source, hashes, renewal step,
    /// replacement link and creation time are carried from it into the saved record.
    /// </summary>
    private RegisterRecord? _editing;
    private string _firm = "";
    private string _vkn = "";
    private ChoiceOption _editorKind;
    private string _provider = "";
    private string _until = "";
    private string _owner = "";
    private string _note = "";
    private string _holder = "";
    private string _tckn = "";
    private string _email = "";
    private string _phone = "";
    /// <summary>
    /// Form snapshot taken when the editor opens and after a successful save. HasUnsavedForm
    /// compares it with CurrentForm by tuple value equality.
    /// </summary>
    private (string Firm, string Vkn, string Kind, string Provider, string Until, string Owner, string Note, (string Holder, string Tckn, string Email, string Phone)) _initial;
    private string? _firmError;
    private string? _vknError;
    private string? _untilError;
    private string? _tcknError;
    private string? _emailError;
    private string? _phoneError;
    /// <summary>
    /// Set by OpenDetail and cleared by BackToList. While it is set, Cancel and Save return to the
    /// detail screen instead of the list.
    /// </summary>
    private bool _returnToDetail;
    /// <summary>
    /// Holds an id rather than a record, so DetailRecord always looks up the latest copy in
    /// _records.
    /// </summary>
    private string? _detailId;
    private bool _revealTckn;
    private RelayCommand? _toggleReveal;
    private RelayCommand? _shareWhatsApp;
    private RelayCommand? _shareEmail;
    /// <summary>
    /// Import wizard position: 0 file, 1 column mapping, 2 check, 3 result.
    /// </summary>
    private int _importStep;
    private string? _importError;
    private string? _fileName;
    public IReadOnlyList<ImportMappingViewModel> Mappings { get; private set; } = Array.Empty<ImportMappingViewModel>();
    /// <summary>
    /// Raw rows of the chosen file; row 0 is the header, which LoadTable uses for the mapping
    /// options.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<string>> _table = Array.Empty<IReadOnlyList<string>>();
    /// <summary>
    /// Rows validated by RegisterImport.Check; both the run and the report commands read their
    /// can-execute from this list.
    /// </summary>
    private IReadOnlyList<ImportRow> _checked = Array.Empty<ImportRow>();
    /// <summary>
    /// Number of records the Shell reports as added by the last import run; ResultText derives the
    /// skipped count from it.
    /// </summary>
    private int _added;

    /// <summary>
    /// Builds the filter and editor choice lists, wires every command with its can-execute rule,
    /// and chooses the starting mode before the first Refresh.
    /// </summary>
    public CertificatesPageViewModel(ShellViewModel shell, CertificatesMode? mode = null)
        : base(shell, "certificates")
    {
        // The first option has an empty key, which FilteredRecords and HasFilters treat as "no
        // kind filter".
        KindFilters =
        [
            new ChoiceOption("", "Bütün türler"),
            .. Enum.GetValues<RegisterKind>().Select(k => new ChoiceOption(RegisterCodes.Kind(k), CertificateTexts.KindLabel(k))),
        ];
        _kindFilter = KindFilters[0];
        _ownerFilter = new ChoiceOption("", "Bütün sorumlular");
        // The editor list has no empty option, so a kind is always selected. It uses KindName
        // where the filter list uses KindLabel.
        EditorKinds = Enum.GetValues<RegisterKind>()
            .Select(k => new ChoiceOption(RegisterCodes.Kind(k), CertificateTexts.KindName(k)))
            .ToArray();
        _editorKind = EditorKinds[0];

        // Grant is enabled only while the consent box is ticked; the ConsentChecked setter
        // re-raises can-execute.
        GrantCommand = new RelayCommand(Grant, () => ConsentChecked);
        NoticeCommand = new RelayCommand(Shell.ShowCertificateNotice);
        AddCommand = new RelayCommand(() => OpenEditor());
        ImportCommand = new RelayCommand(OpenImport);
        // Export sends the whole filtered and sorted set across all pages, not just the visible
        // page.
        ExportCommand = new RelayCommand(() =>
            Shell.ExportCertificates(FilteredRecords().ToArray()), () => _records.Count > 0);
        // Backup needs at least one record and is blocked in demo mode. Restore is only blocked in
        // demo mode.
        BackupCommand = new RelayCommand(() => Shell.BackupCertificates(), () => _records.Count > 0 && !Shell.IsDemoMode);
        RestoreCommand = new RelayCommand(() => Shell.RestoreCertificates(), () => !Shell.IsDemoMode);
        ClearFiltersCommand = new RelayCommand(ClearFilters);
        // A non-string command parameter falls back to "kalan".
        SortCommand = new RelayCommand(p => Sort(p as string ?? "kalan"));
        PreviousPageCommand = new RelayCommand(() => { _pageIndex--; RefreshList(); }, () => _pageIndex > 0);
        // Enabled while the next page would start inside the filtered set. With 120 rows: on page
        // 1, 2*50=100<120, so it is enabled; on page 2, 150<120 fails.
        NextPageCommand = new RelayCommand(() => { _pageIndex++; RefreshList(); }, () => (_pageIndex + 1) * PageSize < FilteredCount);
        SaveCommand = new RelayCommand(Save);
        CancelCommand = new RelayCommand(CancelEditor);
        BackCommand = new RelayCommand(BackToList);
        // Renewal steps run from 0 to 4. Completing is allowed below 4 and undoing above 0, both
        // only for active records.
        CompleteStepCommand = new RelayCommand(() => ChangeStep(1), () => DetailRecord is { IsActive: true, RenewalStep: < 4 });
        UndoStepCommand = new RelayCommand(() => ChangeStep(-1), () => DetailRecord is { IsActive: true, RenewalStep: > 0 });
        CopyMessageCommand = new RelayCommand(() => { if (DetailRecord is RegisterRecord rec) Shell.CopyCustomerMessage(rec); });
        DetailEditCommand = new RelayCommand(() => { if (DetailRecord is RegisterRecord rec) OpenEditor(rec); });
        DetailDeleteCommand = new RelayCommand(() => { if (DetailRecord is RegisterRecord rec && Shell.DeleteCertificateRecord(rec)) BackToList(); });

        ChooseFileCommand = new RelayCommand(ChooseFile);
        SampleFileCommand = new RelayCommand(() => Shell.SaveCertificateSample());
        CheckImportCommand = new RelayCommand(CheckImport);
        // Running the import needs at least one Ok or Warning row. The report needs at least one
        // row that is not Ok.
        RunImportCommand = new RelayCommand(RunImport, () => _checked.Any(r => r.State is ImportRowState.Ok or ImportRowState.Warning));
        // Stepping back stops at 0. The wizard state is kept, so moving forward again reuses the
        // loaded table and mappings.
        ImportBackCommand = new RelayCommand(() => { _importStep = Math.Max(0, _importStep - 1); OnPropertyChanged(string.Empty); });
        ImportReportCommand = new RelayCommand(
            () => Shell.SaveImportReport(_checked),
            () => _checked.Any(r => r.State != ImportRowState.Ok));

        // İsteğe bağlı: rıza varsa doğrudan listeye girilir.
        _mode = Shell.CertificateConsent
            ? mode == CertificatesMode.Import ? CertificatesMode.Import : CertificatesMode.List
            : CertificatesMode.Intro;
        // Refresh re-applies the consent rule and loads the snapshot. With consent, only an Import
        // request is honoured; any other requested mode opens the list.
        Refresh();
    }

    public override string Title => "Sertifika takibi";
    /// <summary>
    /// Checks the component gate first, distinguishing a failed component from a ready one. Next
    /// comes missing consent. Only then does it show the active-record count and the last check
    /// time.
    /// </summary>
    public override string Subtitle => IsComponent switch
    {
        true when !Shell.ComponentIsSucceeded => "Veritabanı bileşeni gerekir · diğer özellikler etkilenmez",
        true => "Veritabanı bileşeni hazır",
        _ when !Shell.CertificateConsent => "İsteğe bağlı · kayıtlar yalnız bu bilgisayarda tutulur",
        _ => CertificateTexts.Subtitle(_records.Count(r => r.IsActive), Shell.CertificateSettings.LastCheck),
    };
    /// <summary>
    /// Header buttons appear only on the list screen.
    /// </summary>
    public override PageAction? HeaderPrimary =>
        IsList ? new PageAction("Kayıt ekle", "arti", AddCommand) : null;
    public override PageAction? HeaderSecondary =>
        IsList ? new PageAction("Excel'den al", "excel", ImportCommand) : null;

    public CertificatesMode Mode => _mode;
    /// <summary>Veritabanı bileşeni kapalıyken gösterilen tek ekran (tam cihaz üstünde model; Shell sahip).</summary>
    public bool IsComponent => Shell.ComponentGateActive;
    /// <summary>
    /// Each Is* flag is false while the component gate is active, so the view shows the component
    /// screen alone.
    /// </summary>
    public bool IsIntro => !IsComponent && _mode is CertificatesMode.Intro;
    public bool IsList => !IsComponent && _mode is CertificatesMode.List;
    public bool IsEditor => !IsComponent && _mode is CertificatesMode.Editor;
    public bool IsDetail => !IsComponent && _mode is CertificatesMode.Detail;
    public bool IsImport => !IsComponent && _mode is CertificatesMode.Import;
    /// <summary>
    /// The card proposal banner is hidden on the intro and component screens.
    /// </summary>
    public bool ShowCardProposal => Shell.HasCardProposal && !IsIntro && !IsComponent;

    /// <summary>Demo notu ya da "yerel kayıt okunamadı → defter geçici" notu (yalnız onay verilmişse).</summary>
    public string? Note
    {
        // The demo note wins over the temporary-register note, and the temporary note appears only
        // after consent.
        get
        {
            if (Shell.IsDemoMode) return "Demo: kayıtlar kurgusaldır ve program kapanınca silinir.";
            if (Shell.CertificateRegisterIsTemporary && Shell.CertificateConsent)
                return "Yerel kayıt kullanılamıyor; sertifika defteri yalnız bu oturumda tutulur ve program kapanınca silinir.";
            return null;
        }
    }
    public bool HasNote => Note is not null;
    // ---- rıza ekranı ----------------------------------------------------------------------
    public string IntroTitle => "Müşterilerinizin sertifika sürelerini tek listede izleyin";
    public string IntroLead =>
        "Nitelikli e-imza (NES), mali mühür ve KEP hesaplarının bitiş tarihlerini bu bilgisayarda bir deftere yazar; " +
        "süresi yaklaşanları saatin yanında hatırlatır ve yenileme adımlarını izlemenizi sağlar. Bu özellik isteğe " +
        "bağlıdır; açana kadar hiçbir kayıt tutulmaz.";
    public IReadOnlyList<string> IntroPoints => CertificateTexts.IntroPoints;
    public string ConsentText => "Aydınlatma metnini okudum; sertifika defterinin bu bilgisayarda tutulmasını istiyorum.";

    /// <summary>Aydınlatma metni daha önce onaylanmış ama metin değişmişse true.</summary>
    public bool ConsentChanged =>
        Shell.CertificateSettings is { Consent: true } settings && !settings.CurrentConsent;

    public string ConsentChangedText =>
        "Aydınlatma metni değişti (sürüm 1.4): defter artık ayrı bir veritabanı bileşeninde durur; silmenin kapsamı " +
        "ve 1.0.0'dan kalan eski veri dosyasının saklanması yeniden yazıldı. Sertifika takibini sürdürmek için " +
        "metni okuyup yeniden onaylayın; defteriniz silinmedi.";

    public bool IsSelected => _unassignedOnly;
    /// <summary>
    /// Ticking or unticking the box refreshes GrantCommand's enabled state.
    /// </summary>
    public bool ConsentChecked
    {
        get => _consentChecked;
        set { if (SetProperty(ref _consentChecked, value)) ((RelayCommand)GrantCommand).RaiseCanExecuteChanged(); }
    }
    public ICommand GrantCommand { get; }
    public ICommand NoticeCommand { get; }

    /// <summary>
    /// Re-checks the box because Grant can be invoked directly. Switches to the list only if the
    /// Shell reports consent afterwards; otherwise the intro stays.
    /// </summary>
    private void Grant()
    {
        if (!ConsentChecked) return;
        Shell.GrantCertificateConsent();
        if (Shell.CertificateConsent) SetMode(CertificatesMode.List);
    }

    // ---- liste ---------------------------------------------------------------------------
    public ICommand AddCommand { get; }
    public ICommand ImportCommand { get; }
    public RelayCommand ExportCommand { get; }
    public RelayCommand BackupCommand { get; }
    public RelayCommand RestoreCommand { get; }
    /// <summary>1.3.1: anlık yedek.</summary>
    public string BackupLabel => "Defteri yedekle";
    public string RestoreLabel => "Yedekten geri yükle";
    public string BackupNote => "Şifreli yedek: defteri başka bir bilgisayara taşımak ya da Windows yeniden kurulunca geri almak için.";
    public ICommand ClearFiltersCommand { get; }
    public ICommand SortCommand { get; }
    public RelayCommand PreviousPageCommand { get; }
    public RelayCommand NextPageCommand { get; }
    public string ExportLabel => "Excel'e aktar";
    /// <summary>Excel dosyası kişisel veri içeriyor.</summary>
    public string PersonalDataNote => "Bu dosya kişisel veri içerir; paylaşırken dikkat edin.";

    /// <summary>
    /// Null becomes an empty string. A real change sends the list back to the first page.
    /// </summary>
    public string SearchText
    {
        get => _search;
        set { if (SetProperty(ref _search, value ?? "")) { _pageIndex = 0; RefreshList(); } }
    }
    public IReadOnlyList<ChoiceOption> KindFilters { get; }
    public ChoiceOption SelectedKindFilter
    {
        get => _kindFilter;
        // Null is ignored, so a binding that pushes null while its item list is rebuilt cannot
        // clear the selection.
        set { if (value is not null && SetProperty(ref _kindFilter, value)) { _pageIndex = 0; RefreshList(); } }
    }
    public ChoiceOption SelectedOwnerFilter
    {
        get => _ownerFilter;
        set { if (value is not null && SetProperty(ref _ownerFilter, value)) { _pageIndex = 0; RefreshList(); } }
    }
    public bool ShowRenewed
    {
        get => _showRenewed;
        set { if (SetProperty(ref _showRenewed, value)) { _pageIndex = 0; RefreshList(); } }
    }
    public string ShowRenewedLabel => "Yenilenmiş eski kayıtları göster";
    /// <summary>
    /// True when any inactive record exists; those records stay hidden unless ShowRenewed is on.
    /// </summary>
    public bool HasRenewed => _records.Any(r => !r.IsActive);
    public int FilteredCount { get; private set; }
    public bool IsEmpty => _records.Count == 0;
    /// <summary>
    /// Separates "no records at all" (IsEmpty) from "filters and search matched nothing".
    /// </summary>
    public bool IsFilteredEmpty => !IsEmpty && FilteredCount == 0;
    public bool HasRows => FilteredCount > 0;
    public string EmptyTitle => "Henüz kayıt yok";
    /// <summary>Satır yokken gösterilen kısa yardım metni.</summary>
    public string EmptyText => "İlk kaydı elle ekleyin, Excel'den alın ya da müşterinin kartını takıp bilgisayarı kontrol edin.";
    /// <summary>Arama/süzgeç sonucu boşken gösterilen açıklama.</summary>
    public string FilteredEmptyText => _search.Trim().Length == 0 || HasFilters
        ? BehaviourTexts.FilterEmpty("kayıt")
        : BehaviourTexts.SearchEmpty("kayıt");
    /// <summary>
    /// Blank search or any active filter gives the "clear filters" label; only a non-blank search
    /// with no filters gives "clear search".
    /// </summary>
    public string ClearFiltersLabel => _search.Trim().Length == 0 || HasFilters ? "Süzgeçleri temizle" : "Aramayı temizle";
    /// <summary>
    /// Empty kind and owner keys mean those filters are off.
    /// </summary>
    private bool HasFilters => _kindFilter.Key.Length > 0 || _ownerFilter.Key.Length > 0
        || _statusFilter is not null || _showRenewed || _unassignedOnly;
    /// <summary>
    /// Counts active records only, matching the list, which hides inactive ones by default.
    /// </summary>
    public int UnassignedCount => _records.Count(r => r.IsActive && !r.IsFirmAssigned);
    public bool HasUnassigned => UnassignedCount > 0;
    public bool UnassignedOnly => _unassignedOnly;
    public string UnassignedChipText => "Firma atanmadı";
    public string UnassignedCountText => UnassignedCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string UnassignedChipName =>
        $"Firma atanmadı: {UnassignedCount} kayıt" + (_unassignedOnly ? ", süzgeç seçili" : ", süzmek için seçin");
    /// <summary>
    /// Created on first use. Flipping the unassigned-only flag returns to page one.
    /// </summary>
    public ICommand ToggleUnassignedCommand => _toggleUnassigned ??= new RelayCommand(() =>
    {
        _unassignedOnly = !_unassignedOnly;
        _pageIndex = 0;
        RefreshList();
    });
    /// <summary>
    /// The undo banner for automatic additions appears only on the list screen.
    /// </summary>
    public bool ShowUndoBanner => Shell.CanUndoAutoAdd && IsList;
    public string UndoText => Shell.LastAutoAddText;
    public ICommand UndoCommand => Shell.UndoAutoAddCommand;
    public bool HasPaging => FilteredCount > PageSize;
    /// <summary>
    /// With 120 filtered rows, page 1 reads "51–100 / 120" and page 2 reads "101–120 / 120". No
    /// rows gives an empty string.
    /// </summary>
    public string PageText => FilteredCount == 0 ? ""
        : $"{_pageIndex * PageSize + 1}–{Math.Min(FilteredCount, (_pageIndex + 1) * PageSize)} / {FilteredCount}";
    // ---- 1.1.6 sıralama --------------------------------------------------------------
    public string SortKey => _sortKey;
    /// <summary>
    /// Returns an arrow only for the active sort key.
    /// </summary>
    public string SortGlyph(string key) => _sortKey != key ? "" : _sortDescending ? "↓" : "↑";
    public string FirmSortName => "Firmaya göre sırala" + (_sortKey == "firma" ? _sortDescending ? ", Z'den A'ya" : ", A'dan Z'ye" : "");
    public string LeftSortName => "Kalan güne göre sırala" + (_sortKey == "kalan" ? _sortDescending ? ", çoktan aza" : ", azdan çoğa" : "");
    public string FirmHeader => "Firma" + (_sortKey == "firma" ? _sortDescending ? " ↓" : " ↑" : "");
    public string LeftHeader => "Kalan" + (_sortKey == "kalan" ? _sortDescending ? " ↓" : " ↑" : "");

    /// <summary>
    /// Clicking the active key flips direction; a new key starts ascending. Sequence: kalan
    /// ascending, click kalan gives descending, then click firma gives ascending.
    /// </summary>
    private void Sort(string key)
    {
        if (key != "firma" && key != "kalan") return;
        _sortDescending = _sortKey == key && !_sortDescending;
        _sortKey = key;
        RefreshList();
    }

    // ---- 1.1.6 süzgeçleri temizle, durum göstergeleri süzgeçtir ---------------------------
    private void ClearFilters()
    {
        // Writes the fields directly, bypassing the setters, so only the final RefreshList
        // notifies the view. The owner falls back to the current value if the option list is
        // empty.
        _search = "";
        _kindFilter = KindFilters[0];
        _ownerFilter = OwnerFilters.FirstOrDefault() ?? _ownerFilter;
        _statusFilter = null;
        _showRenewed = false;
        _unassignedOnly = false;
        _pageIndex = 0;
        RefreshList();
    }

    /// <summary>
    /// Clicking the selected status chip clears the status filter; clicking another chip replaces
    /// it.
    /// </summary>
    private void ToggleStatus(RegisterStatus status)
    {
        _statusFilter = _statusFilter == status ? null : status;
        _pageIndex = 0;
        RefreshList();
    }

    /// <summary>Arama: VKN özeti, yalnız rakamdan oluşan arama için VKN parçası, yoksa firma, sertifika
    /// sahibi, sağlayıcı, sorumlu, not ve tür metninde bütün sözcükler aranır.</summary>
    public static bool Matches(RegisterRecord record, string search, string? vknHash = null)
    {
        // The Shell hashes the raw search text; an exact match on the stored VKN hash accepts the
        // record before any text matching.
        if (vknHash is not null && string.Equals(record.FirmVknHash, vknHash, StringComparison.Ordinal))
            return true;
        // A search made only of digits (spaces allowed) and at least three long is matched as a
        // substring of the plain VKN. "123 456" gives digits "123456" against a non-space count of
        // 6, so it qualifies; "12a4" does not.
        var digits = new string(search.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length >= 3 && digits.Length == search.Count(c => !char.IsWhiteSpace(c))
            && record.FirmVkn?.Contains(digits, StringComparison.Ordinal) == true) return true;
        // After folding, an empty word list accepts every record, so a blank search filters
        // nothing.
        var words = TextFold.Tokens(search).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        // The haystack is folded the same way as the search, and each word only has to appear as a
        // substring somewhere in it.
        var haystack = TextFold.Tokens(string.Join(' ',
            record.FirmName, record.HolderName ?? "", RegisterProviders.DisplayName(record.Kind, record.ProviderCode) ?? "", record.Owner ?? "", record.Note ?? "",
            CertificateTexts.KindLabel(record.Kind)));
        return words.All(w => haystack.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>
    /// Applies renewed, unassigned, kind, owner, status and search filters in turn, then sorts.
    /// Export and RefreshList both use this result.
    /// </summary>
    private IEnumerable<RegisterRecord> FilteredRecords()
    {
        var today = Shell.CertificateToday;
        var thresholds = Shell.CertificateThresholds;
        var vknHash = Shell.CertificateVknHash(_search);
        // Owner key "" accepts all records, "-" keeps records without an owner, and any other key
        // needs an ordinal match.
        var filtered = _records
            .Where(r => _showRenewed || r.IsActive)
            .Where(r => !_unassignedOnly || !r.IsFirmAssigned)
            .Where(r => _kindFilter.Key.Length == 0 || RegisterCodes.Kind(r.Kind) == _kindFilter.Key)
            .Where(r => _ownerFilter.Key switch { "" => true, "-" => r.Owner is null, _ => string.Equals(r.Owner, _ownerFilter.Key, StringComparison.Ordinal) })
            .Where(r => _statusFilter is null || r.IsActive && RegisterRules.Status(r, today, thresholds) == _statusFilter)
            .Where(r => Matches(r, _search, vknHash));
        // Firm sort uses the Turkish comparer. Remaining-time sort orders by ValidUntil.
        var ordered = _sortKey == "firma"
            ? _sortDescending ? filtered.OrderByDescending(r => r.FirmName, TurkishOrder) : filtered.OrderBy(r => r.FirmName, TurkishOrder)
            : _sortDescending ? filtered.OrderByDescending(r => r.ValidUntil) : filtered.OrderBy(r => r.ValidUntil);
        // Ties break by firm name and then id, so the order, and with it the paging, is
        // deterministic.
        return ordered.ThenBy(r => r.FirmName, TurkishOrder).ThenBy(r => r.Id, StringComparer.Ordinal);
    }

    /// <summary>
    /// Rebuilds the chips, owner options and current page, then notifies all bindings and the
    /// commands whose state depends on counts and page.
    /// </summary>
    private void RefreshList()
    {
        var today = Shell.CertificateToday;
        var thresholds = Shell.CertificateThresholds;
        var active = _records.Where(r => r.IsActive).ToArray();
        // Chip counts cover every active record, regardless of the other filters. Each chip gets
        // its own toggle command for its status.
        Chips = Enum.GetValues<RegisterStatus>().Select(status => new StatusChipViewModel(
            status,
            CertificateTexts.Status(status, thresholds),
            active.Count(r => RegisterRules.Status(r, today, thresholds) == status),
            _statusFilter == status,
            new RelayCommand(() => ToggleStatus(status)))).ToArray();
        // Owners are de-duplicated by ordinal comparison and sorted in Turkish order. "All" comes
        // first and "no owner" last.
        var owners = _records.Select(r => r.Owner).OfType<string>().Distinct(StringComparer.Ordinal).Order(TurkishOrder).ToArray();
        OwnerFilters =
        [
            new ChoiceOption("", "Bütün sorumlular"),
            .. owners.Select(o => new ChoiceOption(o, o)),
            new ChoiceOption("-", "Sorumlusu yok"),
        ];
        // The rebuilt list holds new option objects, so the selection is matched by key. It falls
        // back to "all" when that owner no longer exists.
        _ownerFilter = OwnerFilters.FirstOrDefault(o => o.Key == _ownerFilter.Key) ?? OwnerFilters[0];

        var filtered = FilteredRecords().ToArray();
        FilteredCount = filtered.Length;
        // Pulls the page back when it starts past the end. On page 2 with 30 rows, 100>=30 gives
        // (30-1)/50=0. With 0 rows, integer division of -1 by 50 also gives 0.
        if (_pageIndex * PageSize >= FilteredCount && _pageIndex > 0) _pageIndex = Math.Max(0, (FilteredCount - 1) / PageSize);
        // Each row captures its own record in its open, edit and delete commands.
        Rows = filtered.Skip(_pageIndex * PageSize).Take(PageSize)
            .Select(r => new CertificateRowViewModel(r, today, thresholds, new RelayCommand(() => OpenDetail(r)), new RelayCommand(() => OpenEditor(r)), new RelayCommand(() => Delete(r))))
            .ToArray();
        // The empty name refreshes every binding; commands are raised separately because their
        // can-execute is not re-queried by property changes.
        OnPropertyChanged(string.Empty);
        ExportCommand.RaiseCanExecuteChanged();
        BackupCommand.RaiseCanExecuteChanged();
        PreviousPageCommand.RaiseCanExecuteChanged();
        NextPageCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The list reloads only when the Shell reports the record as deleted.
    /// </summary>
    private void Delete(RegisterRecord record)
    {
        if (Shell.DeleteCertificateRecord(record)) Refresh();
    }

    // ---- düzenleyici ---------------------------------------------------------------------
    public string EditorTitle => _editing is null ? "Yeni kayıt" : "Kaydı düzenle";
    public IReadOnlyList<ChoiceOption> EditorKinds { get; }
    public ChoiceOption EditorKind
    {
        get => _editorKind;
        set
        {
            // Switching to mali mühür forces the fixed provider name. Switching away keeps
            // whatever provider text is already there.
            if (value is not null && SetProperty(ref _editorKind, value))
            {
                if (EditorKindValue == RegisterKind.MaliMuhur)
                    _provider = RegisterProviders.DisplayName("kamusm");
                OnPropertyChanged(nameof(ProviderOptions));
                OnPropertyChanged(nameof(ShowHolderField));
                OnPropertyChanged(nameof(ProviderEditable));
                OnPropertyChanged(nameof(ProviderReadOnly));
                OnPropertyChanged(nameof(ProviderText));
            }
        }
    }
    /// <summary>
    /// An unknown key falls back to Nes.
    /// </summary>
    public RegisterKind EditorKindValue => RegisterCodes.ParseKind(_editorKind.Key) ?? RegisterKind.Nes;
    public IReadOnlyList<string> ProviderOptions =>
        RegisterProviders.For(EditorKindValue).Select(p => p.Name).ToArray();
    /// <summary>
    /// Editing a field clears its error until the next Save.
    /// </summary>
    public string FirmText { get => _firm; set { if (SetProperty(ref _firm, value ?? "")) FirmError = null; } }
    public string HolderText { get => _holder; set => SetProperty(ref _holder, value ?? ""); }
    public bool ShowHolderField => EditorKindValue == RegisterKind.Nes;
    /// <summary>Firmasız kayıt yalnız düzenlemede görünür; bu alan yeni kaydı açmaz (1.1.3).</summary>
    public bool EditorFirmUnassigned => _editing is { IsFirmAssigned: false };
    public string VknText { get => _vkn; set { if (SetProperty(ref _vkn, value ?? "")) VknError = null; } }
    /// <summary>
    /// While the provider is fixed, the write is dropped and a change notice pushes the stored
    /// value back to the view.
    /// </summary>
    public string ProviderText { get => _provider; set { if (ProviderEditable) SetProperty(ref _provider, value ?? ""); else OnPropertyChanged(nameof(ProviderText)); } }
    /// <summary>Bu tür için sağlayıcı sabit mi? Mali mühürde sağlayıcı her zaman Kamu SM'dir; sabit
    /// sağlayıcının üstüne serbest metin yazılamaz.</summary>
    public bool ProviderEditable => EditorKindValue != RegisterKind.MaliMuhur;
    public bool ProviderReadOnly => !ProviderEditable;
    public string TcknText { get => _tckn; set { if (SetProperty(ref _tckn, value ?? "")) TcknError = null; } }
    public string? TcknError { get => _tcknError; private set { SetProperty(ref _tcknError, value); OnPropertyChanged(nameof(HasTcknError)); } }
    public bool HasTcknError => TcknError is not null;
    /// <summary>
    /// The editor opens with the TCKN field empty even for a saved record; a blank field keeps the
    /// saved number (see Save).
    /// </summary>
    public string TcknHelp => _editing?.HolderTckn is { } saved
        ? $"Kayıtlı: {IdentityNumbers.Mask(saved)}. Değiştirmek için yeni numarayı yazın; boş bırakırsanız kayıtlı numara kalır."
        : "İsteğe bağlı. Yalnız bu bilgisayardaki defterde saklanır; listede ve Excel'de gizli gösterilir.";
    /// <summary>
    /// Always reads back null, so picking the same option again still fires. The pick goes through
    /// ProviderText, which respects ProviderEditable.
    /// </summary>
    public string? ProviderPick { get => null; set { if (!string.IsNullOrEmpty(value)) ProviderText = value; OnPropertyChanged(nameof(ProviderPick)); } }
    public string UntilText { get => _until; set { if (SetProperty(ref _until, value ?? "")) UntilError = null; } }
    public string OwnerText { get => _owner; set => SetProperty(ref _owner, value ?? ""); }
    public string NoteText { get => _note; set => SetProperty(ref _note, value ?? ""); }
    public string? FirmError { get => _firmError; private set { SetProperty(ref _firmError, value); OnPropertyChanged(nameof(HasFirmError)); } }
    public string? VknError { get => _vknError; private set { SetProperty(ref _vknError, value); OnPropertyChanged(nameof(HasVknError)); } }
    public string? UntilError { get => _untilError; private set { SetProperty(ref _untilError, value); OnPropertyChanged(nameof(HasUntilError)); } }
    public bool HasFirmError => FirmError is not null;
    public bool HasVknError => VknError is not null;
    public bool HasUntilError => UntilError is not null;
    // ---- tür alanı -------------------------------------------------------------------------
    public bool EditorIsFromCard => _editing is { Source: RegisterSource.Card };
    public bool EditorKindEditable => !EditorIsFromCard;

    // ---- VKN -----------------------------------------------------------------------------
    public bool EditorHasVkn => _editing?.FirmVknHash is not null;
    public string? VknHelp => _editing is { FirmVkn: null, FirmVknHash: not null }
        ? "Bu kayıtta numaranın yalnız özeti var; numarayı yazabilir ya da kartı takabilirsiniz (kart takılınca kendiliğinden tamamlanır)."
        : "İsteğe bağlı. VKN 10, şahıs firmasında T.C. kimlik numarası 11 rakam. Yalnız bu bilgisayardaki defterde saklanır.";
    public string CardEditNote => "Bu kayıt karttan geldi; tür ve kart eşleştirmesi korunur, bitiş tarihini yeni kart takılınca Pusula önerir.";
    public ICommand SaveCommand { get; }
    public ICommand CancelCommand { get; }

    // ---- 1.2.0 müşteri iletişim bilgisi --------------------------------------------------
    public string EmailText { get => _email; set { if (SetProperty(ref _email, value ?? "")) EmailError = null; } }
    public string PhoneText { get => _phone; set { if (SetProperty(ref _phone, value ?? "")) PhoneError = null; } }
    public string? EmailError { get => _emailError; private set { SetProperty(ref _emailError, value); OnPropertyChanged(nameof(HasEmailError)); } }
    public string? PhoneError { get => _phoneError; private set { SetProperty(ref _phoneError, value); OnPropertyChanged(nameof(HasPhoneError)); } }
    public bool HasEmailError => EmailError is not null;
    public bool HasPhoneError => PhoneError is not null;
    public bool HasContactError => HasEmailError || HasPhoneError;
    public string ContactHelp => EditorIsFromCard
        ? "İsteğe bağlı. Yalnız bu bilgisayardaki defterde saklanır; yalnız “WhatsApp ile paylaş” ve “E-posta ile gönder” bunları kullanır. Kart takılınca sertifikadaki e-posta adresi, alan boşsa kendiliğinden yazılır; telefon yalnız elle girilir."
        : "İsteğe bağlı. Yalnız bu bilgisayardaki defterde saklanır; yalnız “WhatsApp ile paylaş” ve “E-posta ile gönder” bunları kullanır.";

    /// <summary>
    /// The fields are packed as a nested tuple so the whole form compares in one value-equality
    /// check.
    /// </summary>
    private (string Firm, string Vkn, string Kind, string Provider, string Until, string Owner, string Note, (string Holder, string Tckn, string Email, string Phone)) CurrentForm
        => (_firm, _vkn, _editorKind.Key, _provider, _until, _owner, _note, (_holder, _tckn, _email, _phone));
    /// <summary>1.0.7 K-53: kaydedilmeden yer değiştirilen düzenleyici forma sahip çıkar.</summary>
    public override bool HasUnsavedForm => IsEditor && CurrentForm != _initial;
    /// <summary>
    /// Sets the mode without Refresh; the caller navigates away afterwards.
    /// </summary>
    public override void DiscardForm() => _mode = CertificatesMode.List;

    /// <summary>
    /// Fills the backing fields directly, so the error-clearing setters do not run. The _initial
    /// snapshot is taken last, so a freshly opened form reports no unsaved changes.
    /// </summary>
    private void OpenEditor(RegisterRecord? record = null)
    {
        _editing = record;
        // A record without an assigned firm opens with an empty firm field instead of its
        // placeholder name.
        _firm = record is { IsFirmAssigned: true } ? record.FirmName : "";
        _holder = record?.HolderName ?? "";
        _vkn = record?.FirmVkn ?? "";
        // The TCKN field never shows the saved number; TcknHelp shows a masked version instead.
        _tckn = "";
        _tcknError = null;
        _email = record?.ContactEmail ?? "";
        _phone = record?.ContactPhone is string phone ? CustomerContact.DisplayPhone(phone) : "";
        _phoneError = _emailError = null;
        // EditorKinds holds every RegisterKind, so First always finds the record's kind.
        _editorKind = EditorKinds.First(k => k.Key == RegisterCodes.Kind(record?.Kind ?? RegisterKind.Nes));
        // Mali mühürde sağlayıcı her zaman Kamu SM; sabit tür başka bir metni taşıyamaz.
        _provider = record is null ? "" : RegisterProviders.DisplayName(record.Kind, record.ProviderCode) ?? "";
        if (record is null && EditorKindValue == RegisterKind.MaliMuhur)
            _provider = RegisterProviders.DisplayName("kamusm");
        _until = record is null ? "" : CertificateTexts.Date(record.ValidUntil);
        _owner = record?.Owner ?? "";
        _note = record?.Note ?? "";
        _firmError = _vknError = _untilError = null;
        _initial = CurrentForm;
        SetMode(CertificatesMode.Editor);
    }

    /// <summary>
    /// Asks before discarding changes. When opened from detail, it returns to the Shell's latest
    /// copy, or to the edited record if that copy is gone.
    /// </summary>
    private void CancelEditor()
    {
        if (HasUnsavedForm && !Shell.ConfirmDiscardForm()) return;
        // Detaydan açıldıysa detaya dön.
        if (_editing is not null && _returnToDetail)
        { OpenDetail(Shell.CertificateRecords.FirstOrDefault(r => r.Id == _editing.Id) ?? _editing); return; }
        BackToList();
    }

    /// <summary>
    /// Validates every field before returning, so all errors appear at once. Check-digit warnings
    /// are confirmed only after format errors are gone, and each refusal leaves the editor open.
    /// </summary>
    private void Save()
    {
        var firm = _firm.Trim();
        // An unassigned record with an empty firm field keeps the placeholder name, so it passes
        // the empty-name check.
        if (firm.Length == 0 && EditorFirmUnassigned) firm = "Firma atanmadı";
        FirmError = firm.Length == 0 ? "Firma adını yazın."
            : firm.Length > RegisterRecord.MaxFirmName ? "Firma adı en çok 160 karakter olabilir." : null;
        var vkn = IdentityNumbers.ValidateFirm(_vkn);
        VknError = vkn.State == VknState.Format ? "Vergi numarası 10, T.C. kimlik numarası 11 rakam olmalı." : null;
        // TCKN is validated only for Nes; other kinds get an Empty state and never show a TCKN
        // error.
        var tckn = EditorKindValue == RegisterKind.Nes ? Tckn.Validate(_tckn) : (VknState.Empty, "");
        TcknError = tckn.Item1 == VknState.Format ? "T.C. kimlik numarası 11 rakam olmalı ve 0 ile başlamamalı." : null;
        var until = CertificateTexts.ParseDate(_until);
        UntilError = until is null ? "Bitiş tarihini GG.AA.YYYY biçiminde yazın." : null;
        var email = CustomerContact.ValidateEmail(_email);
        EmailError = email.State == VknState.Format ? "E-posta adresi geçerli değil." : null;
        var phone = CustomerContact.NormalizePhone(_phone);
        PhoneError = phone.State == VknState.Format ? "Telefon numarasını alan koduyla yazın." : null;
        OnPropertyChanged(nameof(HasContactError));
        if (HasFirmError || HasVknError || HasUntilError || HasTcknError || HasEmailError || HasPhoneError) return;
        if (vkn.State == VknState.Check && !Shell.ConfirmNumberCheck(IdentityNumbers.FirmMessage(vkn.State, vkn.Value))) return;
        if (tckn.Item1 == VknState.Check && !Shell.ConfirmNumberCheck("T.C. kimlik numarası doğrulanamadı (kontrol basamağı tutmuyor). Yine de kaydedilsin mi?")) return;

        var kind = EditorKindValue;
        // Card-sourced records keep their original kind whatever the editor shows.
        if (_editing is { Source: RegisterSource.Card } loaded) kind = loaded.Kind; // tür kart eşleştirmesi
        var now = Shell.CertificateNow;
        // A new hash is computed only for a Valid or Check number. Otherwise the previous record's
        // hash is kept, or null for a new record.
        var vknHash = vkn.State is VknState.Valid or VknState.Check ? Shell.CertificateVknHash(vkn.Value) : _editing?.FirmVknHash;
        // Picks the holder hash. Kep has none. Card records keep theirs. Mali mühür uses the VKN
        // hash, else the old hash. Other kinds keep the old hash only if the kind did not change.
        var bad = kind == RegisterKind.Kep ? null
            : _editing is { Source: RegisterSource.Card } ? _editing.HolderHash
            : kind == RegisterKind.MaliMuhur ? (vknHash ?? _editing?.HolderHash)
            : _editing?.Kind == kind ? _editing.HolderHash : null;
        // Editing keeps the id, serial hash (dropped for Kep), renewal step, source, replacement
        // link and creation time; the update time is always now. until is non-null here because
        // its error was checked above.
        var record = new RegisterRecord(_editing?.Id ?? RegisterRecord.NewId(), firm, vknHash, kind,
            RegisterProviders.Resolve(_provider, kind),
            kind == RegisterKind.Kep ? null : _editing?.SerialHash,
            bad, until!.Value, Limit(_owner, RegisterRecord.MaxText), _editing?.RenewalStep ?? 0,
            _editing?.Source ?? RegisterSource.Manual, Limit(_note, RegisterRecord.MaxNote),
            _editing?.ReplacedBy, _editing?.CreatedAt ?? now, now)
        {
            HolderName = kind == RegisterKind.Nes ? CertificateSubject.CleanName(_holder, RegisterRecord.MaxHolderName) : null,
            FirmVkn = vkn.State is VknState.Valid or VknState.Check ? vkn.Value : null,
            HolderTckn = kind != RegisterKind.Nes ? null
                : tckn.Item1 is VknState.Valid or VknState.Check ? tckn.Item2 : _editing?.HolderTckn,
            ContactEmail = email.State == VknState.Valid ? email.Normalized : null,
            ContactPhone = phone.State == VknState.Valid ? phone.Normalized : null,
        };
        // If the Shell rejects the save, the editor stays open with its data.
        if (!Shell.SaveCertificateRecord(record, _editing is null)) return;
        // Resets the snapshot so the saved form no longer counts as unsaved.
        _initial = CurrentForm;
        // Detaydan açıldıysa detaya geri dön ve ekranda güncel kopyayı göster.
        if (_editing is not null && _returnToDetail) { _records = Shell.CertificateRecords; OpenDetail(record); return; }
        BackToList();
    }

    /// <summary>
    /// Removes control characters except line breaks, trims, returns null when nothing is left, and
    /// cuts to max characters before trimming the end. "  a\tb  " becomes "ab".
    /// </summary>
    private static string? Limit(string text, int max)
    {
        var clean = new string(text.Where(c => !char.IsControl(c) || c is '\n' or '\r').ToArray()).Trim();
        return clean.Length == 0 ? null : clean[..Math.Min(max, clean.Length)].TrimEnd();
    }

    // ---- 1.1.6 detay -----------------------------------------------------------------------
    public RegisterRecord? DetailRecord => _detailId is null ? null : _records.FirstOrDefault(r => r.Id == _detailId);
    /// <summary>
    /// Reuses the list row view model with back, edit and delete commands bound to the detail
    /// screen.
    /// </summary>
    public CertificateRowViewModel? DetailRow => DetailRecord is { } r
        ? new CertificateRowViewModel(r, Shell.CertificateToday, Shell.CertificateThresholds, BackCommand, DetailEditCommand, DetailDeleteCommand)
        : null;
    /// <summary>
    /// Skips step name 0. Step i is done when i&lt;=RenewalStep and current when i==RenewalStep+1.
    /// With RenewalStep 2, steps 1–2 are done, 3 is current and 4 is pending.
    /// </summary>
    public IReadOnlyList<RenewalStepViewModel> Steps => DetailRecord is { } r
        ? CertificateTexts.StepNames.Select((name, i) => new RenewalStepViewModel(i, name, i <= r.RenewalStep && i > 0, i == r.RenewalStep + 1)).Skip(1).ToArray()
        : Array.Empty<RenewalStepViewModel>();
    public string CurrentStepText => DetailRecord is { } r ? $"Şu anki adım: {CertificateTexts.StepName(r.RenewalStep)}" : "";
    public string CustomerMessage => DetailRecord is { } r ? CertificateTexts.CustomerMessage(r, Shell.CertificateToday) : "";
    public string? AddresseeHint => DetailRecord is { } r ? CertificateTexts.AddresseeHint(r) : null;
    public bool HasAddresseeHint => AddresseeHint is not null;
    // T.C. kimlik no detayda varsayılan gizli; istenirse tek alanda gösterilir.
    public bool HasDetailTckn => DetailRecord?.HolderTckn is not null;
    /// <summary>
    /// Shows the masked number unless reveal is on.
    /// </summary>
    public string DetailTckn => DetailRecord?.HolderTckn is { } t ? (_revealTckn ? t : IdentityNumbers.Mask(t)) : "";
    public string RevealLabel => _revealTckn ? "Gizle" : "Göster";
    public bool IsTcknRevealed => _revealTckn;
    /// <summary>
    /// Created on first use; it notifies only the three TCKN display properties.
    /// </summary>
    public ICommand ToggleRevealCommand => _toggleReveal ??= new RelayCommand(() =>
    {
        _revealTckn = !_revealTckn;
        OnPropertyChanged(nameof(DetailTckn));
        OnPropertyChanged(nameof(RevealLabel));
        OnPropertyChanged(nameof(IsTcknRevealed));
    });
    public bool HasDetailVkn => DetailRecord?.FirmVkn is not null;
    public bool HasDetailNumbers => HasDetailVkn || HasDetailTckn;
    /// <summary>
    /// An 11-digit number is labelled as a T.C. identity number; any other length as a VKN.
    /// </summary>
    public string DetailVkn => DetailRecord?.FirmVkn is { } v
        ? (v.Length == 11 ? "T.C. kimlik no " : "VKN ") + v : "";
    // ---- 1.2.0 müşteri iletişim bilgisi (detay) --------------------------------------------
    public bool HasDetailEmail => DetailRecord?.ContactEmail is not null;
    public bool HasDetailPhone => DetailRecord?.ContactPhone is not null;
    public bool HasDetailContact => HasDetailEmail || HasDetailPhone;
    public string DetailEmail => DetailRecord?.ContactEmail ?? "";
    public string DetailPhone => DetailRecord?.ContactPhone is { } phone ? CustomerContact.DisplayPhone(phone) : "";
    public bool HasDetailPanel => HasDetailNumbers || HasDetailContact;
    public string ShareRecipientNote => DetailRecord is { } r ? CertificateTexts.ShareRecipientNote(r) : "";
    public ICommand ShareWhatsAppCommand => _shareWhatsApp ??= new RelayCommand(() =>
    {
        if (DetailRecord is RegisterRecord record)
            Shell.ShareCustomerMessageWhatsApp(record);
    });
    public ICommand ShareEmailCommand => _shareEmail ??= new RelayCommand(() =>
    {
        if (DetailRecord is RegisterRecord record)
            Shell.ShareCustomerMessageEmail(record);
    });
    public bool DetailIsReplaced => DetailRecord is { IsActive: false };
    public string ReplacedNote => "Bu kayıt yenilendi; yeni kartın kaydı listede.";
    public RelayCommand CompleteStepCommand { get; }
    public RelayCommand UndoStepCommand { get; }
    public ICommand CopyMessageCommand { get; }
    public ICommand DetailEditCommand { get; }
    public ICommand DetailDeleteCommand { get; }
    public ICommand BackCommand { get; }
    /// <summary>
    /// Names the next step while RenewalStep is below 4; at step 4 a generic label is used.
    /// </summary>
    public string NextStepLabel => DetailRecord is { } r && r.RenewalStep < 4
        ? $"{CertificateTexts.StepName(r.RenewalStep + 1)}: tamamlandı" : "Bu adımı tamamla";

    /// <summary>
    /// Remembers the id and marks the editor to return here on cancel or save. SetMode's Refresh
    /// drops back to the list if the id is not found.
    /// </summary>
    private void OpenDetail(RegisterRecord record)
    {
        _revealTckn = false; // TCKN her kayda geçişte yeniden gizli başlar
        _detailId = record.Id;
        _returnToDetail = true;
        SetMode(CertificatesMode.Detail);
    }

    /// <summary>
    /// The Shell decides whether the new step is allowed; the page reloads only on success.
    /// </summary>
    private void ChangeStep(int delta)
    {
        if (DetailRecord is not { } record) return;
        if (Shell.SetCertificateStep(record, record.RenewalStep + delta)) Refresh();
    }

    /// <summary>
    /// Clears the detail link so later editor sessions return to the list.
    /// </summary>
    private void BackToList()
    {
        _returnToDetail = false;
        _detailId = null;
        SetMode(CertificatesMode.List);
    }

    // ---- Excel'den al --------------------------------------------------------------------
    public int ImportStep => _importStep;
    public IReadOnlyList<string> ImportStepNames => CertificateTexts.ImportSteps;
    /// <summary>
    /// Shows the step as one-based: step 2 reads "Adım 3 / 4" with the third step name.
    /// </summary>
    public string ImportStepText => $"Adım {_importStep + 1} / 4 · {CertificateTexts.ImportSteps[_importStep]}";
    public bool IsImportFile => IsImport && _importStep == 0;
    public bool IsImportMapping => IsImport && _importStep == 1;
    public bool IsImportCheck => IsImport && _importStep == 2;
    public bool IsImportResult => IsImport && _importStep == 3;
    public string ImportFileLead => "Excel (.xlsx) ya da CSV dosyası seçin. İlk satır sütun başlıkları olmalı.";
    public string ImportDuplicateRule => "Aynı firma, tür ve bitiş tarihiyle defterde ya da dosyada önceden geçen satır atlanır; var olan kayıt değiştirilmez.";
    public string? ImportError => _importError;
    public bool HasImportError => _importError is not null;
    public string? FileName => _fileName;
    /// <summary>
    /// Shows at most 500 rows; CheckSummary still counts every checked row.
    /// </summary>
    public IReadOnlyList<ImportRowViewModel> CheckRows => _checked.Take(500).Select(r => new ImportRowViewModel(r)).ToArray();
    public string CheckSummary => CertificateTexts.CheckSummary(
        _checked.Count(r => r.State == ImportRowState.Ok),
        _checked.Count(r => r.State == ImportRowState.Warning),
        _checked.Count(r => r.State == ImportRowState.Error),
        _checked.Count(r => r.State == ImportRowState.Skipped));
    /// <summary>
    /// The skipped figure is skipped rows plus importable rows not added. With 10 Ok/Warning rows,
    /// 2 skipped and 8 added, it is 2+10-8=4.
    /// </summary>
    public string ResultText => CertificateTexts.ImportResult(_added,
        _checked.Count(r => r.State == ImportRowState.Skipped) + _checked.Count(r => r.State is ImportRowState.Ok or ImportRowState.Warning) - _added,
        _checked.Count(r => r.State == ImportRowState.Error));

    public ICommand ChooseFileCommand { get; }
    public ICommand SampleFileCommand { get; }
    public ICommand CheckImportCommand { get; }
    public RelayCommand RunImportCommand { get; }
    public ICommand ImportBackCommand { get; }
    public RelayCommand ImportReportCommand { get; }

    private void OpenImport()
    {
        _importStep = 0;
        _importError = null;
        _fileName = null;
        _table = Array.Empty<IReadOnlyList<string>>();
        _checked = Array.Empty<ImportRow>();
        Mappings = Array.Empty<ImportMappingViewModel>();
        SetMode(CertificatesMode.Import);
    }

    /// <summary>
    /// When the Shell returns null, the wizard stays where it is. The file name passed on is null.
    /// </summary>
    private void ChooseFile()
    {
        var opened = Shell.OpenCertificateFile();
        if (opened is not null) LoadTable(opened, null);
    }

    /// <summary>Test yüzeyi (1.0.2 model): gerçek dosya yolu gerektirmeden eşleme/denetim/çalıştırma yürütülür.</summary>
    public void LoadTable(TableReadResult result, string? fileName)
    {
        // A failed read or a file with no rows shows an error, using IMPORT_EMPTY when the read
        // gave no code; the wizard stays on the file step.
        if (!result.Ok || result.Rows.Count < 1)
        {
            _importError = CertificateTexts.ImportError(result.Code ?? "IMPORT_EMPTY");
            OnPropertyChanged(string.Empty);
            return;
        }
        _importError = null;
        _fileName = fileName;
        _table = result.Rows;
        // Row 0 serves as the header for the column guesses and the option labels.
        var header = _table[0];
        var guess = RegisterImport.GuessColumns(header);
        // The empty key means "not mapped". Other keys are column indexes written with the
        // invariant culture.
        var options = new List<ChoiceOption> { new("", "(yok)") };
        for (var i = 0; i < header.Count; i++)
            options.Add(new ChoiceOption(i.ToString(System.Globalization.CultureInfo.InvariantCulture), string.IsNullOrWhiteSpace(header[i]) ? "Sütun " + XlsxSheet.ColumnName(i) : header[i].Trim()));

        // One mapping per ImportField, preselected from the guessed columns when a guess exists.
        Mappings = Enum.GetValues<ImportField>().Select(f =>
        {
            return new ImportMappingViewModel(f, options, guess.TryGetValue(f, out var i) ? i : null);
        }).ToArray();
        _importStep = 1;
        OnPropertyChanged(string.Empty);
    }

    private void CheckImport()
    {
        // Unmapped fields are left out, so the required-field check below sees them as missing.
        var columns = Mappings.Where(m => m.Column is not null).ToDictionary(m => m.Field, m => m.Column!.Value);
        if (RegisterImport.Required.Any(f => !columns.ContainsKey(f)))
        {
            _importError = "Firma, tür ve bitiş tarihi sütunlarını seçin.";
            OnPropertyChanged(string.Empty);
            return;
        }
        _importError = null;
        // Skips the header row and checks the data rows against the Shell's current records, so
        // duplicates of existing entries can be detected.
        _checked = RegisterImport.Check(_table.Skip(1).ToArray(), columns, Shell.CertificateRecords);
        _importStep = 2;
        OnPropertyChanged(string.Empty);
        RunImportCommand.RaiseCanExecuteChanged();
        ImportReportCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Reloads the snapshot without calling RefreshList; the list rows are rebuilt on the next
    /// Refresh.
    /// </summary>
    private void RunImport()
    {
        _added = Shell.ImportCertificates(_checked);
        _importStep = 3;
        _records = Shell.CertificateRecords;
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Each mode change goes through Refresh, so the consent and detail fallbacks below always
    /// apply.
    /// </summary>
    private void SetMode(CertificatesMode mode)
    {
        _mode = mode;
        Refresh();
    }

    /// <summary>
    /// Consent is applied first: without it the page shows the intro, and with it the intro becomes
    /// the list. The detail fallback runs only after the reload, so it sees current records.
    /// </summary>
    public override void Refresh()
    {
        if (!Shell.CertificateConsent) _mode = CertificatesMode.Intro;
        else if (_mode == CertificatesMode.Intro) _mode = CertificatesMode.List;
        _records = Shell.CertificateRecords;
        // A record deleted or gone from the register sends the detail screen back to the list.
        if (_mode == CertificatesMode.Detail && DetailRecord is null) _mode = CertificatesMode.List;
        RefreshList();
        CompleteStepCommand.RaiseCanExecuteChanged();
        UndoStepCommand.RaiseCanExecuteChanged();
    }
}
