/*
 * Builds one modal WPF window that serves as a confirmation, notice or error dialog, and uses the
 * constructor arguments to decide which buttons, preview text, details panel and icon appear. If
 * no confirm text is given, the confirm button is hidden and the cancel button becomes the primary
 * close button. After ShowDialog returns, callers read DialogResult, which is true only after
 * Confirm, or ReportRequested, which is set by the report button. ShowStandalone wraps this for
 * dialogs with no owner.
 */
using System;
using System.Windows;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop;

/// <summary>
/// Onay, bilgi ve hata iletileri için kullanılan ortak iletişim penceresi.
/// </summary>
public partial class ConfirmDialog : Window
{
    public const string NoticeButton = "Anladım";

    public ConfirmDialog(string title, string message, string? confirmText,
        string? preview = null, DialogKind kind = DialogKind.Confirm,
        string? details = null, string? detailsButton = null, string? closeText = null,
        string? reportText = null)
    {
        InitializeComponent();
        Title = title;
        Heading.Text = title;
        Body.Text = message;
        // Widens the window to 560 when there is a preview or the message is longer than 480
        // characters.
        if (preview is not null || message.Length > 480) Width = 560;
        // Keeps the dialog 40 pixels short of the work area, but never below 320: a 1040 high area
        // gives 1000, a 300 high one gives 320.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 40);
        if (preview is not null)
        {
            PreviewText.Text = preview;
            PreviewBorder.Visibility = Visibility.Visible;
        }

        if (confirmText is null)
        {
            ConfirmButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = closeText ?? NoticeButton;
            CancelButton.Style = (Style)FindResource("Button.Primary");
            CancelButton.Margin = new Thickness(0);
        }
        else
        {
            ConfirmButton.Content = confirmText;
        }

        if (details is not null)
        {
            DetailsText.Text = details;
            DetailsButton.Content = detailsButton ?? "Ayrıntılar";
            DetailsButton.Visibility = Visibility.Visible;
        }

        if (reportText is not null)
        {
            ReportButton.Content = reportText;
            // Gives the report button an automation name equal to its visible text.
            System.Windows.Automation.AutomationProperties.SetName(ReportButton, reportText);
            ReportButton.Visibility = Visibility.Visible;
        }

        if (kind == DialogKind.Destructive)
            ConfirmButton.Style = (Style)FindResource("Button.Danger");

        if (kind is DialogKind.Destructive or DialogKind.Error or DialogKind.Notice)
        {
            // Notice uses the "bilgi" key with the "Mo.Bilgi" brush, while Destructive and Error
            // use "uyari" with "Mo.Hata". SetResourceReference keeps the brush following later
            // resource changes.
            KindIcon.Key = kind == DialogKind.Notice ? "bilgi" : "uyari";
            KindIcon.SetResourceReference(Controls.Icon.ForegroundProperty,
                kind == DialogKind.Notice ? "Mo.Bilgi" : "Mo.Hata");
            KindIcon.Visibility = Visibility.Visible;
        }

        ThemeManager.Track(this);
        // Açılışta odak vazgeç/kapat düğmesine verilir.
        Loaded += (_, _) => CancelButton.Focus();
    }

    /// <summary>Kullanıcı hatayı geliştiriciye iletmek istedi mi?</summary>
    public bool ReportRequested { get; private set; }

    /// <summary>Sahibi olmayan, ekranın ortasında ve en üstte açılan kısa ileti penceresi.</summary>
    public static bool ShowStandalone(string title, string message, DialogKind kind = DialogKind.Notice,
        string? details = null, string? detailsButton = null, string? closeText = null,
        string? reportText = null)
    {
        // Forces the light theme before the window is built, whatever theme was active before.
        ThemeManager.Apply(AppTheme.Light);
        var dialog = new ConfirmDialog(title, message, null, null, kind, details, detailsButton,
            closeText, reportText)
        { WindowStartupLocation = WindowStartupLocation.CenterScreen, ShowInTaskbar = true, Topmost = true };
        dialog.ShowDialog();
        return dialog.ReportRequested;
    }

    /// <summary>Geliştiriciye hata raporu.</summary>
    private void Report_Click(object sender, RoutedEventArgs e)
    {
        // ReportRequested is set before Close so that ShowStandalone can read it after ShowDialog
        // returns. DialogResult is left unset.
        ReportRequested = true;
        Close();
    }

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        DetailsText.Visibility = DetailsText.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        // The window only widens here. Hiding the details again does not shrink it back.
        if (DetailsText.Visibility == Visibility.Visible && MaxHeight > 0)
            Width = Math.Max(Width, 560);
    }

    /// <summary>
    /// Setting DialogResult on a modal window closes it and makes ShowDialog return true.
    /// Close_Click leaves it unset.
    /// </summary>
    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
