/*
 * Backs the settings page: tab selection, appearance and startup preferences, certificate tracking
 * and thresholds, and privacy, update and about information. Most preference properties read and
 * write straight through to ShellViewModel. After each write, Saved shows a toast only if Shell's
 * value actually changed, then signals every property so dependent rows and the rebuilt Tabs and
 * ThemeOptions lists reflect the new state. The certificate threshold fields instead hold unsaved
 * text locally until the save command parses it and Shell accepts it. The tab and theme option
 * objects fix IsSelected at construction, so the page builds new ones on each read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using BraviVo.Esitleme;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// One row of a numbered list; Number arrives already formatted, for example "1.".
/// </summary>
public sealed record NumberedLine(string Number, string Text);

/// <summary>
/// Immutable tab button data: a selection change yields new instances from
/// SettingsPageViewModel.Tabs rather than updating IsSelected.
/// </summary>
public sealed class SettingsTabViewModel
{
    public SettingsTabViewModel(string key, string label, bool isSelected, ICommand select)
    {
        Key = key;
        Text = label;
        IsSelected = isSelected;
        SelectCommand = select;
    }

    public string Key { get; }
    public string Text { get; }
    public bool IsSelected { get; }
    public ICommand SelectCommand { get; }
    /// <summary>
    /// Screen-reader name built from the label, with the selected suffix appended only for the
    /// current tab.
    /// </summary>
    public string AutomationName => Text + " sekmesi" + (IsSelected ? ", seçili" : "");
}

public sealed class ThemeOptionViewModel
{
    public ThemeOptionViewModel(AppTheme theme, bool isSelected, ICommand select)
    {
        Theme = theme;
        IsSelected = isSelected;
        SelectCommand = select;
    }

    public AppTheme Theme { get; }
    public string Text => SettingsTexts.ThemeLabel(Theme);
    public bool IsSelected { get; }
    public ICommand SelectCommand { get; }
    public string AutomationName => "Görünüm: " + Text + (IsSelected ? ", seçili" : "");
}

public sealed class SettingsPageViewModel : PageViewModel
{
    private string _tab;
    private IReadOnlyList<PluginSettingsViewModel> _appSettings;
    private SyncSettingsViewModel _syncSettings;
    private string _urgentText;
    private string _approachingText;
    private string _noticeDaysText;
    private RelayCommand _saveThresholds;
    private RelayCommand _showCertificateNotice;
    private bool _showUpdateDetails;
    private RelayCommand _toggleUpdateDetails;
    private RelayCommand _showPrivacyTab;

    public StatusInfo OffStatus { get; } = new(StatusTone.Success, "Kapalı", "onay");
    public StatusInfo NoneStatus { get; } = new(StatusTone.Success, "Yok", "onay");
    public StatusInfo DefaultOffStatus { get; } = new(StatusTone.Neutral, "Varsayılan kapalı", "–");

    public SettingsPageViewModel(ShellViewModel shell, string tab = null)
        : base(shell, "settings")
    {
        // An incoming tab id is kept only if it is among the tabs available for the current sync
        // and plugin flags. Anything else, including null, falls back to the first entry of
        // SettingsTexts.Tabs.
        _tab = SettingsTexts.TabsFor(shell.SyncAvailable, shell.PluginsAvailable).Any(t => t.Id == tab) ? tab : SettingsTexts.Tabs[0].Id;
        SupportPreviewCommand = new RelayCommand(Shell.ReviewSupportPackage);
        ClearHistoryCommand = new RelayCommand(Shell.ClearHistory);
    }

    public override string Title => "Ayarlar";
    public override string Subtitle => "Değişiklikler anında kaydolur";

    public string SelectedTab
    {
        get => _tab;
        set
        {
            // A null value, an id not offered under the current sync and plugin flags, or the tab
            // already selected all return without any notification.
            if (value == null || SettingsTexts.TabsFor(Shell.SyncAvailable, Shell.PluginsAvailable).All(t => t.Id != value) || !SetProperty(ref _tab, value))
            {
                return;
            }

            // Sekme değişince uygulama listesi yeniden okunsun.
            _appSettings = null;

            // Signals every property, so the tab flags, a rebuilt Tabs list and a freshly read
            // AppSettings reach the view; Shell.RaiseUpdateBoxes is called afterwards.
            OnPropertyChanged(string.Empty);
            Shell.RaiseUpdateBoxes();
        }
    }

    /// <summary>
    /// A new list on every read. Each tab's command assigns SelectedTab, so it passes through the
    /// same validation as any other assignment.
    /// </summary>
    public IReadOnlyList<SettingsTabViewModel> Tabs =>
    [
        .. SettingsTexts.TabsFor(Shell.SyncAvailable, Shell.PluginsAvailable).Select(t => new SettingsTabViewModel(
            t.Id, t.Label, t.Id == _tab, new RelayCommand(() => SelectedTab = t.Id))),
    ];

    /// <summary>
    /// These flags compare against raw tab ids, so they must match the ids that
    /// SettingsTexts.TabsFor returns.
    /// </summary>
    public bool IsGeneralTab => _tab == "genel";
    public bool IsPrivacyTab => _tab == "gizlilik";
    public bool IsDiagnosticsTab => _tab == "tanilama";
    public bool IsUpdateTab => _tab == "guncelleme";
    public bool IsAboutTab => _tab == "hakkinda";
    public bool IsAppsTab => _tab == "uygulamalar";

    /// <summary>
    /// Read from Shell on first use and cached until SelectedTab or RefreshAppSettings clears the
    /// cache.
    /// </summary>
    public IReadOnlyList<PluginSettingsViewModel> AppSettings
        => _appSettings ??= Shell.PluginSettings();

    public bool AppSettingsEmpty => AppSettings.Count == 0;
    public string AppSettingsEmptyText => "Pusula içinde çalışan kurulu uygulama yok.";
    public string AppSettingsHeading => "Pusula içinde çalışan uygulamalar";
    public string AppSettingsNote => "İsteğe bağlı izinleri buradan açıp kapatabilirsiniz. Değişiklik hemen geçerli olur.";
    public string RequiredNote => "Zorunlu izinler uygulama kurulu kaldıkça açıktır. Kapatmak için uygulamayı kaldırın.";

    /// <summary>
    /// Clears the cache and raises only the two properties that depend on it, unlike a tab change,
    /// which raises everything.
    /// </summary>
    internal void RefreshAppSettings()
    {
        _appSettings = null;
        OnPropertyChanged(nameof(AppSettings));
        OnPropertyChanged(nameof(AppSettingsEmpty));
    }

    public bool IsSyncTab => _tab == "esitleme";

    /// <summary>
    /// Created on first read, and only when Shell.Sync is set; while the result is null, ??= tries
    /// again on each read.
    /// </summary>
    public SyncSettingsViewModel SyncSettings
        => _syncSettings ??= Shell.Sync is { } sync ? new SyncSettingsViewModel(Shell, sync) : null;

    public bool ShowSyncNotice => Shell.SyncAvailable;

    public string SyncNoticeLabel => "Eşitleme";

    public ICommand ShowSyncNoticeCommand => new RelayCommand(() => Shell.Sync?.Host.ShowNotice());

    /// <summary>
    /// Runs after every preference write, whether or not the value changed. The full notification
    /// makes the view reread what Shell now holds.
    /// </summary>
    private void Saved(bool changed)
    {
        if (changed)
        {
            Shell.ShowToast("Kaydedildi.", ToastKind.Success);
        }

        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Rebuilt on each read, so the IsSelected flags follow Shell.Theme once Saved signals all
    /// properties.
    /// </summary>
    public IReadOnlyList<ThemeOptionViewModel> ThemeOptions =>
    [
        .. new[] { AppTheme.Light, AppTheme.Dark, AppTheme.System }.Select(t =>
            new ThemeOptionViewModel(t, Shell.Theme == t, new RelayCommand(() => Theme = t))),
    ];

    public AppTheme Theme
    {
        get => Shell.Theme;
        // Compares Shell's value before and after the write, so the toast appears only when Shell
        // actually changed it; the same pattern repeats in the other preference setters.
        set { var before = Shell.Theme; Shell.Theme = value; Saved(before != Shell.Theme); }
    }

    public bool ShowTechnicalDetails
    {
        get => Shell.ShowTechnicalDetails;
        set { var before = Shell.ShowTechnicalDetails; Shell.ShowTechnicalDetails = value; Saved(before != Shell.ShowTechnicalDetails); }
    }

    public bool ScanOnStartup
    {
        get => Shell.ScanOnStartup;
        set { var before = Shell.ScanOnStartup; Shell.ScanOnStartup = value; Saved(before != Shell.ScanOnStartup); }
    }

    // Demo modunda tepsi satırları gizli.
    public bool ShowTraySettings => !Shell.IsDemoMode;

    public bool KeepRunningInTray
    {
        get => Shell.KeepRunningInTray;
        set { var before = Shell.KeepRunningInTray; Shell.KeepRunningInTray = value; Saved(before != Shell.KeepRunningInTray); }
    }

    public bool OpenOnCardInsert
    {
        get => Shell.OpenOnCardInsert;
        set { var before = Shell.OpenOnCardInsert; Shell.OpenOnCardInsert = value; Saved(before != Shell.OpenOnCardInsert); }
    }

    public bool StartWithWindows
    {
        get => Shell.StartWithWindows;
        set { var before = Shell.StartWithWindows; Shell.StartWithWindows = value; Saved(before != Shell.StartWithWindows); }
    }

    /// <summary>
    /// Outside demo mode, only the two store status values listed count as a working local store;
    /// any other status gives the session-only note.
    /// </summary>
    public string PersistenceNote => Shell.IsDemoMode
        ? "Demo tercihleri ve olayları kaydedilmez."
        : (Shell.StoreStatus is "store.ok" or "store.recreated"
            ? "Tercihler ve olaylar bu Windows kullanıcısına özel yerel veritabanında saklanır; hesap veya bulut yoktur."
            : "Yerel kayıt kullanılamıyor; tercihler yalnız bu oturumda geçerlidir.");

    // Sertifika eşikleri yalnız takip onayı verildiyse gösterilir.
    public bool ShowCertificateThresholds => Shell.CertificateConsent;

    public string CertificateUrgentText
    {
        // A null backing text means there is no unsaved edit, so the saved threshold is shown.
        // Typed text, valid or not, is returned until a successful save clears it.
        get => _urgentText ?? Shell.CertificateThresholds.UrgentDays.ToString(CultureInfo.InvariantCulture);
        set { _urgentText = value; }
    }

    public string CertificateApproachingText
    {
        get => _approachingText ?? Shell.CertificateThresholds.ApproachingDays.ToString(CultureInfo.InvariantCulture);
        set { _approachingText = value; }
    }

    public string CertificateNoticeDaysText
    {
        get => _noticeDaysText ?? Shell.CertificateThresholds.NoticeDaysText;
        set { _noticeDaysText = value; }
    }

    public ICommand SaveCertificateThresholdsCommand => _saveThresholds ??= new RelayCommand(() =>
    {
        // NumberStyles.None rejects signs, separators and surrounding spaces, hence the Trim: " 30
        // " parses as 30, while "-5" or "1,000" fail and show the error toast with nothing saved.
        // The range rules stated in that toast are not checked here; the values and the
        // notice-days text go to Shell.SaveCertificateThresholds.
        if (!int.TryParse(CertificateUrgentText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var urgent)
            || !int.TryParse(CertificateApproachingText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var approaching))
        {
            Shell.ShowToast("Eşikler kaydedilmedi: günler 1 ile 365 arasında olmalı, acil sayısı yaklaşıyor sayısından büyük olmamalı, en çok 8 uyarı günü yazılabilir.", ToastKind.Error);
            return;
        }

        // When Shell refuses, the typed texts stay in place so the user can correct them.
        if (!Shell.SaveCertificateThresholds(urgent, approaching, CertificateNoticeDaysText))
        {
            return;
        }

        // After a successful save the overrides are dropped, so the getters show the stored values
        // as Shell now reports them.
        _urgentText = _approachingText = _noticeDaysText = null;
        OnPropertyChanged(string.Empty);
    });

    // Açmak için sertifika sayfasına gidilir; kapatırken onay geri alınır.
    public bool CertificateTracking
    {
        get => Shell.CertificateConsent;
        set
        {
            // Assigning the current value only re-raises this one property.
            if (value == Shell.CertificateConsent)
            {
                OnPropertyChanged(nameof(CertificateTracking));
            }
            else if (value)
            {
                // Turning tracking on does not grant consent here: it navigates to the
                // certificates page, and the property keeps reading the unchanged consent.
                Shell.Navigate("certificates");
            }
            else
            {
                // Turning tracking off withdraws consent, then signals everything, because
                // ShowCertificateThresholds and CanSetCertificateAutoAdd also read consent.
                Shell.WithdrawCertificateConsent();
                OnPropertyChanged(string.Empty);
            }
        }
    }

    public bool CertificateAutoAdd
    {
        get => Shell.CertificateAutoAdd;
        set { var before = Shell.CertificateAutoAdd; Shell.CertificateAutoAdd = value; Saved(before != Shell.CertificateAutoAdd); }
    }

    public bool CanSetCertificateAutoAdd => Shell.CertificateConsent;

    public ICommand ShowCertificateNoticeCommand => _showCertificateNotice
        ??= new RelayCommand(Shell.ShowCertificateNotice);

    /// <summary>
    /// Numbers are one-based: the first text gets "1." and the second "2.".
    /// </summary>
    public IReadOnlyList<NumberedLine> OutgoingItems =>
    [
        .. BehaviourTexts.OutgoingFor(Shell.PluginsAvailable).Select((text, i) =>
            new NumberedLine($"{i + 1}.", text)),
    ];

    public string LocalDataNote => Shell.IsDemoMode
        ? "Bu demo oturumundaki olaylar silinir."
        : SettingsTexts.LocalDataNote(Shell.RetentionDays);

    public ICommand ClearHistoryCommand { get; }
    public ICommand SupportPreviewCommand { get; }

    public bool ShowUpdateDetails
    {
        // Page-local view state that only the toggle command changes; it is not passed to Shell.
        get => _showUpdateDetails;
        private set => SetProperty(ref _showUpdateDetails, value);
    }

    public ICommand ToggleUpdateDetailsCommand => _toggleUpdateDetails
        ??= new RelayCommand(() => ShowUpdateDetails = !ShowUpdateDetails);

    public string NoUpdateNote => Shell.IsDemoMode
        ? "Demo modunda hiçbir bağlantı kurulmaz."
        : "Bu kopya kendi güncellemesini denetlemiyor.";

    /// <summary>
    /// Appends the first entry of BehaviourTexts.Outgoing to the fixed sentence.
    /// </summary>
    public string AutoCheckNote => "Açılışta ve program açık kaldıkça 6 saatte bir denetler. Yeni sürüm yalnız siz istediğinizde indirilir ve kurulur. " + BehaviourTexts.Outgoing[0];

    public bool AutoCheckUpdates
    {
        get => Shell.AutoCheckUpdates;
        set { var before = Shell.AutoCheckUpdates; Shell.AutoCheckUpdates = value; Saved(before != Shell.AutoCheckUpdates); }
    }

    public string ProductName => "Calvavia Pusula";
    public string VersionLabel => "Sürüm 1.4.0";
    public string AboutVersionLine => ShellViewModel.AboutVersionLine;
    public string AboutDescription => "Yerel hazırlık uygulaması · Kamu kurumlarının resmî uygulaması değildir.";
    /// <summary>
    /// Copied into a new list on each read; HasAboutNotes reads it again.
    /// </summary>
    public IReadOnlyList<ReleaseNoteItem> AboutNotes => [.. ReleaseNotes.Current.ForDesktop().Items];
    public bool HasAboutNotes => AboutNotes.Count > 0;
    public IReadOnlyList<string> Licenses => SettingsTexts.LicensesFor(Shell.PluginsAvailable);
    public string LicensesText => string.Join(" ", Licenses);

    /// <summary>
    /// Goes through SelectedTab, so the same validation and full refresh apply; if that tab is not
    /// offered, nothing changes.
    /// </summary>
    public ICommand ShowPrivacyTabCommand => _showPrivacyTab ??= new RelayCommand(() => SelectedTab = "gizlilik");

    /// <summary>
    /// A general refresh only re-signals every property; unlike a tab change, it keeps the cached
    /// AppSettings.
    /// </summary>
    public override void Refresh() => OnPropertyChanged(string.Empty);
}
