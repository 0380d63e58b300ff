/*
 * Builds a problem report from the holder's description and the optional screenshot and log, and
 * hands it back through Answer. The constructor fills the window from the request and a possibly
 * null PNG, and disables each attachment choice that has nothing behind it. Both send buttons go
 * through Send. Send refuses a blank description; otherwise it records the channel, the text, the
 * screenshot bytes if ticked and the log choice, then closes with a true result. Closing any other
 * way leaves Answer null.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BraviVo.Presentation;

namespace BraviVo.Desktop;

/// <summary>
/// Takes the holder's account of the problem, and asks whether the screenshot
/// and the log go with the report.
/// </summary>
public partial class ProblemReportDialog : Window
{
    private readonly ProblemReportRequest _request;
    /// <summary>
    /// Null when there is no screenshot; Send attaches these bytes only when the checkbox is
    /// ticked.
    /// </summary>
    private readonly byte[]? _screenshot;

    public ProblemReportDialog(ProblemReportRequest request, byte[]? screenshot)
    {
        InitializeComponent();
        _request = request;
        _screenshot = screenshot;
        Title = "Sorun bildir";

        if (request.Trigger is { } trigger)
        {
            FoundText.Text = $"Pusula bir sorun buldu: {trigger.Text} (kod: {trigger.Code})";
            FoundBorder.Visibility = Visibility.Visible;
        }

        CodeText.Text = "Bildirim kodu: " + request.ReportCode;
        ScreenshotNoteText.Text = ReportTexts.ScreenshotNoteFor(request.SyncOpen);

        // With no screenshot the checkbox is forced off and disabled, so Send can never attach
        // one.
        if (screenshot is null)
        {
            IncludeScreenshot.IsChecked = false;
            IncludeScreenshot.IsEnabled = false;
            ScreenshotBorder.Visibility = Visibility.Collapsed;
        }
        else
        {
            ScreenshotImage.Source = Decode(screenshot);

            // An automatic report leaves the screenshot out unless the holder ticks it.
            if (request.Automatic) IncludeScreenshot.IsChecked = false;
        }

        // An empty log can neither be included nor shown.
        if (request.LogText.Length == 0)
        {
            IncludeLog.IsChecked = false;
            IncludeLog.IsEnabled = false;
            ShowLogButton.Visibility = Visibility.Collapsed;
        }

        // Typing a description clears the error mark.
        Description.TextChanged += (_, _) =>
        {
            // Acts only while the error mark is showing and the text has become non-blank, so
            // typing only spaces keeps the mark.
            if (DescriptionError.Visibility != Visibility.Visible || string.IsNullOrWhiteSpace(Description.Text)) return;

            DescriptionError.Visibility = Visibility.Collapsed;
            Description.ClearValue(Control.BorderBrushProperty);
        };

        ThemeManager.Track(this);

        Loaded += (_, _) => Description.Focus();
    }

    /// <summary>What the holder has chosen to send — set when they choose to.</summary>
    public ProblemReportAnswer? Answer { get; private set; }

    private void Email_Click(object sender, RoutedEventArgs e) => Send(ReportChannel.Email);

    private void WhatsApp_Click(object sender, RoutedEventArgs e) => Send(ReportChannel.WhatsApp);

    private void Send(ReportChannel channel)
    {
        if (string.IsNullOrWhiteSpace(Description.Text))
        {
            // A line under the box rather than a message box.
            DescriptionError.Visibility = Visibility.Visible;
            // A resource reference rather than a fixed brush, so the border follows theme changes;
            // the TextChanged handler clears it again.
            Description.SetResourceReference(Control.BorderBrushProperty, "Mo.Hata");
            Description.Focus();
            return;
        }

        // IsChecked is a nullable bool, so only an explicit tick counts; unchecked or
        // indeterminate leaves the screenshot out and the log out.
        Answer = new ProblemReportAnswer(
            channel,
            Description.Text,
            IncludeScreenshot.IsChecked == true ? _screenshot : null,
            IncludeLog.IsChecked == true);

        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Privacy_Click(object sender, RoutedEventArgs e) =>
        new ConfirmDialog(
            "Sorun bildirimi · aydınlatma metni",
            ReportTexts.Notice(_request.SyncOpen),
            null,
            null,
            DialogKind.Notice) { Owner = this }.ShowDialog();

    private void ShowLog_Click(object sender, RoutedEventArgs e)
    {
        if (LogText.Visibility == Visibility.Visible)
        {
            LogText.Visibility = Visibility.Collapsed;
            return;
        }

        // The log is copied into the box on the first show only; later clicks just toggle
        // visibility.
        if (LogText.Text.Length == 0) LogText.Text = _request.LogText;
        LogText.Visibility = Visibility.Visible;
        LogText.ScrollToEnd();
    }

    // OnLoad, so the stream is read in full before the image is frozen.
    private static BitmapImage Decode(byte[] png)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(png);
        image.EndInit();
        // Freezing makes the bitmap read-only, which also lets it be used across threads.
        image.Freeze();
        return image;
    }
}
