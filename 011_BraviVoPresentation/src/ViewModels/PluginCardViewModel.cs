/*
 * A view model for one plugin card on the apps page. Its content comes from the installed package,
 * the catalog entry, the standing, the run state, leftover data and a failed version, which the
 * shell pushes in through Set and SetRun. A separate phase and fraction describe a blocking
 * operation in progress. From these it derives the status text, tone, glyph, button labels,
 * visibility flags and automation names, and its commands hand the real work back to
 * ShellViewModel. Every state-changing internal method (Set, SetRun, SetPhase, Transfer,
 * SetMessage) ends in Raise, so bindings and command availability refresh after each update.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// Bir uygulamanın Uygulamalar sayfasındaki kartı — kurulu, yalnız katalogda olan ya da
/// kaldırılmış olabilir. Kurma ve kaldırma işi <see cref="ShellViewModel"/>'da sürer;
/// bu sınıf yalnız kartın durumunu ve aşamasını taşır.
/// </summary>
public sealed class PluginCardViewModel : ObservableObject, IAppCard
{
    /// <summary>
    /// Used by the commands and by Spoken, Favorite and SeparateInstall, which read the shell's
    /// naming, favorites and machine state.
    /// </summary>
    private readonly ShellViewModel _shell;

    private PluginCardPhase _phase = PluginCardPhase.Idle;
    /// <summary>
    /// Stored as given; only ProgressPercent clamps it to 0..1, while CanCancel and StatusText
    /// compare it raw against 1.
    /// </summary>
    private double _fraction;
    /// <summary>
    /// Set only by Transfer(null) and cleared by SetPhase, so an unknown transfer stays
    /// indeterminate until the next phase change.
    /// </summary>
    private bool _fractionUnknown;
    private string? _message;
    private bool _messageIsError;
    private bool _isExpanded;
    private bool _isHighlighted;
    /// <summary>
    /// Both store flags are written only by Set, and each call that omits them resets them to
    /// false.
    /// </summary>
    private bool _catalogUsable;
    private bool _storeFailed;
    /// <summary>
    /// Any value other than "node" renders the Python texts in StatusText.
    /// </summary>
    private string _componentKind = "python";

    public PluginCardViewModel(ShellViewModel shell, string id)
    {
        _shell = shell;
        Id = id;

        // Each executable predicate requires the Idle phase, so no second operation can start from
        // this card while one runs; the shell decides what the primary label means.
        PrimaryCommand = new AsyncRelayCommand(() => shell.PluginPrimaryAsync(this),
            () => _phase == PluginCardPhase.Idle && PrimaryAction is not null);
        RemoveCommand = new AsyncRelayCommand(() => shell.RemovePluginAsync(this, deleteData: false),
            () => _phase == PluginCardPhase.Idle && Installed is not null);
        DeleteCommand = new AsyncRelayCommand(() => shell.RemovePluginAsync(this, deleteData: true),
            () => _phase == PluginCardPhase.Idle && CanDeleteData);
        // Moda göre ikincil: işlem varken İptal, yoksa Aç.
        SecondaryCommand = new AsyncRelayCommand(() =>
        {
            // Cancelling is synchronous, so a completed task is returned to end the async command
            // at once; without an operation in progress the same button opens the plugin.
            if (CanCancel) { shell.CancelPluginOperation(Id); return Task.CompletedTask; }
            return shell.OpenPluginAsync(Id);
        }, () => HasSecondary);
        CancelCommand = new RelayCommand(() => shell.CancelPluginOperation(Id), () => CanCancel);
        ToggleDetailsCommand = new RelayCommand(() => IsExpanded = !IsExpanded);
        // The can-execute predicate is always false, so this command never runs.
        OpenWebCommand = new RelayCommand(() => { }, () => false);
    }

    public string Id { get; }
    /// <summary>Yerelde kurulu sürüm; kurulu değilse <c>null</c>.</summary>
    public PluginInstalled? Installed { get; private set; }
    /// <summary>Katalogdaki kayıt — yalnız indirilebilecek sürüm.</summary>
    public PluginCatalogEntry? Entry { get; private set; }
    public AppEntry? Meta { get; private set; }
    public PluginStanding Standing { get; private set; } = PluginStanding.Fine;
    public PluginState RunState { get; private set; }
    /// <summary>Pakete ait hiçbir yere bağlı olmayan özgün eklenti verisi; kurulu pakette null olur.</summary>
    public PluginLeftover? Leftover { get; private set; }
    /// <summary>Açılmadığı sürüm — o sürüm için güncelleme bildirmeyi keser.</summary>
    public string? FailedVersion { get; private set; }

    /// <summary>
    /// The first non-null source wins. An uninstalled card with no catalog entry or metadata but
    /// with leftover data shows the leftover name, and a card with none of them shows its Id.
    /// </summary>
    public string Name => Installed?.Manifest.Name ?? Entry?.Name ?? Meta?.Name ?? Leftover?.Name ?? Id;
    public string Summary => Installed?.Manifest.Summary ?? Entry?.Summary ?? Meta?.Description ?? "";
    public bool HasSummary => Summary.Length > 0;
    public string Description => Summary;
    public string Icon => "paket";
    public string? ProductId => AppSupport.KitProductId(Id);
    public bool HasProductTile => ProductId is not null;
    public string OpeningText => "Pusula içinde açılır";

    /// <summary>Kurulu sürümden yeni olan katalog kaydı; yoksa null.</summary>
    public PluginCatalogEntry? Update =>
        Installed is not null && Entry is not null
        && NumericVersionComparer.Compare(Entry.Version, Installed.Manifest.Version) > 0
        && Entry.Version != FailedVersion
            ? Entry
            : null;

    /// <summary>Çetele, istemci Cari Takip kurulu bilgisayarda ayrı paket olarak gösterilir.</summary>
    public bool SeparateInstall => Id == "cetele" && _shell.CariTakipOnThisComputer;

    public PluginCardPhase Phase => _phase;
    public bool IsBusy => _phase != PluginCardPhase.Idle;
    public bool IsIdle => !IsBusy;

    /// <summary>
    /// Example: a fraction of 0.456 gives 46, and 1.3 is clamped to 1 and gives 100.
    /// </summary>
    public double ProgressPercent => Math.Round(Math.Clamp(_fraction, 0, 1) * 100);
    /// <summary>
    /// Only downloading and component phases report a real fraction. Verifying, installing,
    /// removing and starting show an indeterminate bar, as does a transfer whose fraction is not known yet.
    /// </summary>
    public bool IsIndeterminate =>
        _fractionUnknown || _phase is not (PluginCardPhase.Downloading or PluginCardPhase.Component);
    /// <summary>
    /// The pattern binds before &amp;&amp;, so this means (Downloading or Component) and fraction
    /// below 1. Once a component reaches 1.0, the text switches to installing and cancel
    /// disappears. An unknown transfer stores 0 and stays cancellable.
    /// </summary>
    public bool CanCancel => _phase is PluginCardPhase.Downloading or PluginCardPhase.Component && _fraction < 1;
    public string CancelLabel => "İptal"; // kart üstünde
    public string CancelAutomationName => Spoken + ": İptal";

    /// <summary>
    /// Replaces the whole package picture but leaves the phase and message untouched. Optional
    /// arguments that are omitted clear the previous failed version, metadata and store flags.
    /// </summary>
    internal void Set(PluginInstalled? installed, PluginCatalogEntry? entry, PluginStanding standing, PluginState run,
        PluginLeftover? leftover = null, string? failedVersion = null, AppEntry? meta = null,
        bool catalogUsable = false, bool storeFailed = false)
    {
        Installed = installed;
        Entry = entry;
        Standing = standing;
        RunState = run;
        // Leftover data is kept only when nothing is installed. That lets CanDeleteData,
        // DeleteLabel and the "Kaldırıldı" status describe the leftover case alone.
        Leftover = installed is null ? leftover : null;
        FailedVersion = failedVersion;
        Meta = meta;
        _catalogUsable = catalogUsable;
        _storeFailed = storeFailed;
        Raise();
    }

    /// <summary>
    /// Run-state changes arrive separately from Set, so a running or stopped state can refresh
    /// without resupplying catalog data.
    /// </summary>
    internal void SetRun(PluginState run) { RunState = run; Raise(); }

    /// <summary>Bloklayan bir işlemin aşamasını gösterir; bitince <see cref="PluginCardPhase.Idle"/>'a döner.</summary>
    internal void SetPhase(PluginCardPhase phase, double fraction = 0)
    {
        _phase = phase;
        _fraction = fraction;
        // Cleared so an earlier unknown transfer does not leave the new phase's bar indeterminate.
        _fractionUnknown = false;
        Raise();
    }

    /// <summary>Moves the transfer indicator of the current phase; null shows an indeterminate bar.</summary>
    internal void Transfer(double? fraction)
    {
        // Keeps the current phase. A null fraction is stored as 0, so the download texts read
        // their 0 value while the bar shows as indeterminate.
        _fraction = fraction ?? 0;
        _fractionUnknown = fraction is null;
        Raise();
    }

    /// <summary>Pusula bileşeni kurulurken kart dolan bir ilerleme çubuğu gösterir.</summary>
    internal void SetComponentPhase(string kind, double fraction = 0)
    {
        // The kind is stored before SetPhase because SetPhase calls Raise, and StatusText must
        // already see the new kind.
        _componentKind = kind;
        SetPhase(PluginCardPhase.Component, fraction);
    }
    /// <summary>
    /// Shown beside the card until the shell replaces it or passes null; it does not depend on the
    /// phase.
    /// </summary>
    internal void SetMessage(string? message, bool error) { _message = message; _messageIsError = error; Raise(); }

    public string? Message => _message;
    public bool HasMessage => _message is not null;
    public bool MessageIsError => _messageIsError;

    /// <summary>
    /// A busy phase always outranks the idle text. For Component, a fraction below 1.0 shows the
    /// download text and exactly 1.0 or more shows installing. In idle, the text checks in order:
    /// store failure, leftover, not installed, Closed, UpdateRequired, run states, an available
    /// update, Withdrawn, and finally the installed version. Example: a running package with a
    /// newer catalog version reads "Çalışıyor" because run state comes first. Update counts only
    /// when the catalog version is numerically higher and is not the version that failed to open.
    /// </summary>
    public string StatusText => _phase switch
    {
        PluginCardPhase.Downloading => PluginTexts.Downloading(_fraction),
        PluginCardPhase.Verifying => "Doğrulanıyor…",
        PluginCardPhase.Installing => "Kuruluyor…",
        PluginCardPhase.Removing => "Kaldırılıyor…",
        PluginCardPhase.Component => _componentKind == "node"
            ? (_fraction < 1.0 ? PluginTexts.NodeDownloading(_fraction) : "Node bileşeni kuruluyor…")
            : (_fraction < 1.0 ? PluginTexts.PythonDownloading(_fraction) : "Python bileşeni kuruluyor…"),
        PluginCardPhase.Starting => "Başlatılıyor…",
        _ => StoreFailedText(),
    };

    /// <summary>Boşta iken kartın durum metni.</summary>
    private string StoreFailedText() => _storeFailed
        ? "Durum okunamadı"
        : Installed is null && Leftover is not null ? "Kaldırıldı · verileri bu bilgisayarda"
        : Installed is null ? (Entry is { } e ? PluginTexts.NotInstalledVersion(e.Version) : "Kurulu değil")
        : Standing == PluginStanding.Closed ? "Güvenlik nedeniyle kapatıldı"
        : Standing == PluginStanding.UpdateRequired ? "Güncelleme gerekli"
        : RunState == PluginState.Starting ? "Başlatılıyor…"
        : RunState == PluginState.Running ? "Çalışıyor"
        : RunState == PluginState.Unresponsive ? "Yanıt vermiyor"
        : RunState == PluginState.Stopped ? "Durdu"
        : Update is { } u ? PluginTexts.UpdateAvailable(u.Version)
        : Standing == PluginStanding.Withdrawn ? "Yayından kaldırıldı"
        : PluginTexts.Installed(Installed!.Manifest.Version);

    /// <summary>
    /// A busy card always uses the Info tone, but its glyph still follows the idle tone.
    /// </summary>
    public StatusInfo StatusInfo => new(IsBusy ? StatusTone.Info : StatusToneNow, StatusText, StatusGlyph);

    /// <summary>
    /// Tone follows the same priority as the idle status text. Closed or Stopped outranks
    /// UpdateRequired or Unresponsive, which outranks Running. Without an installed package the
    /// tone is always neutral.
    /// </summary>
    private StatusTone StatusToneNow => Installed is null ? StatusTone.Neutral
        : Standing == PluginStanding.Closed || RunState == PluginState.Stopped ? StatusTone.Danger
        : Standing == PluginStanding.UpdateRequired || RunState == PluginState.Unresponsive ? StatusTone.Warning
        : RunState == PluginState.Running ? StatusTone.Success
        : StatusTone.Neutral;

    /// <summary>
    /// Each tone maps to one glyph key, and Neutral and anything unmatched fall back to "i".
    /// </summary>
    private string StatusGlyph => StatusToneNow switch
    {
        StatusTone.Danger => "x", StatusTone.Warning => "!", StatusTone.Success => "onay", _ => "i",
    };

    /// <summary>Kart üstündeki tek ana düğmenin etiketi — şu an <c>null</c> ise düğme yoktur.</summary>
    public string? PrimaryAction
    {
        // Checks run in order, and the first match decides. A withdrawn catalog entry cannot be
        // installed. A closed package offers only an update. An available update outranks
        // UpdateRequired, which otherwise hides the button. A stopped package offers a retry, and
        // every other installed case offers Open.
        get
        {
            // Okunamayan mağazada ana düğme yoktur.
            if (_storeFailed) return null;
            if (Installed is null)
                return Entry is { Withdrawn: false } ? "Yükle" : null;
            if (Standing == PluginStanding.Closed) return Update is not null ? "Güncelle" : null;
            if (Update is not null) return "Güncelle";
            if (Standing == PluginStanding.UpdateRequired) return null;
            return RunState == PluginState.Stopped ? "Tekrar dene"
                : "Aç";
        }
    }

    /// <summary>
    /// The label can exist while busy, so visibility also requires Idle, matching PrimaryCommand's
    /// predicate.
    /// </summary>
    public bool HasPrimary => IsIdle && PrimaryAction is not null;

    /// <summary>Düğmenin metni; görünürlük HasPrimary ile.</summary>
    public string PrimaryLabel => PrimaryAction ?? "";

    /// <summary>İkincil düğme gerekli mi? İptal (işlem varken) ya da Aç.</summary>
    public bool HasSecondary
    {
        get
        {
            // While a download or component transfer below 1.0 runs, the secondary slot is the
            // cancel button.
            if (CanCancel) return true;
            // When idle, Open appears as a second button only when the primary button already says
            // Update, and only for Fine or Withdrawn standings. Closed and UpdateRequired packages
            // get no Open next to Update.
            return IsIdle && Installed is not null && Update is not null
                && Standing is PluginStanding.Fine or PluginStanding.Withdrawn;
        }
    }
    /// <summary>
    /// Mirrors the branch in SecondaryCommand, so the label and the action always agree.
    /// </summary>
    public string SecondaryLabel => CanCancel ? "İptal" : "Aç";

    /// <summary>Kart çubuğundaki üçüncü düğme: yerelde olan paketi kaldırır.</summary>
    public bool CanRemove => Installed is not null;

    /// <summary>Kart çubuğundaki dördüncü düğme: kurulu paketi ya da artakalan verisini siler.</summary>
    public bool CanDeleteData => Installed is not null || Leftover is not null;
    public string RemoveLabel => "Kaldır";
    /// <summary>
    /// A leftover-only card deletes data without uninstalling anything, so the label drops the
    /// remove part.
    /// </summary>
    public string DeleteLabel => Installed is null ? "Verilerimi sil" : "Kaldır ve verilerimi sil";

    /// <summary>
    /// The shell supplies the spoken name that prefixes every automation name on this card.
    /// </summary>
    private string Spoken => _shell.SpokenName(this);
    public string AutomationName => Spoken + ": " + StatusText;
    public string PrimaryAutomationName => Spoken + ": " + PrimaryLabel;
    public string SecondaryAutomationName => Spoken + ": " + SecondaryLabel;
    public string RemoveAutomationName => Spoken + ": " + RemoveLabel;
    public string DeleteAutomationName => Spoken + ": " + DeleteLabel;

    /// <summary>
    /// Progress and the status chip are mutually exclusive: one shows while busy, the other while
    /// idle.
    /// </summary>
    public bool HasProgress => IsBusy;
    public bool ShowStatusChip => IsIdle;
    /// <summary>Yalnız bir işlem sürerken dolar.</summary>
    public string ProgressText => IsBusy ? StatusText : "";
    public string ProgressAutomationName => Spoken + ": " + StatusText;

    /// <summary>Çetele için ayrı kurulum uzun bir tüketici yönlendirmesi değil, tek satırlık kısa bir kalemdir.</summary>
    public string? Hint
    {
        get
        {
            // No hint is shown during an operation.
            if (IsBusy) return null;
            // Shown only for the separately installed package before it is installed, and it takes
            // precedence over the unpublished hint.
            if (SeparateInstall && Installed is null) return "Çetele yeni ve ayrı bir kurulumdur. Ayrı pencerede açılan Çetele çalışmaya devam eder; onun verileri bulunursa ilk açılışta kopyalarının buraya alınması size sorulur.";
            // "Not yet published" needs a catalog that was read successfully, a store that did not
            // fail, and no catalog entry, installed package or leftover data for this Id.
            return _catalogUsable && !_storeFailed && Entry is null && Installed is null && Leftover is null
                ? "Bu uygulama henüz yayımlanmadı." : null;
        }
    }
    /// <summary>
    /// Recomputes Hint on each read, so it follows the same conditions.
    /// </summary>
    public bool HasHint => Hint is not null;

    /// <summary>Kart üstündeki favori kalbi — kurulu olsun olmasın mevcut karta bağlanır.</summary>
    public FavoriteToggle Favorite => _shell.AppFavorite(Id, Spoken);

    /// <summary>Kartın vurgulanıp vurgulanmadığı.</summary>
    public bool IsHighlighted
    {
        get => _isHighlighted;
        // Changed through SetProperty, which raises only this property; Raise does not list it.
        internal set => SetProperty(ref _isHighlighted, value);
    }

    /// <summary>Kurulu uygulamalar arasında mı?</summary>
    public bool InMyApps => Installed is not null;

    /// <summary>Ayrıntılar bölümü açık mı?</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        // The dependent label and automation name are raised only when the value actually changed.
        set { if (!SetProperty(ref _isExpanded, value)) return; OnPropertyChanged(nameof(DetailsLabel)); OnPropertyChanged(nameof(DetailsAutomationName)); }
    }

    public string DetailsLabel => IsExpanded ? "Ayrıntıları gizle" : "Ayrıntılar";
    public string DetailsAutomationName => Spoken + ": " + DetailsLabel;

    /// <summary>Ayrıntılar bölümünde gösterilen satırlar.</summary>
    public IReadOnlyList<AppDetailLine> DetailLines
    {
        get
        {
            // A new list is built on every read. The installed version and data-place lines appear
            // only for an installed package.
            var lines = new List<AppDetailLine>();
            if (Installed is { } installed)
                lines.Add(new AppDetailLine("Kurulu sürüm", installed.Manifest.Version));
            lines.Add(new AppDetailLine("Açılış", "Pusula içinde açılır"));
            if (Installed is { } withData)
                lines.Add(new AppDetailLine("Verileriniz", PluginTexts.DataPlaceFor(withData.Manifest.Permissions.Select(p => p.Code))));
            lines.Add(new AppDetailLine("Destek", AppTexts.Support));
            return lines;
        }
    }

    /// <summary>Ayrıntılar bölümündeki eylemler; işlem sürerken boştur.</summary>
    public IReadOnlyList<AppDetailAction> DetailActions
    {
        get
        {
            var actions = new List<AppDetailAction>();
            // The busy check comes first, so an operation never shows remove or delete actions.
            if (IsBusy) return actions;
            if (Installed is not null)
                actions.Add(new AppDetailAction(RemoveLabel, RemoveCommand, RemoveAutomationName));
            if (CanDeleteData)
                actions.Add(new AppDetailAction(DeleteLabel, DeleteCommand, DeleteAutomationName));
            return actions;
        }
    }

    /// <summary>
    /// This card never shows a web link, and the empty label and automation name go with that.
    /// </summary>
    public bool HasWebLink => false;
    public string WebLinkLabel => "";
    public string WebLinkAutomationName => "";

    public ICommand PrimaryCommand { get; }
    public ICommand SecondaryCommand { get; }
    public ICommand RemoveCommand { get; }
    public ICommand DeleteCommand { get; }
    /// <summary>Yalnız indirmede/kurmada kullanılabilir.</summary>
    public ICommand CancelCommand { get; }
    public ICommand ToggleDetailsCommand { get; }
    /// <summary>Bu kartta site bağlantısı yok.</summary>
    public ICommand OpenWebCommand { get; }

    /// <summary>
    /// Notifies every derived property by name because none of them raise on their own. A derived
    /// property added to the class refreshes only if it is listed here.
    /// </summary>
    internal void Raise()
    {
        foreach (var p in new[] { nameof(Installed), nameof(Entry), nameof(Meta), nameof(Name), nameof(Summary), nameof(HasSummary), nameof(Description),
            nameof(Phase), nameof(IsBusy), nameof(IsIdle), nameof(ProgressPercent), nameof(IsIndeterminate),
            nameof(StatusText), nameof(StatusInfo), nameof(PrimaryAction), nameof(HasPrimary), nameof(PrimaryLabel), nameof(HasSecondary), nameof(SecondaryLabel),
            nameof(CanRemove), nameof(CanDeleteData), nameof(DeleteLabel), nameof(Leftover), nameof(CanCancel), nameof(Message), nameof(HasMessage), nameof(MessageIsError),
            nameof(AutomationName), nameof(PrimaryAutomationName), nameof(SecondaryAutomationName), nameof(RemoveAutomationName), nameof(DeleteAutomationName), nameof(CancelAutomationName),
            nameof(HasProgress), nameof(ShowStatusChip), nameof(ProgressText), nameof(ProgressAutomationName),
            nameof(Hint), nameof(HasHint), nameof(Favorite), nameof(InMyApps), nameof(DetailLines), nameof(DetailActions), nameof(DetailsAutomationName),
            nameof(SeparateInstall) })
            OnPropertyChanged(p);
        // The casts hold because the constructor creates these four as AsyncRelayCommand.
        // Re-querying them is what enables or disables the buttons after a phase or state change.
        foreach (var c in new ICommand[] { PrimaryCommand, SecondaryCommand, RemoveCommand, DeleteCommand })
            ((AsyncRelayCommand)c).RaiseCanExecuteChanged();
        ((RelayCommand)CancelCommand).RaiseCanExecuteChanged();
    }
}
