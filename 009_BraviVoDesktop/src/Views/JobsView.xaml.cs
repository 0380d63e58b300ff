using System.Windows.Controls;

namespace BraviVo.Desktop.Views;

/// <summary>
/// İşler liste görünümü code-behind'ı. Buton click kodları ve MessageBox YOK;
/// ViewModel'daki komutlar bağlama yoluyla çağrılır.
/// </summary>
public partial class JobsView : UserControl
{
    public JobsView()
    {
        // Only loads the XAML, because bindings carry all behaviour.
        InitializeComponent();
    }
}
