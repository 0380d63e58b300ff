using System.Windows.Input;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Sayfa başlığındaki iki düğmeden biri.</summary>
public sealed record PageAction(string Label, string? Icon, ICommand Command)
{
    /// <summary>
    /// Lets the view hide the icon slot when no icon is given.
    /// </summary>
    public bool HasIcon => Icon is not null;
}
