using System.Windows.Input;
using BraviVo.Core;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// Bir iş kutucuğu: işin adı, hazırlık durumu ve tıklayınca çalışan komut. Missing/Reinstall, işin eksik ya
/// da yeniden kurulması gereken programının adıdır.
/// </summary>
public sealed class PortalItemViewModel(PortalProfile portal, PortalAssessment assessment, ICommand open, bool canLaunchDirectly,
    string? missing, string? reinstall, FavoriteToggle favorite)
{
    public PortalProfile Portal { get; } = portal;
    public PortalAssessment Assessment { get; } = assessment;
    public ICommand OpenCommand { get; } = open;
    public bool CanLaunchDirectly { get; } = canLaunchDirectly;
    public string? MissingProgram { get; } = missing;
    public string? ReinstallProgram { get; } = reinstall;
    public FavoriteToggle Favorite { get; } = favorite;

    public string Id => Portal.Id;
    public string Name => Portal.Name;
    public string Description => Texts.PortalDescription(Portal.Id);
    public StatusInfo Status => Assessment.Status;
    public string AutomationName => Name + ": " + Status.Label;
}
