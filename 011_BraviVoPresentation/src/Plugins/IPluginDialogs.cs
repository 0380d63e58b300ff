using System.Windows.Input;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.Plugins;

// The plugin questions the app asks; wording and layout belong to the UI layer.
public interface IPluginDialogs
{
    // The permissions the user granted on the consent page.
    IReadOnlySet<string> AskConsent(PluginConsentViewModel consent);

    // Null is "leave it", which is also what an implementation without this dialog answers.
    PluginRemovalChoices? AskRemoval(PluginRemovalViewModel removal) => null;
}

/// <summary>
/// The removal dialog's model; Choices() is what AskRemoval hands back when the user confirms.
/// </summary>
public sealed class PluginRemovalViewModel : ObservableObject
{
    private bool _deleteMailAccount;
    private bool _deleteMirror;

    // Checked means removing, as on the consent page.
    public PluginRemovalViewModel(string name, PluginRemovalScope scope, bool leftover)
    {
        Scope = scope;
        Title = PluginTexts.DeleteTitle(name);
        // With leftover set, only the data remains to delete, so the button omits "Kaldır".
        ConfirmText = leftover ? "Verilerimi sil" : "Kaldır ve verilerimi sil";
        MirrorText = PluginTexts.RemovalMirror(scope.MirrorCopies);
        // The mail account starts ticked whenever it is offered.
        _deleteMailAccount = scope.OffersMailAccount;
    }

    public PluginRemovalScope Scope { get; }

    public string Title { get; }
    public string Message => "Uygulama ve bu uygulamaya girdiğiniz bütün veriler bu bilgisayardan silinir. Bu işlem geri alınamaz.";
    public string ConfirmText { get; }
    public string CancelText => "Vazgeç";

    public bool OffersMailAccount => Scope.OffersMailAccount;
    public string MailAccountText => "Eski Çetele'den alınan e-posta hesabını da sil";
    public string MailAccountNote => "Hesap silinince bu hesabı kullanan uygulamalar e-posta gönderemez.";
    public bool DeleteMailAccount
    {
        get => _deleteMailAccount;
        set => SetProperty(ref _deleteMailAccount, value);
    }

    public bool KeepsMailAccount => Scope.KeepsMailAccount;
    public string MailAccountKeptText => "Pusula e-posta hesabı silinmez.";

    public bool OffersMirror => Scope.OffersMirror;
    public string MirrorText { get; }
    public string MirrorNote => "Bu kopyalar verilerinizin şifresiz tam kopyasıdır.";
    public bool DeleteMirror
    {
        get => _deleteMirror;
        set
        {
            // MirrorStays depends on DeleteMirror, so bindings are told only when the value
            // actually changed.
            if (SetProperty(ref _deleteMirror, value)) OnPropertyChanged(nameof(MirrorStays));
        }
    }
    public bool MirrorStays => OffersMirror && !DeleteMirror;
    public string MirrorStaysText => "Belgeler'deki yedekler durur.";

    /// <summary>
    /// A box ticked for something not offered never leaks through: each choice is masked by its
    /// Offers flag, so the mail default from the constructor only counts when offered.
    /// </summary>
    public PluginRemovalChoices Choices() => new(
        MailAccount: OffersMailAccount && DeleteMailAccount,
        Mirror: OffersMirror && DeleteMirror);
}

/// <summary>
/// One permission line on the consent page. Required items are checked, and the checkbox does not
/// change: the user cannot install around them by unticking.
/// </summary>
public sealed class PluginConsentItemViewModel : ObservableObject
{
    private bool _isChecked;

    public PluginConsentItemViewModel(string code, string text, string reason, bool required, bool isNew)
    {
        Code = code;
        Text = text;
        Reason = PluginTexts.Reason(reason);
        Required = required;
        IsNew = isNew;
        // Required items start checked and, because the setter ignores them, stay checked.
        _isChecked = required;
    }

    public string Code { get; }
    public string Text { get; }
    /// <summary>Why the plugin asked, in the same words on every page.</summary>
    public string Reason { get; }
    public bool Required { get; }
    public bool Optional => !Required;
    public bool IsNew { get; }

