using System.Windows;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Desktop.Plugins;

/// <summary>
/// Eklentiyi kaldırma onayı: gövde kaydırılabilir bir alanda, yanıt düğmeleri alt şeritte durur. Pencere boyu
/// çalışma alanına sığacak şekilde sınırlanır.
/// </summary>
public partial class PluginRemovalDialog : Window
{
    /// <summary>Kullanıcı kaldırmayı onayladı mı.</summary>
    public bool Confirmed { get; private set; }

    public PluginRemovalDialog(PluginRemovalViewModel removal)
    {
        InitializeComponent();
        DataContext = removal;
        // Caps the dialog at the work area height minus 40, with a floor of 320. For example, 1040
        // gives 1000 and 300 gives 320. The body then scrolls instead of pushing the buttons off
        // screen.
        MaxHeight = System.Math.Max(320, SystemParameters.WorkArea.Height - 40);
        ThemeManager.Track(this);
        // Cancel receives the initial focus, so pressing Enter does not remove the add-on.
        Loaded += (_, _) => CancelButton.Focus();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Both Cancel and the × button route here, so any close through them leaves Confirmed
        // false.
        Confirmed = false;
        Close();
    }
}
