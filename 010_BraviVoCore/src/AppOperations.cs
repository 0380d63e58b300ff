namespace BraviVo.Core;

/// <summary>
/// What was observed of one app, including a broken installation.
/// </summary>
public sealed record AppStatus(
    AppInstallation Installation,
    InstalledCopy? Copy,
    bool AnotherScope,
    AppUpdate Update,
    AppUpdatePath UpdatePath,
    bool Running,
    bool CanFocus,
    bool InstallerRunning,
    string? BrokenCode)
{
    /// <summary>The registry version of a broken installation.</summary>
    public string? BrokenVersion { get; init; }

    /// <summary>Whether a program of the app is at its install directory.</summary>
    public bool BrokenProgramFound { get; init; }

    /// <summary>The version that program reports about itself.</summary>
    public string? BrokenProgramVersion { get; init; }
}

/// <summary>
/// Reduces what was observed of one app to its status. Pure — the inspector hands over what it saw.
/// </summary>
public static class AppStatusEvaluator
{
    public static AppStatus Evaluate(AppEntry app, AppObservation seen)
    {
        // Apps that aren't desktop apps are always reported as not installed, whatever was
        // observed.
        if (!app.IsDesktop)
        {
            return new AppStatus(AppInstallation.NotInstalled, null, false,
                AppUpdate.None, AppUpdatePath.None, false, false, false, null);
        }

        // A user-scope copy wins over a machine-wide one; with several copies the rest only set
        // AnotherScope.
        var copy = seen.Copies.FirstOrDefault(c => c.Scope == AppScope.CurrentUser)
                   ?? seen.Copies.FirstOrDefault();
        if (copy is null)
        {
            // Only the first broken record is reported; with none, the app counts as not
            // installed.
            var broken = seen.Broken.FirstOrDefault();
            return new AppStatus(
                broken is null ? AppInstallation.NotInstalled : AppInstallation.Broken, null, false,
                AppUpdate.None, AppUpdatePath.None, false, false, seen.InstallerRunning, broken?.Code)
            { BrokenVersion = broken?.RegistryVersion, BrokenProgramFound = broken?.ProgramFound ?? false,
              BrokenProgramVersion = broken?.ProgramVersion };
        }

        // A package without a version gives a null pin, which Compare turns into AppUpdate.None.
        var update = Compare(copy.Version, app.Package?.Version);
        // An update goes through the motor only when the updater is known not ready and the copy
        // is per-user; an unknown readiness (null) still updates directly.
        return new AppStatus(AppInstallation.Installed, copy,
            seen.Copies.Count > 1,
            update,
            update == AppUpdate.Available
                ? seen.UpdaterReady is false && copy.Scope == AppScope.CurrentUser ? AppUpdatePath.VerifiedReinstall : AppUpdatePath.ProductUpdater
                : AppUpdatePath.None,
            seen.Running,
            seen.Running && app.Identity.FocusesRunningWindow,
            seen.InstallerRunning,
            null);
    }

    /// <summary>The installed copy against the pin: a <c>null</c> pin is <see cref="AppUpdate.None"/>;
    /// versions that can't be compared are <see cref="AppUpdate.Unknown"/>.</summary>
    public static AppUpdate Compare(string installed, string? pinned)
    {
        if (pinned is null) return AppUpdate.None;
        try
        {
            // Negative means the installed copy is behind the pin, e.g. 1.2.0 against 1.3.0 gives
            // Available.
            var c = NumericVersionComparer.Compare(installed, pinned);
            return c < 0 ? AppUpdate.Available : c > 0 ? AppUpdate.NewerThanCatalog : AppUpdate.UpToDate;
        }
        catch (FormatException)
        {
            // Unparseable versions don't block the caller; they surface as Unknown instead of
            // throwing.
            return AppUpdate.Unknown;
        }
    }

    /// <summary>Whether installing the pin can repair this broken installation — only when the registry's
    /// version and, if a program was found, the program's own version both reduce to a
    /// <see cref="ReleaseVersion">release version</see> at or behind the pin.</summary>
    public static bool PinMayRepair(AppStatus status, string pin)
    {
        if (status.Installation != AppInstallation.Broken) return false;
        // A version counts only when it reduces to a release version at or behind the pin; Ahead
        // and Unknown both refuse.
        bool behind(string? version)
        {
            var release = ReleaseVersion(version);
            return release is not null
                   && Compare(release, pin) is AppUpdate.Available or AppUpdate.UpToDate;
        }

        // The program's own version is checked only when a program was found, so a registry-only
        // remnant needs just the registry version.
        return behind(status.BrokenVersion)
               && (!status.BrokenProgramFound || behind(status.BrokenProgramVersion));
    }

    /// <summary>Whether installing the pin should be attempted: always, if nothing is installed,
    /// when the installed copy is older or at the pin, or — for a broken install — when
    /// installing the package can plausibly repair it (<see cref="PinMayRepair"/>).</summary>
    public static bool PinMayInstall(AppStatus status, string pin) => status.Installation switch
    {
        AppInstallation.NotInstalled => true,
        AppInstallation.Installed => status.Copy is { } installed
                                     && Compare(installed.Version, pin) is AppUpdate.Available or AppUpdate.UpToDate,
        _ => PinMayRepair(status, pin),
    };

    /// <summary>Reduces an Inno version to a dotted numeric version, or <c>null</c> if it can't.</summary>
    /// <remarks>Three or four parts of at most five digits each are accepted; a fourth part
    /// only when it is zero.</remarks>
    public static string? ReleaseVersion(string? fileVersion)
    {
        if (fileVersion is null) return null;
        var parts = fileVersion.Trim().Split('.');
        // Empty parts, as in "1..2", and non-ASCII digits are refused; five digits keeps int.Parse
        // from overflowing.
        if (parts.Length is < 3 or > 4 || parts.Any(p => p.Length > 5 || p.Length == 0 || !p.All(char.IsAsciiDigit)))
        {
            return null;
        }

        if (parts.Length == 4 && parts[3] != "0")
        {
            return null;   // 1.0.0.1 is a second build of 1.0.0, not version 1.0.0
        }

        return string.Join('.', parts.Take(3)
            .Select(p => int.Parse(p, System.Globalization.CultureInfo.InvariantCulture)
                .ToString(System.Globalization.CultureInfo.InvariantCulture)));
    }
}