    /// <summary>The status a sentence alone cannot carry — "is a requirement" is a fact, not prose.</summary>
    public string RequiredLabel => "Zorunlu";
    public string NewLabel => "Yeni";
    public string AutomationName => Text + (Required ? " (Zorunlu)" : "");

    /// <summary>The checkbox binding. Required items swallow the click: the screen reader still
    /// announces "Zorunlu" through the name, but nothing changes.</summary>
    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // Without notifying, a clicked required checkbox may show unticked until the view
            // re-reads the property.
            if (!Required) SetProperty(ref _isChecked, value);
        }
    }
}

/// <summary>
/// The consent/update page's own model: the page's copy, listing and Granted().
/// </summary>
public sealed class PluginConsentViewModel : ObservableObject
{
    private readonly PluginConsentItemViewModel? _backgroundItem;

    public PluginConsentViewModel(PluginPrepared prepared, string? componentKind, IReadOnlyCollection<string>? grantedBefore = null, bool separateInstall = false, Action? showNotice = null, Action? showTerms = null)
    {
        SeparateNote = separateInstall
            ? "Çetele yeni ve ayrı bir kurulumdur. Ayrı pencerede açılan Çetele çalışmaya devam eder; onun verileri bulunursa ilk açılışta kopyalarının buraya alınması size sorulur."
            : null;
        var manifest = prepared.Manifest;
        Id = manifest.Id;
        IsUpdate = prepared.IsUpdate;
        Title = !IsUpdate
            ? PluginTexts.InstallTitle(manifest.Name)
            : prepared.NeedsConsent
                ? PluginTexts.UpdateTitle(manifest.Name)
                : PluginTexts.UpdateComponentTitle(manifest.Name);
        VersionLine = PluginTexts.VersionLine(manifest.Version, prepared.Entry.Size);
        Summary = manifest.Summary;
        // A null Delta, as on a fresh install, gives an empty set, so nothing is marked new.
        var newCodes = new HashSet<string>(prepared.Delta?.NewPermissions.Concat(prepared.Delta.NewlyRequired)
                                           ?? [], StringComparer.Ordinal);
        Items = manifest.Permissions.Select(p => {
            var item = new PluginConsentItemViewModel(p.Code, PluginTexts.Permissions.TryGetValue(p.Code, out var t) ? t : p.Code, p.Reason, p.Required,
                IsUpdate && newCodes.Contains(p.Code));
            // Required items are checked regardless; an update's still-granted permissions carry over.
            if (!p.Required && grantedBefore?.Contains(p.Code) == true) item.IsChecked = true;
            return item;
        }).ToArray();
        ComponentLine = componentKind is null ? null : PluginTexts.ComponentLine(componentKind);
        DataPlace = PluginTexts.DataPlaceFor(manifest.Permissions.Select(p => p.Code));
        Background = manifest.Lifecycle.Background;
        // Without an "arkaplan.calis" line ShowBackground follows Background alone; with one, it
        // tracks that checkbox via PropertyChanged.
        _backgroundItem = Items.FirstOrDefault(i => i.Code == "arkaplan.calis");
        if (_backgroundItem is not null) _backgroundItem.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(PluginConsentItemViewModel.IsChecked)) OnPropertyChanged(nameof(ShowBackground));
        };
        // The notice link is shown only when a handler was given, since HasNotice reads
        // CanExecute.
        ShowNoticeCommand = new RelayCommand(() => showNotice?.Invoke(), () => showNotice is not null);
        // The terms link is only for first installs; updates never show it even with a handler.
        HasTermsLink = !prepared.IsUpdate && showTerms is not null;
        ShowTermsCommand = new RelayCommand(() => showTerms?.Invoke(), () => HasTermsLink);
    }

    public string Id { get; }
    public bool IsUpdate { get; }
    public string Title { get; }
    public string VersionLine { get; }
    public string Summary { get; }

    public string Publisher => "Yayıncı: BraviVo. BraviVo yayın imzası doğrulandı; uygulamanın Windows kod imzası yoktur.";
    public string PermissionsHeading => "Bu uygulama şunları ister";
    public IReadOnlyList<PluginConsentItemViewModel> Items { get; }
    public string? ComponentLine { get; }
    public bool HasComponentLine => ComponentLine is not null;
    public string? SeparateNote { get; }
    public bool HasSeparateNote => SeparateNote is not null;
    public string DataPlace { get; }
    public bool Background { get; }
    // The background sentence appears when there is no background permission line, or once that
    // line is checked.
    public bool ShowBackground => Background && (_backgroundItem?.IsChecked ?? true);
    public string BackgroundText => "Bu uygulama, siz sayfasını kapatsanız da Pusula açıkken çalışmayı sürdürür.";
    public string NoticeLink => "Aydınlatma metni";
    public ICommand ShowNoticeCommand { get; }
    public bool HasNotice => ShowNoticeCommand.CanExecute(null);
    public string TermsLink => "Kullanım Koşulları madde 9/A";
    public bool HasTermsLink { get; }
    public ICommand ShowTermsCommand { get; }

    public string ConfirmLabel => IsUpdate ? "Güncelle" : "Kur";
    public string CancelLabel => "Vazgeç";

    /// <summary>The optional checkboxes that ended up ticked.</summary>
    public IReadOnlySet<string> Granted() =>
        Items.Where(i => i.Optional && i.IsChecked).Select(i => i.Code)
             .ToHashSet(StringComparer.Ordinal);
}

