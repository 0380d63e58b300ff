using System.Windows;
using BraviVo.Presentation;

namespace BraviVo.Desktop;

/// <summary>
/// Asks for a certificate backup password, and asks for it a second time when
/// it has to be confirmed.
/// </summary>
public partial class PasswordDialog : Window
{
    private readonly bool _confirm;

    public PasswordDialog(string title, string message, bool confirm)
    {
        InitializeComponent();

        _confirm = confirm;
        Title = title;
        Heading.Text = title;
        Body.Text = message;

        // Without confirmation only the one field is needed.
        if (!confirm)
        {
            SecondLabel.Visibility = Visibility.Collapsed;
            Second.Visibility = Visibility.Collapsed;
        }

        ThemeManager.Track(this);

        Loaded += (_, _) => First.Focus();
    }

    /// <summary>The entered password, once the dialog has closed with OK.</summary>
    public string Password { get; private set; }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // With confirmation the two-field check is left to CertificateBackup; otherwise an empty
        // first field is the only error. A non-null result is the message to show.
        var mismatch = _confirm
            ? CertificateBackup.CheckPassword(First.Password, Second.Password)
            : First.Password.Length == 0 ? "Şifreyi yazın." : null;

        if (mismatch is not null)
        {
            Error.Text = mismatch;
            Error.Visibility = Visibility.Visible;
            First.Focus();
            return;
        }

        // Password is set only on this path, so it stays unset whenever the dialog closes any
        // other way.
        Password = First.Password;
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
