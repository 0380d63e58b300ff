using System.Windows.Input;
using BraviVo.Core;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Bir satırın ayrıntı ekranındaki ad-değer çifti.</summary>
public sealed record AppDetailLine(string Label, string Value);

/// <summary>Ayrıntı ekranındaki bir işlem.</summary>
public sealed record AppDetailAction(string Label, ICommand Command, string AutomationName);
