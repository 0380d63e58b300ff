using System.Windows;
using System.Windows.Automation;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Desktop;

/// <summary>
/// Asks the holder to agree to a plugin's declared permissions before it runs.
/// </summary>
public partial class PluginConsentDialog : Window
{
    public PluginConsentDialog(PluginConsentViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Title = vm.Title;
        AutomationProperties.SetName(BodyScroll, vm.Title);

        // Keep the window inside the work area.
        var area = SystemParameters.WorkArea;
        // Width never drops below MinWidth, even when the work area minus a 32-pixel margin is
        // narrower.
        Width = Math.Min(Width, Math.Max(MinWidth, area.Width - 32));
        // The 320 floor can push the height past a very short work area.
        Height = Math.Min(Height, Math.Max(320, area.Height - 32));

        ThemeManager.Track(this);

        Loaded += (_, _) => CancelButton.Focus();
    }

    /// <summary>True only when the holder used the confirm button.</summary>
    public bool Confirmed { get; private set; }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close so the caller reads it after the window has gone; closing with the
        // title bar leaves it false.
        Confirmed = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = false;
        Close();
    }
}
