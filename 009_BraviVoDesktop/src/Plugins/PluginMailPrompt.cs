/*
 * Asks the user to confirm a plugin's mail send by showing the recipients and, when given, the
 * subject and attachments. The private constructor is reached only through ForSend for one message
 * and ForBulk for many. Confirmed becomes true only through the confirm button, so closing the
 * window any other way leaves it false.
 */
using System.Windows;
using BraviVo.Presentation;

namespace BraviVo.Desktop.Plugins;

/// <summary>
/// E-posta gönderim onayı. Alıcılar gönderimden önce açık görülür.
/// Toplu gönderim için <see cref="ForBulk"/>; odak Vazgeç'te başlar.
/// </summary>
public partial class PluginMailPrompt : Window
{
    public bool Confirmed { get; private set; }
    private PluginMailPrompt(string title, string body, IReadOnlyList<string> recipients, int more, string? subject,
        IReadOnlyList<string> attachments, string confirm)
    {
        InitializeComponent();
        Title = title;
        Heading.Text = title;
        Body.Text = body;
        Recipients.ItemsSource = recipients;
        // A count of recipients left out of the list, shown as a separate line.
        if (more > 0)
        {
            More.Text = PluginTexts.MailBulkMore(more);
            More.Visibility = Visibility.Visible;
        }
        if (subject is not null)
        {
            Subject.Text = PluginTexts.MailSubject(subject);
            Subject.Visibility = Visibility.Visible;
        }
        if (attachments.Count > 0)
        {
            Attachments.Text = PluginTexts.MailAttachments(attachments);
            Attachments.Visibility = Visibility.Visible;
        }
        CancelButton.Content = "Vazgeç";
        ConfirmButton.Content = confirm;
        // Dar pencerede Gönder/Vazgeç her zaman ekranda kalsın; gövde tek başına kaydırılır.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 40);
        ThemeManager.Track(this);
        // Focus starts on Cancel rather than on the send button.
        Loaded += delegate { CancelButton.Focus(); };
    }

    public static PluginMailPrompt ForSend(string pluginName, IReadOnlyList<string> recipients, string? subject,
        IReadOnlyList<string> attachments)
        => new("E-posta gönderilsin mi?", PluginTexts.MailSendText(pluginName), recipients, 0, subject, attachments,
            "Gönder");

    public static PluginMailPrompt ForBulk(string pluginName, IReadOnlyList<string> recipients)
        => new("Toplu e-posta gönderilsin mi?", PluginTexts.MailBulkText(pluginName, recipients.Count),
            recipients.Take(20).ToList(),
            Math.Max(0, recipients.Count - 20), null, [], PluginTexts.MailBulkButton(recipients.Count));

    private void Confirm_Click(object sender, RoutedEventArgs e) { Confirmed = true; Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) { Confirmed = false; Close(); }

    /// <summary>
    /// Empty when the button content isn't a string.
    /// </summary>
    internal string ConfirmText => ConfirmButton.Content as string ?? "";
}
