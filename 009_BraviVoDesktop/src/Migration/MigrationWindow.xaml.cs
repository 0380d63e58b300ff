using System.ComponentModel;
using System.Windows;
using BraviVo.Migration;

namespace BraviVo.Desktop.Migration;

/// <summary>
/// The move's own window, opened before any application window: it asks before the move and
/// shows it running, or welcomes the person once it is done.
/// </summary>
public partial class MigrationWindow : Window
{
    private readonly Func<CancellationToken, Task<MigrationRunResult>>? _run;
    private MigrationRunResult? _result;
    private bool _running;
    private bool _whatsNew;

    private MigrationWindow(Func<CancellationToken, Task<MigrationRunResult>>? run)
    {
        InitializeComponent();
        _run = run;
        Title = MigrationTexts.WindowTitle;
        if (run is null)
        {
            AskPanel.Visibility = Visibility.Collapsed;
            WelcomePanel.Visibility = Visibility.Visible;
            WelcomeText.Text = MigrationTexts.Welcome;
            Details.Header = MigrationDetailTexts.ButtonText;
            Paragraphs.ItemsSource = MigrationDetailTexts.Paragraphs
                .Select(p => new { p.Heading, p.Body }).ToArray();
            WhatsNewButton.Content = MigrationTexts.WelcomeWhatsNew;
            OkButton.Content = MigrationTexts.WelcomeOk;
        }
        else
        {
            LeadStart.Text = MigrationTexts.BeforeLeadStart;
            LeadName.Text = MigrationTexts.BeforeLeadName;
            LeadEnd.Text = MigrationTexts.BeforeLeadEnd;
            Note.Text = MigrationTexts.BeforeNote;
            ContinueButton.Content = MigrationTexts.BeforeButton;
        }
        ThemeManager.Track(this);
    }

    /// <summary>Asks before the move and runs it; null when the person chose "Daha Sonra".</summary>
    public static MigrationRunResult? AskAndRun(Func<CancellationToken, Task<MigrationRunResult>> run)
    {
        var window = new MigrationWindow(run);
        window.ShowDialog();
        return window._result;
    }

    /// <summary>Welcomes the person after the move; true when they asked what is new.</summary>
    public static bool ShowWelcome()
    {
        var window = new MigrationWindow(null);
        window.ShowDialog();
        return window._whatsNew;
    }

    private async void Continue_Click(object sender, RoutedEventArgs e)
    {
        _running = true;
        LaterButton.IsEnabled = false;
        ContinueButton.IsEnabled = false;
        Working.Visibility = Visibility.Visible;
        try
        {
            _result = await _run!(CancellationToken.None);
        }
        catch (Exception)
        {
            // The startup reads the state again for this code, as after any unexpected error.
            _result = new MigrationRunResult(MigrationOutcome.Continue, MigrationStartup.UnexpectedCode, true);
        }
        _running = false;
        Close();
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();

    private void WhatsNew_Click(object sender, RoutedEventArgs e)
    {
        _whatsNew = true;
        Close();
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>The window stays open while the move runs.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e) => e.Cancel = _running;
}
