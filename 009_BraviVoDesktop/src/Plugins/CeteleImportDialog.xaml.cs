/*
 * Asks the user whether existing Çetele data found on the computer should be copied, started
 * empty, or the action cancelled, and records the answer in Choice. The constructor fills in every
 * visible text in code, shows the notice button only when a callback is supplied, caps the height
 * to the screen's work area and registers the window with ThemeManager. Each of the three buttons
 * sets Choice and closes the window.
 */
using System.Windows;
using BraviVo.Core.Plugins;

namespace BraviVo.Desktop.Plugins;

public partial class CeteleImportDialog : Window
{
    private readonly Action? _showNotice;

    /// <summary>
    /// Starts as Cancel, so closing the window without using any of the three buttons still reports
    /// Cancel.
    /// </summary>
    public CeteleImportChoice Choice { get; private set; } = CeteleImportChoice.Cancel;

    public CeteleImportDialog(Action? showNotice = null)
    {
        InitializeComponent();
        _showNotice = showNotice;
        // The notice button stays as declared in XAML unless a callback exists. Its automation
        // name is given the same text so assistive tools read the visible label.
        if (showNotice is not null)
        {
            NoticeButton.Content = "Aydınlatma metni";
            System.Windows.Automation.AutomationProperties.SetName(NoticeButton, "Aydınlatma metni");
            NoticeButton.Visibility = Visibility.Visible;
        }
        Title = "Çetele verileri bulundu";
        Heading.Text = "Çetele verileri bulundu";
        Body.Text = "Bilgisayarınızda Çetele verisi bulundu. "
            + "Bu verilerin kopyası Pusula'ya alınsın mı? "
            + "Eski programdaki veriler olduğu gibi kalır.";
        CancelButton.Content = "Vazgeç";
        EmptyButton.Content = "Boş başla";
        CopyButton.Content = "Verileri kopyala";

        // Görünür, daralınabilir bir pencere: düzen masaüstü işlem araç çubuğuyla çakışmamalı.
        MaxHeight = Math.Max(320, SystemParameters.WorkArea.Height - 40);

        ThemeManager.Track(this);

        // Focus lands on the cancel button once the window is shown, so an immediate Space press
        // cancels rather than copying data.
        Loaded += (_, _) => CancelButton.Focus();
    }

    /// <summary>
    /// With no callback this click does nothing.
    /// </summary>
    private void Notice_Click(object sender, RoutedEventArgs e) => _showNotice?.Invoke();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        Choice = CeteleImportChoice.Copy;
        Close();
    }

    private void Empty_Click(object sender, RoutedEventArgs e)
    {
        Choice = CeteleImportChoice.Empty;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Choice = CeteleImportChoice.Cancel;
        Close();
    }
}
