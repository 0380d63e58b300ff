using System.Windows.Controls;

namespace BraviVo.Desktop.Views;

/// <summary>
/// Ana sayfa code-behind'ı. Buton click kodları ve MessageBox kullanılmaz;
/// ViewModel'daki komutlar bağlama yoluyla çağrılır.
/// </summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Only loads the XAML, because bindings carry all behaviour.
        InitializeComponent();
    }
}
