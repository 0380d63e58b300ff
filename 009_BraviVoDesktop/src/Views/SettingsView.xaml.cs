using System.Windows.Controls;

namespace BraviVo.Desktop.Views;

/// <summary>Settings - a thin view so the tabs and cards are loaded from one place.</summary>
public partial class SettingsView : UserControl
{
    /// <summary>
    /// The view only loads its XAML, so any settings behaviour lives in that markup.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }
}
