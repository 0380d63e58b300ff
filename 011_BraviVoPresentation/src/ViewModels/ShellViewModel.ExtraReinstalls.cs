using System.Diagnostics.CodeAnalysis;
using System.Windows;
using BraviVo.Core;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The runtime helpers a portal profile requires for which a clean reinstall helps:
    /// one whose license is missing where the portal reads it, or one whose installed copy
    /// is outdated. Nothing is offered in demo mode or before helpers have been observed.
    /// </summary>
    private IEnumerable<ReinstallCandidate> ExtraReinstalls(PortalProfile profile)
    {
        // An iterator: nothing here runs until the caller enumerates, and the demo and snapshot
        // checks are read at that moment, not when the method is called.
        if (IsDemoMode || Snapshot?.Helpers is not { } helpers) yield break;
        foreach (var requirement in profile.Requires)
        {
            // Only requirements the catalog knows as runtime helpers are considered; anything
            // else, or an unknown id, is skipped.
            if (Catalog.Helpers.Find(requirement) is not { Kind: HelperKind.Runtime } profileHelper) continue;

            // Without a clean reinstall package there is nothing to offer, so the helper is
            // skipped even if it looks broken.
            var reinstall = CleanReinstallPackage(profileHelper.Id);
            if (reinstall is null) continue;

            // The first observed helper whose family covers the requirement stands for it; later
            // matches are ignored.
            var observed = helpers.FirstOrDefault(h => HelperProfiles.Covers(requirement, h.Id));
            var missingRuntime = observed is { State: HelperRuntime.Unmanaged or HelperRuntime.UnmanagedOutdated };

            // A license finding the policy says a reinstall fixes wins over the outdated check,
            // and the continue keeps the same helper from being offered twice.
            if (missingRuntime && HelperLicensePolicy.ReinstallFixes(LicenseFindingFor(observed!)))
            {
                yield return new ReinstallCandidate(profileHelper, reinstall, ReinstallReason.LicenseMissing);
                continue;
            }

            // An outdated package is offered only when the observed copy is unmanaged or its
            // requirement is unknown; an unobserved helper never qualifies here.
            if (IsOutdated(reinstall) && (missingRuntime || observed?.State == HelperRuntime.RequirementUnknown))
                yield return new ReinstallCandidate(profileHelper, reinstall,
                    !missingRuntime || LicenseFindingFor(observed!) is not null ? ReinstallReason.OutdatedUnusable : ReinstallReason.Outdated);
        }
    }

    /// <summary>Why a helper is being offered for reinstall.</summary>
    private enum ReinstallReason
    {
        /// <summary>The license is not where the portal reads it; replacing the helper puts it there.</summary>
        LicenseMissing,
        /// <summary>The installed copy is outdated and not usable as it stands.</summary>
        OutdatedUnusable,
        /// <summary>The installed copy is outdated.</summary>
        Outdated,
    }

    /// <summary>The operation currently driving the install pane.</summary>
    private enum AppJob
    {
        Install,
        Uninstall,
    }

    /// <summary>How an install attempt came to an end.</summary>
    private enum InstallAttempt
    {
        /// <summary>The consent step never ran.</summary>
        NotStarted,
        /// <summary>Declined at the consent step.</summary>
        Declined,
        /// <summary>Started but not completed.</summary>
        NotCompleted,
        /// <summary>Completed.</summary>
        Completed,
    }
}
