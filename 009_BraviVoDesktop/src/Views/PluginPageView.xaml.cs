using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BraviVo.Desktop.Plugins;
using BraviVo.Presentation.Plugins;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop.Views;

public partial class PluginPageView : UserControl
{
    private PluginPageViewModel? _vm;
    private ShellViewModel? _themeShell;
    private bool _showQueued;
    private bool _themePending;
    private bool _asking;

    /// <summary>
    /// How long the page of a tab that is no longer in front stays active
    /// before it is suspended.
    /// </summary>
    public static TimeSpan SuspendDelay { get; set; } = TimeSpan.FromSeconds(60);
    private readonly DispatcherTimer _suspendTimer = new();

    /// <summary>
    /// How often a page in front that is marked unresponsive is asked again
    /// whether it answers.
    /// </summary>
    public static TimeSpan PageCheckDelay { get; set; } = TimeSpan.FromSeconds(5);
    private readonly DispatcherTimer _checkTimer = new();

    public PluginPageView()
    {
        InitializeComponent();
        _suspendTimer.Tick += OnSuspendTick;
        _checkTimer.Tick += OnCheckTick;
        // Every data context change goes through Attach, which disposes of the previous page's
        // view.
        DataContextChanged += (_, _) => Attach(DataContext as PluginPageViewModel);
        Loaded += (_, _) => { Watch(); WatchPage(); };
        // Timers stop when the view unloads, so no suspend or check fires against a view out of
        // the tree.
        Unloaded += (_, _) => { Unwatch(); _suspendTimer.Stop(); _checkTimer.Stop(); };
    }

