/*
 * Code-behind whose constructor only builds the view from its XAML markup.
 */
using System.Windows.Controls;

namespace BraviVo.Desktop.Views;

public partial class CalculationsView : UserControl
{
    public CalculationsView()
    {
        InitializeComponent();
    }
}
