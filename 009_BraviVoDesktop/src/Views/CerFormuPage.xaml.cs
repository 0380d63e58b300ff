/*
 * Code-behind for FormCalculatorView; InitializeComponent builds the XAML-declared tree, which
 * must exist before any named element is used.
 */
using System.Windows;
using System.Windows.Controls;
using BraviVo.Presentation;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop.Views;

public partial class FormCalculatorView : UserControl
{
    public FormCalculatorView()
    {
        InitializeComponent();
    }
}
