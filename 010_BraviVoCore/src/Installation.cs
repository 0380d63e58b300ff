/*
 * Maps each app adapter kind to the installer and uninstaller arguments, uninstaller file name,
 * lock name and updater config path, and sorts installer exit codes into outcomes. Most methods
 * test only for ElectronNsis, so any other adapter value takes the other branch. UpdaterReadsFeed
 * checks an updater config's text against an expected feed. The records at the end describe what
 * was observed about installed, broken and running copies.
 */
namespace BraviVo.Core;

public static class AppAdapters
{
    /// <summary>
    /// ElectronNsis installs silently for the current user without a desktop shortcut; any other
    /// adapter gets "/S" and "/NS".
    /// </summary>
    public static IReadOnlyList<string> InstallerArguments(AppAdapter adapter)
        => adapter == AppAdapter.ElectronNsis
            ? ["/S", "/currentuser", "--no-desktop-shortcut"]
            : ["/S", "/NS"];

    public static bool AssistantWritesStartMenuShortcut(AppAdapter adapter)
        => adapter == AppAdapter.TauriNsis;

    /// <summary>
    /// For ElectronNsis the name comes from the product, so ProductFileName "Foo" gives "Uninstall
    /// Foo.exe".
    /// </summary>
    public static string UninstallerFile(AppAdapter adapter, DesktopIdentity identity)
        => adapter == AppAdapter.ElectronNsis
            ? $"Uninstall {identity.ProductFileName}.exe"
            : "uninstall.exe";

    public static IReadOnlyList<string> UninstallerArguments(AppAdapter adapter, AppScope scope)
        => adapter == AppAdapter.ElectronNsis
            ? [scope == AppScope.CurrentUser ? "/currentuser" : "/allusers"]
            : Array.Empty<string>();

    /// <summary>
    /// "/S" goes after the scope flag, so ElectronNsis with CurrentUser gives ["/currentuser",
    /// "/S"] and other adapters give ["/S"].
    /// </summary>
    public static IReadOnlyList<string> QuietUninstallerArguments(AppAdapter adapter, AppScope scope)
        => [.. UninstallerArguments(adapter, scope), "/S"];

    /// <summary>
    /// Only ElectronNsis installers have a lock name, the identity's UninstallKey; null means there is no
    /// lock.
    /// </summary>
    public static string? InstallerLock(AppAdapter adapter, DesktopIdentity identity)
        => adapter == AppAdapter.ElectronNsis ? identity.UninstallKey : null;

    private const int nsis_already_running = 2;
    private const int tauri_missing_directory = 0x00666666;

    /// <summary>
    /// Exit code 2 and 0x00666666 both map to Failed; any other nonzero code besides 1 becomes
    /// UnverifiedExit rather than Failed.
    /// </summary>
    public static InstallOutcome Outcome(int exitCode) => exitCode switch
    {
        0 => InstallOutcome.Succeeded,
        1 => InstallOutcome.Cancelled,
        nsis_already_running or tauri_missing_directory => InstallOutcome.Failed,
        _ => InstallOutcome.UnverifiedExit
    };

    public static string? UpdaterConfigFile(AppAdapter adapter)
        => adapter == AppAdapter.ElectronNsis
            ? Path.Combine("resources", "app-update.yml")
            : null;

    public static bool UpdaterReadsFeed(string? configText, string feed)
    {
        // Null text, or text over 4096 characters, counts as not reading the feed and is never
        // parsed.
        if (configText is null || configText.Length > 4096)
            return false;

        string? provider = null;
        string? url = null;
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF text; a later key line
        // overwrites an earlier one, and indented keys never match.
        foreach (var raw in configText.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("provider:", StringComparison.Ordinal))
                provider = line["provider:".Length..].Trim();
            else if (line.StartsWith("url:", StringComparison.Ordinal))
                url = line["url:".Length..].Trim();
        }

        // Both comparisons are exact and ordinal, so a quoted value or a differing trailing slash
        // gives false.
        return provider == "generic" && url == feed;
    }
}

public sealed record InstalledCopy(
    AppScope Scope,
    string Version,
    string Folder,
    string Executable,
    string Uninstaller,
    IReadOnlyList<string> UninstallArguments,
    string? RegistryVersion = null);

public sealed record BrokenCopy(
    AppScope Scope,
    string Code,
    string? RegistryVersion = null,
    bool ProgramFound = false,
    string? ProgramVersion = null);

public sealed record AppObservation(
    IReadOnlyList<InstalledCopy> Copies,
    IReadOnlyList<BrokenCopy> Broken,
    bool Running,
    bool InstallerRunning,
    bool? UpdaterReady,
    string? DesktopShortcut)
{
    /// <summary>
    /// The shared empty observation has no copies, nothing running, and null updater state and
    /// shortcut.
    /// </summary>
    public static AppObservation None { get; } = new([], [], false, false, null, null);
}