/// <summary>
/// The installed plugin's settings card: its identity, its permission lines, the publisher's notice
/// and the data reset.
/// </summary>
public sealed class PluginSettingsViewModel
{
    public const string TabKey = "uygulamalar";

    public PluginSettingsViewModel(string id, string name, string version,
        IReadOnlyList<PluginPermissionSettingViewModel> permissions, ICommand notice, ICommand reset)
    {
        Id = id;
        Name = name;
        VersionLine = PluginTexts.Installed(version);
        Permissions = permissions;
        NoticeCommand = notice;
        ResetCommand = reset;
    }

    public string Id { get; }
    public string Name { get; }
    public string VersionLine { get; }
    public IReadOnlyList<PluginPermissionSettingViewModel> Permissions { get; }
    public bool HasPermissions => Permissions.Count > 0;
    // The "Zorunlu" legend explains the required rows' disabled checkboxes, so it is not shown for a
    // plugin with none to explain.
    public bool HasRequired => Permissions.Any(p => p.Required);
    public string PermissionsHeading => "Bu uygulama şunları ister";
    public string NoticeLabel => "Aydınlatma metni";
    public ICommand NoticeCommand { get; }
    public string ResetLabel => "Verileri sil";
    public ICommand ResetCommand { get; }
    public string NoticeAutomationName => Name + ": Aydınlatma metni";
    public string ResetAutomationName => Name + ": Verileri sil";
}

/// <summary>
/// One row of that card: the permission line, checked where it is granted. Required lines are always
/// checked; an optional line's change goes to the callback, which decides whether it is accepted.
/// </summary>
public sealed class PluginPermissionSettingViewModel : ObservableObject
{
    private readonly Func<string, bool, bool> apply;
    private bool _isChecked;

    public PluginPermissionSettingViewModel(string code, string reason, bool required, bool granted, Func<string, bool, bool> change)
    {
        apply = change;
        Code = code;
        Text = PluginTexts.Permissions.TryGetValue(code, out var t) ? t : code;
        Reason = PluginTexts.Reason(reason);
        Required = required;
        // A required row always shows checked whatever the stored grant says.
        _isChecked = required || granted;
    }

    public string Code { get; }
    /// <summary>The permission's text, or its code when the table has none.</summary>
    public string Text { get; }
    /// <summary>Why the plugin asks for it, in the same words the consent page uses.</summary>
    public string Reason { get; }
    public bool Required { get; }
    public bool Optional => !Required;
    public string RequiredLabel => "Zorunlu";
    public string AutomationName => Text + (Required ? " (Zorunlu)" : "");

    public bool IsChecked
    {
        get => _isChecked;
        set {
            // Writing the value already shown does nothing, so the callback is not called again
            // when the binding echoes it.
            if (Required || value == _isChecked) return;
            // The checkbox moves only when the change is accepted; otherwise the binding is told to
            // show the old answer again.
            if (apply(Code, value)) SetProperty(ref _isChecked, value);
            else OnPropertyChanged(nameof(IsChecked));
        }
    }
}
