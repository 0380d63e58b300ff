/*
 * Code-behind for PayrollCalculatorView; the constructor only builds its XAML-declared layout.
 */
using System.Windows.Controls;

namespace BraviVo.Desktop.Views;

public partial class PayrollCalculatorView : UserControl
{
    public PayrollCalculatorView()
    {
        InitializeComponent();
    }
}
