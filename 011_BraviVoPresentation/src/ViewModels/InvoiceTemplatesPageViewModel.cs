/*
 * Provides the state behind a template editing page. The form fields are put together into a fresh
 * TemplateDefinition through Current, and each edit goes through Changed. Changed validates the
 * fields at once, then schedules a delayed background refresh that runs the checker and renders an
 * HTML preview for every document kind. A generation counter throws away stale refresh results,
 * and _suspend mutes Changed while Apply copies a whole definition into the fields. Saving waits
 * for Pending, writes through the shell's template store and reloads the template list. Revert
 * applies an older manifest's definition and saves it again as a new version.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using BraviVo.Core.InvoiceTemplates;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// The HasUnsavedForm and DiscardForm overrides compare against and restore _saved. That field
/// holds the definition that was last loaded, created or written.
/// </summary>
public sealed class InvoiceTemplatesPageViewModel : PageViewModel
{
    public const string NavKeyValue = "templates";

    /// <summary>
    /// Baseline for unsaved-change detection. It is replaced by Load, NewTemplate and a successful
    /// SaveDefinitionAsync, and it is never edited in place.
    /// </summary>
    private TemplateDefinition _saved;
    private string _name = "";
    private string _accent;
    private TemplateLogo? _logo;
    private string _logoInfo = "";
    private string _note = "";
    /// <summary>
    /// Kept as this object's own list copy, so edits never touch the SectionOrder of the definition
    /// it came from.
    /// </summary>
    private List<TemplateSection> _sections;
    private TemplateFont _font;
    private TemplateFontSize _fontSize;
    private TemplateLineSpacing _lineSpacing;
    private TemplatePageFit _pageFit;
    private TemplateLogo? _stamp;
    private string _stampInfo = "";
    private NotesPosition _notesPosition;
    private bool _showAdvanced;
    private DocumentKind _previewKind;
    /// <summary>
    /// HTML from the last completed refresh, one entry per document kind. It starts empty, so
    /// PreviewHtml is "" and PrintCommand is disabled until the first refresh lands.
    /// </summary>
    private IReadOnlyDictionary<DocumentKind, string> _previews = new Dictionary<DocumentKind, string>();
    private string? _previewError;
    private CheckReport? _report;
    /// <summary>
    /// True from the moment Changed starts a recompute until RefreshAsync applies its result. It
    /// starts true because no report exists yet.
    /// </summary>
    private bool _busy = true;
    private bool _drawerOpen;
    private bool _saveDialogOpen;
    private bool _saving;
    private bool _alsoZip;
    private SavedTemplate? _lastSaved;
    /// <summary>
    /// Field messages from TemplateValidation. Tags such as "ad", "renk", "not", "kase", "banka{i}"
    /// and "iban{i}" route them to the matching property or bank row.
    /// </summary>
    private IReadOnlyList<(string Field, string Message)> _errors = [];
    private string? _openWarning;
    private string? _openInfo;
    private SavedTemplateOption? _selectedTemplate;
    /// <summary>
    /// Incremented for each scheduled refresh. A refresh applies its result only if its captured
    /// value still equals this one.
    /// </summary>
    private int _generation;
    private bool _suspend;
    private SampleDocument? _userDocument;
    /// <summary>
    /// Definition behind the last full recompute in Changed. Setting it to null makes the next
    /// Changed run in full even when the form did not change.
    /// </summary>
    private TemplateDefinition? _lastDefinition;
    private string _zoomMode = ZoomFitWidth;
    private double _zoom = 1.0;

    public const string ZoomFitWidth = "genislik";
    public const string ZoomWholePage = "sayfa";
    public const string ZoomManual = "elle";
    public const double ZoomMin = 0.3;
    public const double ZoomMax = 3.0;

    /// <summary>
    /// Holds every font value. The Fonts property filters this set for display, while SelectedFont
    /// searches all of it.
    /// </summary>
    private static readonly FontChoice[] AllFonts = Enum.GetValues<TemplateFont>()
        .Select(f => new FontChoice(f)).ToArray();

    /// <summary>
    /// Property names passed as extras to Changed, so that logo or stamp bindings refresh together
    /// with the recompute.
    /// </summary>
    private static readonly string[] LogoProperties = ["HasLogo", "LogoBytes", "LogoInfo", "LogoButton"];
    private static readonly string[] StampProperties = ["HasStamp", "StampBytes", "StampInfo", "StampButton"];

    /// <summary>
    /// Properties derived from _errors, _busy or _report. They are raised on each full Changed pass
    /// and again when RefreshAsync finishes.
    /// </summary>
    private static readonly string[] ChangeProperties =
    [
        "NameError", "HasNameError", "ColorError", "HasColorError", "NoteError", "HasNoteError", "NoteCount",
        "StampError", "HasStampError",
        "IsBusy", "BadgeText", "BadgeAutomationName", "CanSave", "SaveToolTip", "HasErrors", "HasWarnings"
    ];

    /// <summary>
    /// Fields are filled from a default definition before the commands are built. LoadTemplates
    /// runs last, so it can replace these defaults with the newest saved template.
    /// </summary>
    public InvoiceTemplatesPageViewModel(ShellViewModel shell) : base(shell, NavKeyValue)
    {
        _saved = new TemplateDefinition();
        _accent = _saved.AccentColor;
        _notesPosition = _saved.NotesPosition;
        _sections = [.. _saved.SectionOrder];
        _font = _saved.Font;
        _fontSize = _saved.FontSize;
        _lineSpacing = _saved.LineSpacing;
        _pageFit = _saved.PageFit;

        // The limit of 6 rows is also enforced inside AddBank, so a call made while the command is
        // disabled still adds nothing.
        AddBankCommand = new RelayCommand(AddBank, () => Banks.Count < 6);
        PickLogoCommand = new RelayCommand(PickLogo);
        PickStampCommand = new RelayCommand(PickStamp);
        // Clears the image and its info text together, then raises StampProperties through Changed
        // so the preview and the checks rerun without the stamp.
        RemoveStampCommand = new RelayCommand(() => { _stamp = null; _stampInfo = ""; Changed(StampProperties); }, () => _stamp is not null);
        RemoveLogoCommand = new RelayCommand(() => { _logo = null; _logoInfo = ""; Changed(LogoProperties); }, () => _logo is not null);
        ToggleAdvancedCommand = new RelayCommand(() => ShowAdvanced = !ShowAdvanced);
        OpenDrawerCommand = new RelayCommand(() => IsDrawerOpen = true);
        CloseDrawerCommand = new RelayCommand(() => IsDrawerOpen = false);
        SaveCommand = new AsyncRelayCommand(SaveAsync, () => CanSave);
        CloseSaveDialogCommand = new RelayCommand(() => IsSaveDialogOpen = false);
        OpenFolderCommand = new RelayCommand(() => { if (_lastSaved is not null) { Shell.OpenFolder(_lastSaved.Folder); } }, () => _lastSaved is not null);
        // PreviousVersion queries the template store each time this can-execute is evaluated, for
        // example on every RaiseCommands call.
        RevertCommand = new AsyncRelayCommand(RevertAsync, () => PreviousVersion() is not null && !_saving);
        NewTemplateCommand = new RelayCommand(NewTemplate);
        // Switches to manual mode and steps by 0.1. SetZoom clamps and rounds, so 1.23 + 0.1
        // becomes 1.3, and 2.95 + 0.1 is clamped to 3.0.
        ZoomInCommand = new RelayCommand(() => SetZoom(ZoomManual, _zoom + 0.1));
        ZoomOutCommand = new RelayCommand(() => SetZoom(ZoomManual, _zoom - 0.1));
        // Only the mode changes here. The current zoom value is passed through unchanged so the
        // view can work out the actual scale itself.
        ZoomFitCommand = new RelayCommand(() => SetZoom(ZoomFitWidth, _zoom));
        ZoomPageCommand = new RelayCommand(() => SetZoom(ZoomWholePage, _zoom));
        // Enabled only while a rendered preview exists for the selected kind, which is never the
        // case before the first refresh or after a failed transform.
        PrintCommand = new RelayCommand(() => PrintRequested?.Invoke(this, EventArgs.Empty), () => _previews.ContainsKey(_previewKind));
        PickUserXmlCommand = new RelayCommand(PickUserXml);
        ClearUserXmlCommand = new RelayCommand(ClearUserXml, () => _userDocument is not null);

        // With saved templates present, the first listed one is loaded. Otherwise the defaults in
        // _saved are applied.
        LoadTemplates(selectNewest: true);
    }

    public override string Title => "Fatura şablonları";

    public override string Subtitle =>
        "Logonuzu, kaşe / imzanızı ve banka bilginizi ekleyin, rengi seçin, kaydedin. Fatura, e-Arşiv internet satışı ve e-İrsaliye şablonları üretilir.";

    public override PageAction HeaderSecondary => new PageAction("Yeni şablon", "arti", NewTemplateCommand);

    /// <summary>Önizlemenin yazdırılması istendiğinde çıkar.</summary>
    public event EventHandler? PrintRequested;

    #region Form alanları

    /// <summary>
    /// Null becomes "". Trimming happens only in Current, so spaces typed mid-edit stay visible in
    /// the box.
    /// </summary>
    public string Name
    {
        get => _name;
        set
        {
            if (SetProperty(ref _name, value ?? ""))
            {
                Changed();
            }
        }
    }

    public string Note
    {
        get => _note;
        set
        {
            if (SetProperty(ref _note, value ?? ""))
            {
                Changed();
            }
        }
    }

    /// <summary>
    /// Builds a new snapshot on every read, trimming the name and note and copying the sections and
    /// bank rows. Changed, HasUnsavedForm and SaveAsync each rely on it.
    /// </summary>
    public TemplateDefinition Current => new TemplateDefinition
    {
        Name = _name.Trim(),
        AccentColor = _accent,
        Logo = _logo,
        Stamp = _stamp,
        NotesPosition = _notesPosition,
        Banks = Banks.Select(b => b.ToAccount()).ToArray(),
        Note = _note.Trim(),
        SectionOrder = [.. _sections],
        Font = _font,
        FontSize = _fontSize,
        LineSpacing = _lineSpacing,
        PageFit = _pageFit
    };

    /// <summary>
    /// Joins every message for one tag with spaces. It returns "" when none match, which is what
    /// the Has...Error properties test for.
    /// </summary>
    private string FieldError(string field) =>
        string.Join(" ", _errors.Where(e => e.Field == field).Select(e => e.Message));

    public string NameError => FieldError("ad");

    public bool HasNameError => NameError.Length > 0;

    public string ColorError => FieldError("renk");

    public bool HasColorError => ColorError.Length > 0;

    public string NoteError => FieldError("not");

    public bool HasNoteError => NoteError.Length > 0;

    /// <summary>
    /// Counts the trimmed text, so "  ab " shows "2 / 500".
    /// </summary>
    public string NoteCount => $"{_note.Trim().Length} / 500";

    #endregion

    #region XML önizleme

    private void PickUserXml()
    {
        // A cancelled dialog fails this pattern and the method returns without touching the
        // current document.
        if (Shell.OpenFile("UBL-TR XML seç", "UBL-TR XML (*.xml)|*.xml") is not (string fileName, byte[] content))
        {
            return;
        }

        LoadUserXml(content, fileName);
    }

    /// <summary>Belgeyi yükler.</summary>
    public bool LoadUserXml(byte[] content, string fileName)
    {
        var outcome = BraviVo.Core.InvoiceTemplates.UserDocument.Read(
            content, fileName, allowDispatchAdvice: _previewKind == DocumentKind.EIrsaliye);

        if (outcome.Document is not { } document)
        {
            Shell.Inform(
                "Kendi XML'iniz",
                $"{outcome.ErrorMessage} (Kod: {outcome.ErrorCode})");
            return false;
        }

        _userDocument = document;
        _previewKind = document.Kind;

        OnPropertyChanged(nameof(PreviewKind));
        OnPropertyChanged(nameof(DocumentTabs));

        UserDocumentChanged();
        return true;
    }

    private void ClearUserXml()
    {
        _userDocument = null;
        UserDocumentChanged();
    }

    /// <summary>
    /// Raises the user-document bindings, then clears _lastDefinition. Clearing it makes Changed
    /// rerun the checks and previews with the new XML even though the form is unchanged.
    /// </summary>
    private void UserDocumentChanged()
    {
        OnPropertyChanged(nameof(UserDocument));
        OnPropertyChanged(nameof(HasUserDocument));
        OnPropertyChanged(nameof(ShowsUserDocument));
        OnPropertyChanged(nameof(PreviewTitle));
        (ClearUserXmlCommand as RelayCommand)?.RaiseCanExecuteChanged();

        // Belge arka plan denetimine de girer; tasarım değişmedi diye taze
        // belgeyle denetimi geçersiz saymamak yanlış olurdu.
        _lastDefinition = null;
        Changed();
    }

    public ICommand PickUserXmlCommand { get; }
    public ICommand ClearUserXmlCommand { get; }

    public SampleDocument? UserDocument => _userDocument;

    public bool HasUserDocument => _userDocument is not null;

    /// <summary>
    /// Seçili sekme yüklenen belgenin türüyse kendi belgesi, değilse uydurma
    /// örnek gösterilir.
    /// </summary>
    public bool ShowsUserDocument
    {
        get
        {
            if (_userDocument is not { } user)
            {
                return false;
            }

            return user.Kind == _previewKind
                || (user.Kind is DocumentKind.EFatura or DocumentKind.EArsiv
                    && _previewKind is DocumentKind.EFatura or DocumentKind.EArsiv);
        }
    }

    public string PreviewZoomMode => _zoomMode;

    /// <summary>
    /// Public so the view can write back a computed scale without changing the mode. Values are
    /// clamped to 0.3–3.0, and a change smaller than 0.0005 is treated as no change, so no
    /// notification fires.
    /// </summary>
    public double PreviewZoom
    {
        get => _zoom;
        set
        {
            var clamped = Math.Clamp(value, ZoomMin, ZoomMax);
            if (Math.Abs(_zoom - clamped) < 0.0005)
            {
                return;
            }

            _zoom = clamped;
            OnPropertyChanged(nameof(PreviewZoom));
            OnPropertyChanged(nameof(ZoomText));
        }
    }

    public string ZoomText => InvoiceTemplateTexts.ZoomPercent(_zoom);

    public bool IsZoomFit => _zoomMode == ZoomFitWidth;

    public bool IsZoomPage => _zoomMode == ZoomWholePage;

    /// <summary>
    /// The mode is set before the zoom and the value is clamped, then rounded to one decimal. For
    /// example, 0.35 - 0.1 = 0.25 is clamped to 0.3.
    /// </summary>
    private void SetZoom(string mode, double zoom)
    {
        _zoomMode = mode;
        PreviewZoom = Math.Round(Math.Clamp(zoom, ZoomMin, ZoomMax), 1);
        OnPropertyChanged(nameof(PreviewZoomMode));
        OnPropertyChanged(nameof(IsZoomFit));
        OnPropertyChanged(nameof(IsZoomPage));
    }

    public ICommand ZoomInCommand { get; }
    public ICommand ZoomOutCommand { get; }
    public ICommand ZoomFitCommand { get; }
    public ICommand ZoomPageCommand { get; }
    public ICommand PrintCommand { get; }

    #endregion

    #region Banka hesabı sırası

    /// <summary>
    /// Delta is -1 or +1 from the row's commands. A row that is no longer in the list, or a move
    /// past either end, does nothing: the first row with -1 gives a target of -1.
    /// </summary>
    private void MoveBank(BankRowViewModel row, int delta)
    {
        var index = Banks.IndexOf(row);
        var target = index + delta;
        if (index < 0 || target < 0 || target >= Banks.Count)
        {
            return;
        }

        Banks.Move(index, target);
        Renumber();
        Changed();
    }

    #endregion

    #region Banka hesapları

    /// <summary>
    /// Each row gets a callback to Changed, so edits inside a row trigger the same validation and
    /// preview refresh as the form fields.
    /// </summary>
    public ObservableCollection<BankRowViewModel> Banks { get; } = [];

    public bool HasBanks => Banks.Count > 0;

    public ICommand AddBankCommand { get; }

    /// <summary>
    /// New rows start with the trimmed form name as the account holder and TRY as the currency.
    /// </summary>
    private void AddBank()
    {
        if (Banks.Count >= 6)
        {
            return;
        }

        Banks.Add(new BankRowViewModel(new BankAccount("", "", _name.Trim(), "", "TRY"), () => Changed()));
        Renumber();
        Changed();
    }

    private void RemoveBank(BankRowViewModel row)
    {
        Banks.Remove(row);
        Renumber();
        Changed();
    }

    /// <summary>
    /// Assigns numbers from 1 and sets the up and down flags from each row's position. Commands are
    /// created once per row with ??= and capture the row rather than its index, so they stay
    /// correct after moves.
    /// </summary>
    private void Renumber()
    {
        for (var i = 0; i < Banks.Count; i++)
        {
            var row = Banks[i];
            row.Number = i + 1;
            row.CanUp = i > 0;
            row.CanDown = i < Banks.Count - 1;
            row.UpCommand ??= new RelayCommand(() => MoveBank(row, -1));
            row.DownCommand ??= new RelayCommand(() => MoveBank(row, 1));
            row.RemoveCommand ??= new RelayCommand(() => RemoveBank(row));
            row.RefreshRow();
        }

        OnPropertyChanged(nameof(HasBanks));
    }

    #endregion

    #region Logo

    public bool HasLogo => _logo is not null;

    /// <summary>
    /// Decodes the base64 string on every read and returns a new array each time.
    /// </summary>
    public byte[]? LogoBytes => _logo is null ? null : Convert.FromBase64String(_logo.Base64);

    public string LogoInfo => _logo is null ? "Logo yok. PNG ya da JPEG, en çok 512 KB." : _logoInfo;

    public string LogoButton => _logo is null ? "Logo seç" : "Değiştir";

    public ICommand PickLogoCommand { get; }
    public ICommand RemoveLogoCommand { get; }

    private void PickLogo()
    {
        if (Shell.OpenFile("Logo seç", "Görsel (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg") is not (string fileName, byte[] content))
        {
            return;
        }

        // A null result means the content was rejected; the message given to the user states the
        // format and size limits.
        var logo = TemplateValidation.ReadLogo(content);
        if (logo is null)
        {
            Shell.Inform("Logo", "Logo PNG ya da JPEG olmalı ve en çok 512 KB olabilir.");
            return;
        }

        SetLogo(logo, fileName);
    }

    /// <summary>
    /// Public so a logo can be set without the file dialog. The info line reads "file · size".
    /// </summary>
    public void SetLogo(TemplateLogo logo, string fileName)
    {
        _logo = logo;
        _logoInfo = $"{fileName} · {TemplateChecker.Kb(logo.ByteCount)}";
        Changed(LogoProperties);
    }

    #endregion

    #region Fatura kaşesi

    public bool HasStamp => _stamp is not null;

    /// <summary>
    /// Decodes the base64 string on every read, like LogoBytes.
    /// </summary>
    public byte[]? StampBytes => _stamp is null ? null : Convert.FromBase64String(_stamp.Base64);

    public string StampInfo => _stamp is null ? "Yalnız e-Arşiv faturada görünür. PNG ya da JPEG, en çok 512 KB." : _stampInfo;

    public string StampButton => _stamp is null ? "Görsel seç" : "Değiştir";

    public string StampError => FieldError("kase");

    public bool HasStampError => StampError.Length > 0;

    public ICommand PickStampCommand { get; }
    public ICommand RemoveStampCommand { get; }

    private void PickStamp()
    {
        if (Shell.OpenFile("Kaşe / imza görseli seç", "Görsel (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg") is not (string fileName, byte[] content))
        {
            return;
        }

        // A null result means the image was rejected, as with the logo.
        var stamp = TemplateValidation.ReadStamp(content);
        if (stamp is null)
        {
            Shell.Inform("Kaşe / imza (yalnız e-Arşiv)", "Kaşe / imza görseli PNG ya da JPEG olmalı ve en çok 512 KB olabilir.");
            return;
        }

        SetStamp(stamp, fileName);
    }

    /// <summary>
    /// Public so a stamp can be set without the file dialog. The info line reads "file · size".
    /// </summary>
    public void SetStamp(TemplateLogo stamp, string fileName)
    {
        _stamp = stamp;
        _stampInfo = $"{fileName} · {TemplateChecker.Kb(stamp.ByteCount)}";
        Changed(StampProperties);
    }

    #endregion

    #region Notlar için konum

    public IReadOnlyList<NotesPositionChoice> NotesPositions { get; } = Enum.GetValues<NotesPosition>()
        .Select(p => new NotesPositionChoice(p)).ToArray();

    /// <summary>
    /// The getter maps the stored value to its choice object. The setter ignores null and the
    /// current value, so only a real change reaches Changed.
    /// </summary>
    public NotesPositionChoice SelectedNotesPosition
    {
        get => NotesPositions.First(p => p.Position == _notesPosition);
        set
        {
            if (value is not null && value.Position != _notesPosition)
            {
                _notesPosition = value.Position;
                // Passing the name through Changed means the binding is raised even when the
                // definition matches _lastDefinition and the fast path is taken.
                Changed(nameof(SelectedNotesPosition));
            }
        }
    }

    #endregion

    #region Gelişmiş seçenekler

    public ICommand ToggleAdvancedCommand { get; }

    public bool ShowAdvanced
    {
        get => _showAdvanced;
        set
        {
            if (SetProperty(ref _showAdvanced, value))
            {
                OnPropertyChanged(nameof(AdvancedGlyph));
            }
        }
    }

    public string AdvancedGlyph => ShowAdvanced ? "asagi" : "sag";

    /// <summary>
    /// LiberationSans and NotoSerif are hidden unless one of them is the current font, so a loaded
    /// template that uses one still shows its own font. The list is rebuilt on each read, which is
    /// why font changes raise Fonts.
    /// </summary>
    public IReadOnlyList<FontChoice> Fonts => AllFonts.Where(f =>
        f.Font is not (TemplateFont.LiberationSans or TemplateFont.NotoSerif) || f.Font == _font).ToArray();

    public FontChoice SelectedFont
    {
        // Searches AllFonts rather than Fonts, so a hidden font can still be found as the current
        // selection.
        get => AllFonts.First(f => f.Font == _font);
        set
        {
            if (value is not null && value.Font != _font)
            {
                _font = value.Font;
                Changed(nameof(Fonts), nameof(SelectedFont));
            }
        }
    }

    public IReadOnlyList<FontSizeChoice> FontSizes { get; } = Enum.GetValues<TemplateFontSize>()
        .Select(s => new FontSizeChoice(s)).ToArray();

    public FontSizeChoice SelectedFontSize
    {
        get => FontSizes.First(s => s.Size == _fontSize);
        set
        {
            if (value is not null && value.Size != _fontSize)
            {
                _fontSize = value.Size;
                Changed(nameof(SelectedFontSize));
            }
        }
    }

    public IReadOnlyList<LineSpacingChoice> LineSpacings { get; } = Enum.GetValues<TemplateLineSpacing>()
        .Select(s => new LineSpacingChoice(s)).ToArray();

    public LineSpacingChoice SelectedLineSpacing
    {
        get => LineSpacings.First(s => s.Spacing == _lineSpacing);
        set
        {
            if (value is not null && value.Spacing != _lineSpacing)
            {
                _lineSpacing = value.Spacing;
                Changed(nameof(SelectedLineSpacing));
            }
        }
    }

    public IReadOnlyList<PageFitChoice> PageFits { get; } = Enum.GetValues<TemplatePageFit>()
        .Select(f => new PageFitChoice(f)).ToArray();

    public PageFitChoice SelectedPageFit
    {
        get => PageFits.First(f => f.Fit == _pageFit);
        set
        {
            if (value is not null && value.Fit != _pageFit)
            {
                _pageFit = value.Fit;
                Changed(nameof(SelectedPageFit));
            }
        }
    }

    #endregion

    #region Renk

    /// <summary>
    /// Rebuilt on each read. The selected flag uses a case-insensitive match, and each swatch's
    /// command goes through the AccentColor setter.
    /// </summary>
    public IReadOnlyList<ColorChoiceViewModel> Colors => TemplateLimits.Palette
        .Select(c => new ColorChoiceViewModel(c, string.Equals(c, _accent, StringComparison.OrdinalIgnoreCase),
            new RelayCommand(() => AccentColor = c))).ToArray();

    /// <summary>
    /// The value is trimmed, a bare six-character value gets a leading '#', and the result is
    /// upper-cased. For example, " 1a2b3c " becomes "#1A2B3C". Any other shape is stored as typed
    /// (upper-cased) for TemplateValidation to judge.
    /// </summary>
    public string AccentColor
    {
        get => _accent;
        set
        {
            var normalized = (value ?? "").Trim();
            if (normalized.Length == 6 && !normalized.StartsWith('#'))
            {
                normalized = "#" + normalized;
            }

            if (SetProperty(ref _accent, normalized.ToUpperInvariant()))
            {
                Changed(nameof(Colors));
            }
        }
    }

    #endregion

    #region Belge sekmeleri

    /// <summary>
    /// A new tab list is built on each read. Selecting a tab runs the PreviewKind setter.
    /// </summary>
    public IReadOnlyList<DocumentTabViewModel> DocumentTabs => DocumentKinds.Previews
        .Select(k => new DocumentTabViewModel(k, k == _previewKind, new RelayCommand(() => PreviewKind = k))).ToArray();

    /// <summary>
    /// Only bindings are raised here and nothing is recomputed, because Compute already renders
    /// every kind in one pass.
    /// </summary>
    public DocumentKind PreviewKind
    {
        get => _previewKind;
        set
        {
            if (SetProperty(ref _previewKind, value))
            {
                OnPropertyChanged(nameof(DocumentTabs));
                OnPropertyChanged(nameof(PreviewHtml));
                OnPropertyChanged(nameof(PreviewTitle));
                OnPropertyChanged(nameof(ShowsUserDocument));
                (PrintCommand as RelayCommand)?.RaiseCanExecuteChanged();
            }
        }
    }

    #endregion

    #region Önizleme

    /// <summary>
    /// Adds the policy meta on each read and returns "" when the selected kind failed to render.
    /// </summary>
    public string PreviewHtml => _previews.TryGetValue(_previewKind, out var html)
        ? WithPolicy(html)
        : "";

    /// <summary>
    /// The null-forgiving operator relies on ShowsUserDocument being false whenever no user
    /// document is loaded.
    /// </summary>
    public string PreviewTitle => ShowsUserDocument
        ? InvoiceTemplateTexts.UserXmlBadge(_userDocument!.Title, _previewKind)
        : "Uydurma örnek belge · " + SampleDocuments.For(_previewKind).Title;

    public string? PreviewError
    {
        get => _previewError;
        private set
        {
            if (SetProperty(ref _previewError, value))
            {
                OnPropertyChanged(nameof(HasPreviewError));
            }
        }
    }

    public bool HasPreviewError => PreviewError is not null;

    #endregion

    #region Kontroller

    public CheckReport? Report => _report;

    public IReadOnlyList<CheckGroupViewModel> CheckGroups { get; private set; } = [];

    public bool IsBusy => _busy;

    public string BadgeText => InvoiceTemplateTexts.Badge(_report, _busy);

    public bool HasErrors => _report is not null && _report.Errors > 0;

    public bool HasWarnings => _report is not null && _report.Warnings > 0;

    public string BadgeAutomationName => $"Kontroller: {BadgeText}. Ayrıntılar için açın.";

    /// <summary>
    /// Stays empty until the first refresh has produced a report.
    /// </summary>
    public string DrawerSummary => _report is null
        ? ""
        : $"{_report.Passed} geçti · {_report.Warnings} uyarı · {_report.Errors} hata";

    public ICommand OpenDrawerCommand { get; }

    public ICommand CloseDrawerCommand { get; }

    public bool IsDrawerOpen
    {
        get => _drawerOpen;
        set
        {
            if (SetProperty(ref _drawerOpen, value))
            {
                OnPropertyChanged(nameof(IsOverlayOpen));
            }
        }
    }

    #endregion

    #region Kaydet

    public bool IsSaveDialogOpen
    {
        get => _saveDialogOpen;
        set
        {
            if (SetProperty(ref _saveDialogOpen, value))
            {
                OnPropertyChanged(nameof(IsOverlayOpen));
            }
        }
    }

    /// <summary>
    /// Also depends on the shell's notification pane, so the shell calls NotificationPaneChanged to
    /// re-raise this value.
    /// </summary>
    public bool IsOverlayOpen => IsDrawerOpen || IsSaveDialogOpen || Shell.IsNotificationPaneOpen;

    internal void NotificationPaneChanged() => OnPropertyChanged(nameof(IsOverlayOpen));

    public bool AlsoZip
    {
        get => _alsoZip;
        set => SetProperty(ref _alsoZip, value);
    }

    /// <summary>
    /// Re-evaluates the commands because both Save and Revert check _saving.
    /// </summary>
    public bool IsSaving
    {
        get => _saving;
        private set
        {
            if (SetProperty(ref _saving, value))
            {
                OnPropertyChanged(nameof(SaveLabel));
                RaiseCommands();
            }
        }
    }

    public string SaveLabel => _saving ? "Kaydediliyor…" : "Kaydet (.xslt)";

    /// <summary>
    /// While a refresh is pending, only field errors block saving. After the refresh,
    /// report.CanSave decides. So with no field errors and a pending refresh this is true, and
    /// SaveAsync then waits and checks again.
    /// </summary>
    public bool CanSave => !_saving && _errors.Count == 0 && (_busy || (_report is not null && _report.CanSave));

    public string SaveToolTip => !HasErrors ? "Kaydet (.xslt)" : "Önce hataları düzeltin";

    public AsyncRelayCommand SaveCommand { get; }

    public ICommand CloseSaveDialogCommand { get; }

    public ICommand OpenFolderCommand { get; }

    public SavedTemplate? LastSaved => _lastSaved;

    public string SavedVersionText => _lastSaved is null ? "" : InvoiceTemplateTexts.SavedVersion(_lastSaved.Manifest.Version);

    /// <summary>
    /// Lists the template files, followed by the zip path when one was written.
    /// </summary>
    public IReadOnlyList<string> SavedFiles =>
        _lastSaved is null
            ? []
            : [.. _lastSaved.FilePaths, .. _lastSaved.ZipPath is { } zip ? new[] { zip } : []];

    public string SavedFolder => _lastSaved?.Folder ?? "";

    /// <summary>
    /// Numbers the steps from 1 in list order.
    /// </summary>
    public IReadOnlyList<UploadStep> UploadSteps =>
        InvoiceTemplateTexts.UploadSteps.Select((s, i) => new UploadStep(i + 1, s)).ToArray();

    #endregion

    #region Geri al

    /// <summary>
    /// Bir önceki sürüm yeni bir dosya olarak yazılır. Bunun için <b>Kaydet</b>
    /// düğmesinin arkasındaki yol kullanılır.
    /// </summary>
    private async Task RevertAsync()
    {
        var previous = PreviousVersion();
        if (previous is null)
        {
            return;
        }

        Apply(previous.Manifest.EffectiveDefinition);
        await Pending;
        await SaveDefinitionAsync(previous.Manifest.EffectiveDefinition, previous.Manifest.Version);
    }

    public AsyncRelayCommand RevertCommand { get; }

    #endregion

    #region Şablon dosyaları

    public IReadOnlyList<SavedTemplateOption> Templates { get; private set; } = [];

    public bool HasTemplates => Templates.Count > 0;

    /// <summary>
    /// If the user declines to discard edits, the property is re-raised so the view snaps back to
    /// the old selection. A failed open keeps the form as it is; only the warning changes.
    /// </summary>
    public SavedTemplateOption? SelectedTemplate
    {
        get => _selectedTemplate;
        set
        {
            if (value is null || ReferenceEquals(value, _selectedTemplate))
            {
                return;
            }

            if (_selectedTemplate is not null && HasUnsavedForm && !Shell.ConfirmDiscardForm())
            {
                OnPropertyChanged(nameof(SelectedTemplate));
                return;
            }

            _selectedTemplate = value;
            Load(TemplateStore.Open(value.Saved.ManifestPath));
            OnPropertyChanged(nameof(SelectedTemplate));
        }
    }

    public string? OpenWarning
    {
        get => _openWarning;
        private set
        {
            if (SetProperty(ref _openWarning, value))
            {
                OnPropertyChanged(nameof(HasOpenWarning));
            }
        }
    }

    public bool HasOpenWarning => OpenWarning is not null;

    public string? OpenInfo
    {
        get => _openInfo;
        private set
        {
            if (SetProperty(ref _openInfo, value))
            {
                OnPropertyChanged(nameof(HasOpenInfo));
            }
        }
    }

    public bool HasOpenInfo => OpenInfo is not null;

    public ICommand NewTemplateCommand { get; }

    /// <summary>
    /// Resets the baseline to defaults and clears _lastSaved, so Revert has no version to compare
    /// against until the next save.
    /// </summary>
    private void NewTemplate()
    {
        if (HasUnsavedForm && !Shell.ConfirmDiscardForm())
        {
            return;
        }

        _selectedTemplate = null;
        _lastSaved = null;
        OpenWarning = null;
        OpenInfo = null;
        _saved = new TemplateDefinition();
        Apply(_saved);
        OnPropertyChanged(nameof(SelectedTemplate));
    }

    /// <summary>
    /// Listing failures from IO or access errors are treated as an empty list. With selectNewest,
    /// the first entry is taken as the newest. Without it, only the list is refreshed and the form
    /// is left alone.
    /// </summary>
    private void LoadTemplates(bool selectNewest)
    {
        IReadOnlyList<SavedTemplate> listed;
        try
        {
            listed = Shell.TemplateStore.List();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            listed = [];
        }

        Templates = listed.Select(t => new SavedTemplateOption(t)).ToArray();
        OnPropertyChanged(nameof(Templates));
        OnPropertyChanged(nameof(HasTemplates));

        if (selectNewest && Templates.Count > 0)
        {
            _selectedTemplate = Templates[0];
            Load(TemplateStore.Open(Templates[0].Saved.ManifestPath));
            OnPropertyChanged(nameof(SelectedTemplate));
        }
        else if (selectNewest)
        {
            Apply(_saved);
        }
    }

    private void Load(OpenedTemplate opened)
    {
        // A warning is shown for any state other than Ok. When nothing usable was opened, the
        // form keeps its current values.
        OpenWarning = opened.State == OpenState.Ok ? null : opened.Message;
        OpenInfo = opened.Info;

        if (opened.Saved is not { } saved)
        {
            return;
        }

        // Both fields move together so HasUnsavedForm and Revert work from the template just
        // opened.
        _lastSaved = saved;
        _saved = saved.Manifest.EffectiveDefinition;
        Apply(_saved);
    }

    /// <summary>
    /// _suspend stays on while fields and bank rows are replaced, so the changes made in bulk cause
    /// no Changed calls. One string.Empty notification then refreshes every binding, and a single
    /// Changed revalidates.
    /// </summary>
    private void Apply(TemplateDefinition d)
    {
        _suspend = true;

        _name = d.Name;
        _accent = d.AccentColor;
        _logo = d.Logo;
        _stamp = d.Stamp;
        _stampInfo = d.Stamp is null ? "" : "Kayıtlı görsel · " + TemplateChecker.Kb(d.Stamp.ByteCount);
        _notesPosition = d.NotesPosition;
        _logoInfo = d.Logo is null ? "" : "Kayıtlı logo · " + TemplateChecker.Kb(d.Logo.ByteCount);
        _note = d.Note;
        _sections = [.. d.SectionOrder];
        _font = d.Font;
        _fontSize = d.FontSize;
        _lineSpacing = d.LineSpacing;
        _pageFit = d.PageFit;

        Banks.Clear();
        foreach (var bank in d.Banks)
        {
            // Valid IBANs are stored in their cleaned form. Invalid ones keep the saved text so
            // validation can still report them.
            var (ibanState, _, cleanIban) = Iban.Validate(bank.Iban);
            Banks.Add(new BankRowViewModel(bank with
            {
                Iban = ibanState is IbanState.Valid or IbanState.ValidForeign ? cleanIban : bank.Iban
            }, () => Changed()));
        }

        Renumber();

        _suspend = false;

        OnPropertyChanged(string.Empty);
        Changed();
    }

    #endregion

    #region Form değişimi

    /// <summary>
    /// Builds a fresh snapshot and compares it with the baseline on each read.
    /// </summary>
    public override bool HasUnsavedForm => !Current.SameAs(_saved);

    public override void DiscardForm() => Apply(_saved);

    public override void Refresh() => OnPropertyChanged(string.Empty);

    private void Changed(params string[] extra) => Changed(extra.AsEnumerable());

    /// <summary>
    /// Takes a fast path when the definition equals the last validated one and no refresh is
    /// pending, raising only the extras. Otherwise it validates, hands out bank errors by index (an
    /// "iban1" message goes to the second row), marks the form busy and schedules a refresh.
    /// </summary>
    private void Changed(IEnumerable<string> extra)
    {
        if (_suspend)
        {
            return;
        }

        var definition = Current;
        // While _busy is true, even an unchanged definition takes the full path and starts a newer
        // refresh generation.
        if (definition.SameAs(_lastDefinition) && !_busy)
        {
            // Tasarım değişmediyse denetim raporu, kaydedilebilirlik ve
            // önizleme de aynı kalır; yalnız istenen alanlar bildirilir.
            foreach (var property in extra)
            {
                OnPropertyChanged(property);
            }

            return;
        }

        _lastDefinition = definition;

        _errors = TemplateValidation.Errors(definition);
        for (var i = 0; i < Banks.Count; i++)
        {
            Banks[i].Error = string.Join(" ", _errors.Where(e => e.Field == $"banka{i}" || e.Field == $"iban{i}").Select(e => e.Message));
        }

        _busy = true;
        var fields = ChangeProperties.Concat(extra);
        foreach (var property in fields)
        {
            OnPropertyChanged(property);
        }

        RaiseCommands();

        // The pre-increment gives this refresh the new counter value, which makes every earlier
        // refresh stale.
        Pending = RefreshAsync(++_generation, definition, _userDocument);
    }

    public Task Pending { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// The delay acts as a debounce. The generation is checked after the delay and again after the
    /// background work, so only the newest edit's result is applied. ConfigureAwait(true) resumes
    /// on the captured context before fields and notifications are set.
    /// </summary>
    private async Task RefreshAsync(int generation, TemplateDefinition definition, SampleDocument? user)
    {
        await Task.Delay(Shell.TemplateRefreshDelay);

        if (generation != _generation)
        {
            return;
        }

        var (report, previews, previewError) = await Task.Run(() => Compute(definition, user))
            .ConfigureAwait(true);

        if (generation != _generation)
        {
            return;
        }

        _report = report;
        _previews = previews;
        PreviewError = previewError;
        _busy = false;
        CheckGroups = Groups(report);

        foreach (var property in ChangeProperties.Concat(["PreviewHtml", "PreviewTitle", "CheckGroups", "DrawerSummary", "Report"]))
        {
            OnPropertyChanged(property);
        }

        RaiseCommands();

        (PrintCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Static and run on the thread pool, it works only on the snapshot and user document it is
    /// given. For every preview kind it generates the XSLT without validation and transforms either
    /// the user XML or the sample. Only the first error is kept, and kinds that fail get no
    /// dictionary entry.
    /// </summary>
    private static (CheckReport Report, IReadOnlyDictionary<DocumentKind, string> Previews, string? PreviewError) Compute(
        TemplateDefinition definition, SampleDocument? user)
    {
        var report = TemplateChecker.Run(definition);

        var previews = new Dictionary<DocumentKind, string>();
        string? error = null;

        foreach (var kind in DocumentKinds.Previews)
        {
            var uses = user is not null && UsesUserDocument(user, kind);
            var result = XsltSandbox.Transform(
                XsltGenerator.Generate(definition, kind, validate: false), uses ? user!.Xml : SampleDocuments.For(kind).Xml);

            if (result.Ok)
            {
                previews[kind] = result.Html;
            }
            else
            {
                error ??= uses ? "Kendi XML'iniz gösterilemedi: " + result.ErrorMessage : result.ErrorMessage;
            }
        }

        return (report, previews, error);
    }

    /// <summary>
    /// Must match the rule in ShowsUserDocument, or the title and the rendered document would
    /// disagree.
    /// </summary>
    private static bool UsesUserDocument(SampleDocument user, DocumentKind kind) =>
        user.Kind == kind
        || (user.Kind is DocumentKind.EFatura or DocumentKind.EArsiv
            && kind is DocumentKind.EFatura or DocumentKind.EArsiv);

    /// <summary>
    /// The errors group comes first, then warnings, then passed checks grouped by their Group key
    /// in order of first appearance. Levels with no checks add no group.
    /// </summary>
    private static IReadOnlyList<CheckGroupViewModel> Groups(CheckReport report)
    {
        var groups = new List<CheckGroupViewModel>();

        var errors = report.Checks.Where(c => c.Level == CheckLevel.Error).Select(c => new CheckItemViewModel(c)).ToArray();
        var warnings = report.Checks.Where(c => c.Level == CheckLevel.Warning).Select(c => new CheckItemViewModel(c)).ToArray();

        if (errors.Length > 0)
        {
            groups.Add(new CheckGroupViewModel("HATA", errors));
        }

        if (warnings.Length > 0)
        {
            groups.Add(new CheckGroupViewModel("UYARI", warnings));
        }

        foreach (var group in report.Checks.Where(c => c.Level == CheckLevel.Pass).GroupBy(c => c.Group))
        {
            groups.Add(new CheckGroupViewModel(group.Key, group.Select(c => new CheckItemViewModel(c)).ToArray()));
        }

        return groups;
    }

    /// <summary>
    /// Makes bound controls re-query can-execute after the state they depend on changes.
    /// </summary>
    private void RaiseCommands()
    {
        SaveCommand.RaiseCanExecuteChanged();
        RevertCommand.RaiseCanExecuteChanged();
        (AddBankCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RemoveLogoCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (RemoveStampCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (OpenFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }

    #endregion

    #region Kaydet

    /// <summary>
    /// Waits for the pending refresh so _report matches the current form. If saving is still not
    /// allowed, it opens the drawer to show the checks instead of writing.
    /// </summary>
    private async Task SaveAsync()
    {
        await Pending;

        if (!CanSave || _report is null || !_report.CanSave)
        {
            IsDrawerOpen = true;
            return;
        }

        await SaveDefinitionAsync(Current, null);
    }

    /// <summary>
    /// The store, time and zip choice are read before Task.Run, so the background save never reads
    /// page state. On success the written definition becomes the baseline. Only IO, access and
    /// argument exceptions are reported to the user; the finally block always clears IsSaving and
    /// refreshes every binding.
    /// </summary>
    private async Task SaveDefinitionAsync(TemplateDefinition definition, int? revertedFrom)
    {
        IsSaving = true;

        try
        {
            var store = Shell.TemplateStore;
            var now = Shell.UtcNow;
            var zip = AlsoZip;

            var saved = await Task.Run(() => store.Save(definition, zip, now)).ConfigureAwait(true);

            _lastSaved = saved;
            _saved = definition;
            OpenWarning = null;
            OpenInfo = null;

            var version = saved.Manifest.Version;

            Shell.AddEvent("template.saved",
                revertedFrom is { } from
                    ? InvoiceTemplateTexts.Reverted(from, version)
                    : InvoiceTemplateTexts.SavedToast(version),
                EventKind.Template);

            LoadTemplates(selectNewest: false);
            // Setting the field directly skips the setter, so the file just written is not
            // reopened and no discard prompt appears.
            _selectedTemplate = Templates.FirstOrDefault(t => t.Saved.ManifestPath == saved.ManifestPath);
            IsDrawerOpen = false;
            IsSaveDialogOpen = true;

            if (revertedFrom is { } f)
            {
                Shell.ShowToast(InvoiceTemplateTexts.Reverted(f, version), ToastKind.Success);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Shell.Inform("Fatura şablonları", "Şablon kaydedilemedi. Belgeler klasörüne yazılamıyor olabilir. (Kod: TEMPLATE_SAVE_FAILED)");
        }
        finally
        {
            IsSaving = false;
            OnPropertyChanged(string.Empty);
        }
    }

    /// <summary>
    /// Returns the first entry, in the order Versions gives, whose version is below the last saved
    /// one. With versions listed 5, 4, 3 and 5 last saved, that is 4. It returns null when nothing
    /// has been saved or the store cannot be read.
    /// </summary>
    private SavedTemplate? PreviousVersion()
    {
        if (_lastSaved is null)
        {
            return null;
        }

        try
        {
            return Shell.TemplateStore.Versions(_lastSaved.Folder)
                .FirstOrDefault(v => v.Manifest.Version < _lastSaved.Manifest.Version);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Inserts the policy right after the first "&lt;head&gt;", matched case-insensitively at index
    /// + 6, or puts it in front of the HTML when there is no head tag. The policy allows only data:
    /// images and inline styles.
    /// </summary>
    private static string WithPolicy(string html)
    {
        const string meta = "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; img-src data:; style-src 'unsafe-inline'\">";

        var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);

        return head >= 0
            ? html.Insert(head + "<head>".Length, meta)
            : meta + html;
    }

    #endregion
}
