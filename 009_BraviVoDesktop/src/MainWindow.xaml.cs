using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using BraviVo.Presentation.ViewModels;
using Microsoft.Win32;

namespace BraviVo.Desktop;

/// <summary>
/// The shell's window: navigation on the left and the current page beside it, each page shown
/// through the view that its view model's type names. In the real application closing the window
/// hides it to the tray unless an exit was asked for.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ShellViewModel _shell;

    public MainWindow(ShellViewModel shell)
    {
        InitializeComponent();
        _shell = shell;
        DataContext = shell;
        ThemeManager.Track(this);

        shell.PropertyChanged += OnShellChanged;
        // Declined terms end the application: the window then really closes.
        shell.TermsDeclined += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            ExitRequested = true;
            Close();
        }));
        IsVisibleChanged += (_, _) => OnScreenChanged();
        StateChanged += (_, _) => OnScreenChanged();
        Activated += (_, _) => shell.IsWindowActive = true;
        Deactivated += (_, _) => shell.IsWindowActive = false;
        SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
        Closed += (_, _) => SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
    }

    /// <summary>Closing hides the window to the tray while the person keeps it running there.</summary>
    public bool CloseToTray { get; set; }

    /// <summary>Set when the application exits, so closing really closes.</summary>
    public bool ExitRequested { get; set; }

    public event EventHandler? HiddenToTray;

    public bool IsOnScreen => IsVisible && WindowState != WindowState.Minimized;

    public void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized)
            WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (CloseToTray && !ExitRequested && _shell.KeepRunningInTray)
        {
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke(this, EventArgs.Empty);
            return;
        }
        base.OnClosing(e);
    }

    private void OnScreenChanged()
    {
        var onScreen = IsOnScreen;
        if (_shell.IsWindowOnScreen == onScreen)
            return;
        _shell.IsWindowOnScreen = onScreen;
        // Terms and release notes wait until the window is on screen; they are asked after the
        // window has finished showing.
        if (onScreen)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(_shell.ShowPendingWhatsNew));
    }

    private void OnShellChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.Theme))
            ThemeManager.Apply(_shell.Theme);
    }

    private void OnUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        if (e.Category == UserPreferenceCategory.General)
            Dispatcher.BeginInvoke(new Action(ThemeManager.SystemThemeChanged));
    }
}
