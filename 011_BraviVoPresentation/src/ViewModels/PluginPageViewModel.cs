/*
 * Manages one plugin tab from activation to close. Activation either waits for a shell operation
 * that holds the plugin, or starts it after an optional delay. Starting means preparing the launch
 * with progress reports and then asking the shell to start the tab. The plugin's state lives
 * partly in local flags (_starting, _waiting, _ran, _active, _viewHeld) and partly in the host's
 * PluginState, which is read fresh on every access. Local failures, view failures and host-derived
 * codes are merged into one Failure value that the text and visibility properties read, so every
 * mutation ends in Refresh. Reload and route requests are one-shot flags consumed by TakeReload
 * and TakeRoute.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Uygulamayla gelen bir sayfa: kendi sekmesi, başlığı, adı ve menü sırası var.</summary>
public sealed class PluginPageViewModel : PageViewModel
{
    /// <summary>
    /// State, last code and UI refusal are queried from the host on each read, never cached here.
    /// </summary>
    private readonly IPluginHost _host;
    /// <summary>
    /// Replaced by RequestRoute and ApplyInstalled; may become null when ApplyInstalled finds an
    /// empty menu.
    /// </summary>
    private PluginMenuItem _item;
    /// <summary>
    /// Locally set failure code (Invalidate, prepare or start results); it outranks every other
    /// source in Failure.
    /// </summary>
    private string? _failure;
    private bool _starting;    // başlatılıyor
    private bool _waiting;    // süren işlem bitsin diye sırayı bekliyor
    /// <summary>
    /// True once the plugin has been seen Running, so a later Stopped counts as a stop instead of a
    /// start that has not happened yet.
    /// </summary>
    private bool _ran;
    private bool _active;
    private string? _lastAddress; // sekmeye dönülünce aynı adrese gidilir
    /// <summary>
    /// Cancelled by Deactivate so a delayed start does not fire on a tab that has gone to the
    /// background.
    /// </summary>
    private CancellationTokenSource? _startDelay;
    private string? _viewFailure;  // uygulamanın kendi sayfası durduysa kodu
    private bool _unresponsive;    // sayfa yanıt vermiyor
    private bool _reload;          // tekrar denemede sayfa yeniden açılsın
    private bool _routeRequested;  // yeni bir menü yolu istendi
    private bool _viewHeld;        // görünümü yöneten ekran bu uygulamada açık
    private PluginPrepareProgress? _prepare; // hazırlığın son ilerleyişi
    /// <summary>
    /// Per-run identity token; progress callbacks compare against it so reports from an earlier run
    /// are ignored.
    /// </summary>
    private object? _prepareRun;             // sırası değiştiğinde geç gelen ölçüm sayılmasın

    /// <summary>Sekmenin kimliği.</summary>
    public string PluginId { get; }
    /// <summary>Sekmenin dayandığı manifestin özeti.</summary>
    public string Revision { get; private set; }
    public string Name { get; private set; }
    public bool IsTabActive => _active;
    public bool IsClosed { get; private set; }
    public bool HasLivePage { get; private set; }
    public bool IsDirty { get; private set; }
    public bool DropLivePage { get; private set; }
    public bool ShowReloadNotice { get; private set; }
    public bool IsUnresponsive => _unresponsive;
    public bool ReloadRequested => _reload;
    /// <summary>Görünümü başka bir ekran tutuyor.</summary>
    public bool IsViewHeld => _viewHeld;

    /// <summary>Çalışırken sayfa yanıt vermiyorsa ya da yeniden açıldıysa şerit görünür.</summary>
    public bool ShowPageBand => IsRunning && (_unresponsive || ShowReloadNotice);

    /// <summary>
    /// Retry and dismiss are mutually exclusive: retry is only offered while unresponsive, dismiss
    /// only for the reload notice.
    /// </summary>
    public string PageBandText => _unresponsive
        ? "Yanıt vermiyor. Tekrar deneyince sayfa yeniden açılır, kaydedilmemiş yazı gider."
        : "Sayfa yeniden açıldı. Kaydetmediğiniz yazı varsa yeniden girmeniz gerekir.";
    public bool ShowBandRetry => _unresponsive;
    public bool ShowBandDismiss => !_unresponsive;
    public string BandDismissLabel => "Kapat";

    /// <summary>
    /// With no menu item the title is Name and the subtitle is empty; Name is shown as subtitle
    /// only when it differs from the label.
    /// </summary>
    public override string Title => _item?.Label ?? Name;
    public override string Subtitle => _item is not null && _item.Label != Name ? Name : "";

    public string Route => _item?.Route ?? "";
    /// <summary>Tam adres. Sekme kapatılmadan bir daha açılırsa aynı yere döner.</summary>
    public string Address => _lastAddress ?? (PluginUiPolicy.StartUrl(PluginId) + Route);

    public ICommand RetryCommand { get; }
    public ICommand GoToPluginsCommand { get; }
    public ICommand DismissReloadCommand { get; }

    /// <summary>
    /// Read live from the host, so it can change without any call on this object; Refresh
    /// republishes it.
    /// </summary>
    public PluginState State => _host.State(PluginId);

    /// <summary>
    /// Priority is _failure, then _viewFailure, then host-derived codes, which are suppressed while
    /// starting or waiting. For example, Stopped with _ran and _active yields EKLENTI_DURDU, or
    /// GOC_DOGRULANAMADI if that was the last code. Stopped without _ran yields null, so the tab
    /// shows as starting. Failed always yields a code.
    /// </summary>
    private string? Failure => _failure ?? _viewFailure ?? (_starting || _waiting ? null
        : State switch
        {
            PluginState.Running => _active ? _host.UiRefusal(PluginId) : null,
            PluginState.Stopped => _ran && _active
                ? (_host.LastCode(PluginId) == "GOC_DOGRULANAMADI" ? "GOC_DOGRULANAMADI" : "EKLENTI_DURDU")
                : null,
            PluginState.Failed => _host.LastCode(PluginId) ?? "EKLENTI_CALISMA_DURDU",
            _ => null
        });

    /// <summary>Sekme bu hatayla sona erdi: kod bozuk, sürüm geri çekilmiş, güncelleme gerekli ya da uygulama kurulu değil.</summary>
    public bool PageEnded =>
        _viewFailure is not null || State == PluginState.Failed
        || _failure is "EKLENTI_KOD_BUTUNLUK" or "EKLENTI_SURUM_IPTAL" or "EKLENTI_GUNCELLEME_GEREKLI" or "EKLENTI_KURULU_DEGIL"
        || _failure is "NODECOMP_KOD_BUTUNLUK" or "PYCOMP_KOD_BUTUNLUK"
        || (State == PluginState.Running && _active && _host.UiRefusal(PluginId) is not null);

    /// <summary>
    /// When Failure is null and the view is not held, an active tab is running or starting. A held
    /// view on an inactive tab shows none of the three states.
    /// </summary>
    public bool IsRunning => State == PluginState.Running && Failure is null && !_viewHeld;
    public bool IsStarting => !IsRunning && Failure is null && _active;
    public bool HasFailure => Failure is not null;

    /// <summary>
    /// Progress text replaces the plain starting text only while a prepare report for the current
    /// run is present.
    /// </summary>
    public string StartingText => _prepare is null
        ? (_waiting ? "Bu uygulamada işlem sürüyor. Bitince kendiliğinden açılır." : "Uygulama başlatılıyor…")
        : PluginTexts.ImportProgress(_prepare.Stage, _prepare.Fraction);

    /// <summary>
    /// The fallback uses _failure to tell a start failure (local code) from a stop reported by the
    /// host or view.
    /// </summary>
    public string FailureTitle => Failure switch
    {
        "EKLENTI_KOD_BUTUNLUK" => "Uygulamanın dosyaları değişmiş görünüyor; güvenlik için açılmadı. Uygulamayı yeniden kurun.",
        "EKLENTI_COK_FAZLA_CALISAN" => PluginTexts.TooManyRunning(4),
        "EKLENTI_GORUNUM_DURDU" => "Uygulamanın görünümü durdu.",
        { } code when code.StartsWith("GOC_", StringComparison.Ordinal) => PluginTexts.ImportMessage(code),
        _ => _failure is null ? "Uygulama durdu." : "Uygulama başlatılamadı."
    };

    /// <summary>Hata başlığının altındaki ek açıklama.</summary>
    public string FailureNote => Failure switch
    {
        "EKLENTI_COK_FAZLA_CALISAN" => "Arka planda çalışan uygulamalar da bu sayıya girer. Hangilerinin çalıştığını Uygulamalar sayfasında görebilirsiniz.",
        "GOC_DOGRULANAMADI" => PluginTexts.ImportSupport,
        _ => ""
    };
    /// <summary>
    /// Hides the note area for every code except the two that have a note.
    /// </summary>
    public bool HasFailureNote => FailureNote.Length > 0;

    /// <summary>Hata kodu; "GOC_VAZGECILDI" için kod gösterilmez.</summary>
    public string FailureCode => Failure is { } code and not "GOC_VAZGECILDI" ? PluginTexts.Code(code) : "";

    public string RetryLabel => "Tekrar dene";
    /// <summary>
    /// Both codes need action on the apps page, so a shortcut there is offered.
    /// </summary>
    public bool ShowGoToPlugins => Failure is "EKLENTI_KOD_BUTUNLUK" or "EKLENTI_COK_FAZLA_CALISAN";
    public string GoToPluginsLabel => "Uygulamalar sayfasını aç";
    public string ReportLabel => "Sorun bildir";
    public string WebViewMissingText => "Uygulamanın sayfası için Microsoft Edge WebView2 gerekir; bu bilgisayarda bulunamadı.";

    /// <summary>Sayfa yalnız çalışırken sunulur; aksi hâlde adres verilmez.</summary>
    public PluginUiHost? UiHost => IsRunning ? _host.UiHost(PluginId) : null;

    /// <summary>
    /// Revision and Name stay empty until ApplyInstalled runs.
    /// </summary>
    public PluginPageViewModel(ShellViewModel shell, string pluginId, PluginMenuItem item, IPluginHost host) : base(shell, "apps")
    {
        _host = host;
        _item = item;
        PluginId = pluginId;
        Revision = "";
        Name = "";
        // Retry is disabled while starting; Refresh re-raises CanExecuteChanged so the button
        // follows _starting.
        RetryCommand = new AsyncRelayCommand(RetryAsync, () => !_starting);
        GoToPluginsCommand = new RelayCommand(() =>
        {
            var shell = Shell;
            if (shell is not null)
                shell.ShowPluginCard(PluginId);
        });
        DismissReloadCommand = new RelayCommand(() =>
        {
            // Only hides the notice; the page itself is left untouched.
            ShowReloadNotice = false;
            Refresh();
        });
    }

    /// <summary>Sekme öne geldi; immediate değilse başlatma kısa bir gecikmeyle yapılır.</summary>
    public void Activate(bool immediate)
    {
        // Guard prevents a second PageOpened and a duplicate start on repeated activation.
        if (_active) return;
        _active = true;
        // Bırakılan canlı sayfa yeniden açılır; kullanıcıya bildirilir.
        if (DropLivePage) { DropLivePage = false; ShowReloadNotice = true; }
        _host.PageOpened(PluginId);

        // Süren bir işlem uygulamayı tutuyorsa bitmesi beklenir.
        if (_failure is null && _viewFailure is null && !_starting && State != PluginState.Failed && Shell.OperationHolds(PluginId))
        {
            // Only waits when nothing has failed and no start is running; OperationEnded later
            // starts the plugin.
            WaitForOperation();
        }
        else if (State == PluginState.Stopped && _failure is null && _viewFailure is null && !_starting)
        {
            // Clearing _ran keeps a stale Stopped from showing as a stop while the delayed start
            // is pending.
            _ran = false;
            // Not awaited; StartSoonAsync re-checks the tab's conditions itself after the delay.
            _ = StartSoonAsync(immediate);
        }
        Refresh();
        // Runs after activation so this page is counted among the live pages being trimmed.
        Shell.TrimLivePages();
    }

    /// <summary>Başka sekmeye geçildi.</summary>
    public void Deactivate()
    {
        if (!_active) return;
        _active = false;
        // Cancelling makes StartSoonAsync return without starting.
        _startDelay?.Cancel();
        _host.PageClosed(PluginId);
        // Action tokens are dropped together with the page closing on the host.
        _host.DropActionTokens(PluginId);
        ShowReloadNotice = false;
        Refresh();
    }

    /// <summary>Kullanıcı sekmeyi kapattı.</summary>
    public void CloseTab()
    {
        // Deactivate runs first so the host is told the page closed before the tab is marked
        // closed.
        Deactivate();
        IsClosed = true;
        // Cleared here, and SetDirty ignores later updates once IsClosed is set.
        IsDirty = false;
        Refresh();
    }

    /// <summary>Sekmenin canlı bir sayfası olup olmadığını bildirir.</summary>
    public void SetLivePage(bool live)
    {
        HasLivePage = live;

        if (live)
        {
            // A new live page may push the shell over its limit, so trimming is requested.
            Shell.TrimLivePages();
        }
        else
        {
            // A page that is gone cannot hold unsaved text or hang, so both flags are reset before
            // the shell is told.
            IsDirty = false;
            ClearUnresponsive();
            Shell.LivePageGone(this);
        }
    }


    internal void SetDirty(bool dirty)
    {
        // Kapatılmış sekmenin kaydedilmemiş işareti tutulmaz.
        if (IsClosed) return;
        IsDirty = dirty;
    }

    internal void DropPage()
    {
        // Only flags the page; the next Activate turns this into the reload notice.
        DropLivePage = true;
        Refresh();
    }

    /// <summary>Uygulamanın kendi sayfası beklenmedik biçimde kapandı.</summary>
    public void ReportViewFailure(string code)
    {
        // A view failure also makes PageEnded true until ClearViewFailure or RetryAsync clears it.
        _viewFailure = code;
        Refresh();
    }

    public void ClearViewFailure()
    {
        _viewFailure = null;
        Refresh();
    }

    /// <summary>Sayfa yanıt vermiyor.</summary>
    public void ReportUnresponsive()
    {
        // Guard skips a redundant Refresh when the state is unchanged.
        if (_unresponsive) return;
        _unresponsive = true;
        Refresh();
    }

    public void ClearUnresponsive()
    {
        if (!_unresponsive) return;
        _unresponsive = false;
        Refresh();
    }

    /// <summary>Yeniden açma isteğini bir kez verir.</summary>
    public bool TakeReload()
    {
        // Returns true at most once per request, so the page is reopened only once after a retry.
        var was = _reload;
        _reload = false;
        return was;
    }

    /// <summary>Görünüm başka bir yerde tutulurken sekme çalışıyor görünmez.</summary>
    public void HoldView(bool held)
    {
        // Unchanged values cause no Refresh.
        if (_viewHeld == held) return;
        _viewHeld = held;
        Refresh();
    }

    /// <summary>Tekrar dene: gerekirse uygulama önce durdurulur, sonra yeniden başlatılır.</summary>
    public async Task RetryAsync()
    {
        // Mirrors the command's CanExecute for direct callers.
        if (_starting) return;
        if (_unresponsive)
        {
            // Only a retry on an unresponsive page asks for the page to be reopened.
            _reload = true;
        }
        _viewFailure = null;
        _unresponsive = false;
        // A plugin that runs but refuses its UI is stopped first. While _starting is set, Failure
        // ignores the transient state. If StopAsync throws, finally still clears _starting, the
        // exception propagates, and StartAsync is skipped.
        if (_host.UiRefusal(PluginId) is not null)
        {
            _starting = true;
            Refresh();
            try { await _host.StopAsync(PluginId); }
            finally { _starting = false; }
        }
        // If the plugin is still running, StartAsync only records the run.
        await StartAsync();
    }

    /// <summary>Süren işlem bitti; sırayı bekleyen uygulama açılır.</summary>
    public void OperationEnded()
    {
        var was = _waiting;
        _waiting = false;
        // Starts if the tab was waiting, even with a failure recorded, because StartAsync clears
        // _failure; a tab that never waited starts only when nothing has failed.
        if (_active && !IsClosed && !_starting && (was || !HasFailure))
            _ = StartAsync();
        Refresh();
    }

    private void WaitForOperation()
    {
        // Callers refresh afterwards; this only sets the flags.
        _ran = false;
        _waiting = true;
    }

    /// <summary>Sekmeye bir hata kodu verir.</summary>
    public void Invalidate(string code)
    {
        _failure = code;
        Refresh();
    }

    public void RememberAddress(string? address)
    {
        // Null is ignored, so the previous address is kept.
        if (address is not null) _lastAddress = address;
    }

    public void RequestRoute(PluginMenuItem item)
    {
        _item = item;
        _lastAddress = null;   // eski adres bırakılır
        // Consumed once by TakeRoute.
        _routeRequested = true;
        Refresh();
    }

    public bool TakeRoute()
    {
        var was = _routeRequested;
        _routeRequested = false;
        return was;
    }

    public void ApplyInstalled(PluginInstalled installed)
    {
        var menu = installed.Manifest.Entries.Menu;
        Revision = installed.Pointer.ManifestSha256;
        Name = installed.Manifest.Name;
        // Keeps the same menu id if the new manifest still has it; otherwise uses the lowest
        // Order, or null when the menu is empty.
        _item = menu.FirstOrDefault(m => m.Id == _item?.Id)
            ?? menu.OrderBy(m => m.Order).FirstOrDefault();
        _lastAddress = null;   // eski sürümün adresi yenisinde geçersiz olabilir
        // Sürüm sorunu yeni kurulumla giderilmiş sayılır.
        if (_failure is "EKLENTI_SURUM_IPTAL" or "EKLENTI_GUNCELLEME_GEREKLI")
            _failure = null;
        Refresh();
    }

    private async Task StartSoonAsync(bool immediate)
    {
        if (!immediate)
        {
            // The previous token source is disposed before being replaced by the new one.
            _startDelay?.Dispose();
            var delay = _startDelay = new CancellationTokenSource();
            try { await Task.Delay(ShellViewModel.TabStartDelay, delay.Token); }
            catch (OperationCanceledException) { return; }
            // Conditions are checked again because the tab may have been deactivated, closed,
            // started or invalidated during the delay.
            if (!_active || IsClosed || _starting || _failure is not null) return;
            if (State != PluginState.Failed && Shell.OperationHolds(PluginId))
            {
                WaitForOperation();
                Refresh();
                return;
            }
            // Only a Stopped plugin is started here; any other state is left to the host.
            if (State != PluginState.Stopped) return;
        }
        await StartAsync();
    }

    private async Task StartAsync()
    {
        // An already running plugin just counts as run.
        if (_host.State(PluginId) == PluginState.Running)
        {
            _ran = true;
            Refresh();
            return;
        }
        _starting = true;
        _waiting = false;
        _failure = null;
        _ran = false;
        Refresh();

        PluginStartResult? result;
        // Preparation is skipped while a shell operation holds the plugin; the start call then
        // reports whether it must wait.
        if (!Shell.OperationHolds(PluginId))
        {
            var run = _prepareRun = new object();
            string? prepared;
            try
            {
                prepared = await _host.PrepareLaunchAsync(PluginId,
                    new Progress<PluginPrepareProgress>(p =>
                    {
                        if (_prepareRun == run) { _prepare = p; Refresh(); }
                    }), CancellationToken.None);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // These exception types become a copy-failure code; any other exception propagates
                // and leaves _starting set.
                prepared = "GOC_KOPYALANAMADI";
            }
            // Clearing the token drops late reports, and StartingText returns to its plain form.
            _prepareRun = null;
            _prepare = null;
            // A non-null result from preparation is a failure code and ends the start.
            if (prepared is not null)
            {
                _starting = false;
                _failure = prepared;
                Refresh();
                return;
            }
        }
        try
        {
            result = await Shell.StartForTabAsync(this);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            result = new PluginStartResult(false, "EKLENTI_BEKLENMEYEN");
        }
        _starting = false;
        // Being held by an operation means waiting for OperationEnded rather than failing.
        if (result?.Code == "EKLENTI_ISLEM_SURUYOR")
            _waiting = true;
        else if (result is not null && !result.Ok
            && !(result.Code == "EKLENTI_ZATEN_CALISIYOR"
                 && State is PluginState.Starting or PluginState.Running or PluginState.Stopping))
            _failure = result.Code;
        Refresh();
    }

    public override void Refresh()
    {
        // Any refresh that sees the plugin running records it, so a later Stopped counts as a
        // stop.
        if (State == PluginState.Running) _ran = true;
        // Properties missing from this list, such as IsDirty, HasLivePage and Route, get no
        // notification here; new bound properties must be added.
        foreach (var p in new[] { nameof(IsTabActive), nameof(IsClosed), nameof(DropLivePage), nameof(PageEnded), nameof(Revision),
            nameof(Address), nameof(Title), nameof(Subtitle), nameof(IsRunning), nameof(IsStarting), nameof(StartingText), nameof(HasFailure),
            nameof(FailureTitle), nameof(FailureNote), nameof(HasFailureNote), nameof(FailureCode), nameof(UiHost), nameof(ShowGoToPlugins),
            nameof(ShowReloadNotice), nameof(IsUnresponsive), nameof(ReloadRequested), nameof(IsViewHeld),
                nameof(ShowPageBand), nameof(PageBandText), nameof(ShowBandRetry), nameof(ShowBandDismiss), nameof(State) })
            OnPropertyChanged(p);
        ((AsyncRelayCommand)RetryCommand).RaiseCanExecuteChanged();
    }
}
