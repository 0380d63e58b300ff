using System.Windows.Controls;

namespace BraviVo.Desktop.Views;

/// <summary>
/// Tarihçe görünümü code-behind'ı. Buton click kodları ve MessageBox YOK;
/// ViewModel'daki komutlar bağlama yoluyla çağrılır.
/// </summary>
public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        // Only loads the XAML, because bindings carry all behaviour.
        InitializeComponent();
    }
}
