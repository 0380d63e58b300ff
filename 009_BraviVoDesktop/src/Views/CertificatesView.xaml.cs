using System.Windows.Controls;

namespace BraviVo.Desktop.Views;

/// <summary>
/// Belgeler liste görünümü code-behind'ı. Buton click kodları ve MessageBox YOK;
/// ViewModel'daki komutlar bağlama yoluyla çağrılır.
/// </summary>
public partial class CertificatesView : UserControl
{
    public CertificatesView()
    {
        // Only loads the XAML, because the commands bound in it carry all behaviour.
        InitializeComponent();
    }
}
