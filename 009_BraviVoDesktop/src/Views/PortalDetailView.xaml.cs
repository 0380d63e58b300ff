using System.Windows.Controls;

namespace BraviVo.Desktop.Views;

/// <summary>
/// Portal ayrıntı görünümü code-behind'ı. Buton click kodları ve MessageBox YOK.
/// </summary>
public partial class PortalDetailView : UserControl
{
    public PortalDetailView()
    {
        // Only loads the XAML, and no click handlers are defined here.
        InitializeComponent();
    }
}
