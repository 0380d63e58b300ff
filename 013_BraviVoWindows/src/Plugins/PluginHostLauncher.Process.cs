/*
 * Describes how to start a plugin host process: executable, arguments, working directory, path
 * lists grouped by access level, data directory, and optional socket and mitigation settings.
 */
namespace BraviVo.Windows.Plugins;

public sealed record PluginLaunchPlan(
    string Executable,
    string Arguments,
    string WorkingDirectory,
    IReadOnlyList<string> ReadOnlyForAllPackages,
    IReadOnlyList<string> ReadOnlyForPlugin,
    IReadOnlyList<string> ReadWriteForPlugin,
    string DataDirectory,
    IReadOnlyList<string>? ExtraEnvironmentNames = null)
{
    public (string Parent, string Token)? Socket { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> ClosedToPlugins { get; init; } = Array.Empty<string>();

    public (ulong InheritableMitigations, ulong FileFreeMitigations)? Mitigations { get; init; }
}
