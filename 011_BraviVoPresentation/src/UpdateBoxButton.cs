using System.Windows.Input;

namespace BraviVo.Presentation;

/// <summary>One of <c>UpdateBox</c>'s buttons, as data.</summary>
/// <remarks>The wording and the emphasis level are plain data here.
/// <see cref="UpdateAction"/> carries the behaviour.</remarks>
public sealed record UpdateBoxButton(UpdateAction Action, string Label, UpdateButtonStyle Style, ICommand Command, string? Icon = null)
{
    /// <summary>Whether this button has the primary style.</summary>
    public bool IsPrimary => Style == UpdateButtonStyle.Primary;
    /// <summary>Whether this button has the secondary style.</summary>
    public bool IsSecondary => Style == UpdateButtonStyle.Secondary;
    /// <summary>Whether this button has the subtle style.</summary>
    public bool IsSubtle => Style == UpdateButtonStyle.Subtle;
    /// <summary>Whether this button has an icon.</summary>
    public bool HasIcon => Icon is not null;

}
