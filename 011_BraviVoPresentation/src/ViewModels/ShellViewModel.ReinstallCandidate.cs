/*
 * Adds a private ShellViewModel record holding a helper profile, an installer package that may be
 * null, and a reinstall reason.
 */
using BraviVo.Core;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    private sealed partial record CardFacts;

    private sealed record ReinstallCandidate(HelperProfile Helper, InstallerPackage? Package, ReinstallReason Reason);
}