    private void Attach(PluginPageViewModel? vm)
    {
        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnChanged;
            // The outgoing page's address is remembered so that it can be reopened later.
            Dispose(PluginHostArea.Content as PluginView, remember: true);
        }
        _vm = vm;
        if (vm is not null)
        {
            vm.PropertyChanged += OnChanged;
        }
        if (IsLoaded)
        {
            Watch();
        }
        // Show runs straight away rather than queued, so the old view model's page is not left on
        // screen.
        Show();
    }

    /// <summary>
    /// Once the browser environment is gone, a load held while it was going away is released.
    /// </summary>
    private void OnEnvironmentGone() => _vm?.HoldView(false);

    // A page is not recoloured on its own when the theme changes: it is told
    // about the change now if its tab is active, otherwise the next time it is.
    private void OnShellChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Theme")
        {
            OnThemeChanged(sender, e);
        }
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        _themePending = true;
        QueueShow();
    }

    private void PassTheme()
    {
        // Pending theme news waits for the tab to become active; the flag stays set until it is
        // passed on.
        if (!_themePending || _vm is not { IsTabActive: true })
        {
            return;
        }
        _themePending = false;
        (PluginHostArea.Content as PluginView)?.ThemeChanged();
    }

    private void Watch()
    {
        // Unwatch comes first, so loading again or a new view model never subscribes twice to the
        // shell or to the static events.
        Unwatch();
        if (_vm is null)
        {
            return;
        }
        _themeShell = _vm.Shell;
        // The shell is kept in a field so that the same instance is unsubscribed later, even after
        // the view model changes.
        _themeShell.PropertyChanged += OnShellChanged;
        // ThemeManager.Changed and PluginView.EnvironmentGone are static events; until Unwatch
        // runs they hold a reference to this view.
        ThemeManager.Changed += OnThemeChanged;
        PluginView.EnvironmentGone += OnEnvironmentGone;
    }

    private void Unwatch()
    {
        if (_themeShell is null)
        {
            return;
        }
        _themeShell.PropertyChanged -= OnShellChanged;
        ThemeManager.Changed -= OnThemeChanged;
        PluginView.EnvironmentGone -= OnEnvironmentGone;
        _themeShell = null;
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PluginPageViewModel.UiHost)
            or nameof(PluginPageViewModel.IsRunning)
            or nameof(PluginPageViewModel.PageEnded)
            or nameof(PluginPageViewModel.IsTabActive)
            or nameof(PluginPageViewModel.DropLivePage)
            or nameof(PluginPageViewModel.IsClosed)
            or nameof(PluginPageViewModel.Revision)
            or nameof(PluginPageViewModel.Address)
            or nameof(PluginPageViewModel.ReloadRequested)
            or nameof(PluginPageViewModel.IsViewHeld)
            or nameof(PluginPageViewModel.IsUnresponsive))
        {
            QueueShow();
        }
    }

    private void QueueShow()
    {
        // Only one show is queued at a time; later changes before it runs are covered by it.
        if (_showQueued)
        {
            return;
        }
        // Several property changes often arrive at once; the display itself
        // runs once, after them.
        _showQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            // The flag is cleared before Show, so changes raised during Show queue a fresh pass.
            _showQueued = false;
            Show();
            // Theme news is passed after Show, so a view created in this pass receives it as well.
            PassTheme();
        });
    }

    private void Show()
    {
        ShowView();
        WatchPage();
    }

    private void ShowView()
    {
        var view = PluginHostArea.Content as PluginView;
        if (_vm is null || _vm.IsClosed || _vm.DropLivePage || _vm.PageEnded)
        {
            Dispose(view, remember: true);
            return;
        }
        // A reload was requested: the current view is discarded, its address
        // remembered, and the page is loaded afresh.
        if (_vm.TakeReload())
        {
            Dispose(view, remember: true);
            view = null;
        }
        // A load held back while the browser was going away is released once
        // it is gone.
        if (_vm.IsViewHeld && !PluginView.BrowserGoing)
        {
            _vm.HoldView(false);
        }
        var host = _vm.UiHost;
        // A view made for another revision of the host is replaced.
        if (view is not null && (view.Host.Revision != _vm.Revision
            || host is not null && host.Revision != view.Host.Revision))
        {
            Dispose(view, remember: false);
            view = null;
        }
        // No host means there is no page to show.
        if (host is null)
        {
            return;
        }
        if (view is null)
        {
            // A hidden tab is not loaded; its page loads when the tab is shown.
            if (!_vm.IsTabActive)
            {
                return;
            }
            // While the browser is going away, the load is held until it is
            // gone.
            if (PluginView.BrowserGoing)
            {
                _vm.HoldView(true);
                return;
            }
            Create(host);
        }
        else
        {
            // A view for the same revision but a different host object is rebound rather than
            // rebuilt.
            if (!ReferenceEquals(view.Host, host))
            {
                view.Rebind(host);
            }
            if (_vm.IsTabActive)
            {
                // Only a tab in front is navigated; a pending route is taken and applied here.
                view.GoTo(_vm.Address, _vm.TakeRoute());
            }
        }
    }

    private void Create(PluginUiHost host)
    {
        // The pending route is taken and thrown away here because the new view opens at the
        // address itself.
        _vm!.TakeRoute();
        var view = new PluginView(host, _vm.WebViewMissingText, _vm.Address, PluginViewRole.Page);
        view.ViewFailed += OnViewFailed;
        view.ViewUnresponsive += () => _vm?.ReportUnresponsive();
        PluginHostArea.Content = view;
        // The view model is told a live page now exists; Dispose clears it again.
        _vm.SetLivePage(true);
    }

    // The view could not show its page: the failure is reported and the
    // display is brought up to date.
    private void OnViewFailed(string code)
    {
        _vm?.ReportViewFailure(code);
        // Show runs at once rather than queued, so the failed view is handled in the same pass.
        Show();
    }

    private void Dispose(PluginView? view, bool remember = true)
    {
        if (view is null)
        {
            return;
        }
        // The view is closed before its last address is read and it leaves the host area.
        view.Close();
        if (remember)
        {
            _vm?.RememberAddress(view.LastAddress);
        }
        PluginHostArea.Content = null;
        _vm?.SetLivePage(false);
    }

    /// <summary>
    /// Gives keyboard focus to the most useful part of the page: the retry
    /// button of a failed page, the message of its error band, or the page
    /// itself. Returns whether anything was focused.
    /// </summary>
    public bool FocusContent()
    {
        if (_vm is not null && _vm.HasFailure)
        {
            PluginRetry.Focus();
            return true;
        }
        // The band text only takes focus when the band offers a retry.
        if (_vm is not null && _vm.ShowPageBand && _vm.ShowBandRetry)
        {
            PluginBandText.Focus();
            return true;
        }
        if (_vm is not null && _vm.IsRunning && PluginHostArea.Content is PluginView view)
        {
            view.FocusPage();
            return true;
        }
        return false;
    }

    /// <summary>
    /// The page is leaving the window: its view is disposed of and the view
    /// model is let go.
    /// </summary>
    public void CloseView() => Attach(null);

    /// <summary>
    /// A responsive page whose tab is no longer in front is suspended after a
    /// while; a page in front that is marked unresponsive is asked again at
    /// intervals whether it answers.
    /// </summary>
    private void WatchPage()
    {
        Keep(_suspendTimer, SuspendDelay, IsLoaded && PluginHostArea.Content is PluginView
            && _vm is { IsTabActive: false, IsUnresponsive: false });
        Keep(_checkTimer, PageCheckDelay, IsLoaded && PluginHostArea.Content is PluginView
            && _vm is { IsTabActive: true, IsUnresponsive: true });
    }

    private static void Keep(DispatcherTimer timer, TimeSpan delay, bool wanted)
    {
        // An enabled timer is left running, so repeated calls do not restart its countdown.
        if (timer.IsEnabled == wanted)
        {
            return;
        }
        timer.Interval = delay;
        timer.IsEnabled = wanted;
    }

    private async void OnSuspendTick(object? sender, EventArgs e)
    {
        if (PluginHostArea.Content is PluginView view && !view.IsSuspended)
        {
            // A view already suspended is not suspended again; the timer keeps ticking until
            // WatchPage stops it.
            await view.TrySuspendAsync();
        }
    }

    private async void OnCheckTick(object? sender, EventArgs e)
    {
        // Only one check runs at a time; ticks that arrive during an unanswered one are skipped.
        if (_asking || PluginHostArea.Content is not PluginView view)
        {
            return;
        }
        _asking = true;
        var answers = await view.AnswersAsync();
        _asking = false;
        // The answer is dropped if the view was replaced while waiting, so another page's flag is
        // not cleared.
        if (answers && ReferenceEquals(PluginHostArea.Content, view))
        {
            _vm?.ClearUnresponsive();
        }
    }
}
