namespace BraviVo.Core;

/// <summary>
/// Spawn specification for a plugin process. <c>Script</c> is the optional interpreter
/// entry (e.g. "index.js") and stays null for a self-contained executable.
/// </summary>
/// <param name="Module">Module name.</param>
/// <param name="Paths">URL prefixes routed to this process.</param>
/// <param name="Executable">Command to start.</param>
/// <param name="Script">Optional interpreter entry script; null for a self-contained executable.</param>
public sealed record PluginEntry(
    string Module,
    System.Collections.Generic.IReadOnlyList<string> Paths,
    string Executable,
    string? Script = null);

/// <summary>
/// UI mount for a plugin page.
/// </summary>
/// <param name="Root">Browser path the page is served under.</param>
/// <param name="Document">HTML document to load.</param>
/// <param name="ApiPrefix">Backend API prefix the document talks to.</param>
/// <param name="PersistentStorage">True to request persistent storage.</param>
/// <param name="InlineStyles">True when inline styles may be allowed.</param>
public sealed record PluginUi(
    string Root,
    string Document,
    string ApiPrefix,
    bool PersistentStorage = false,
    bool InlineStyles = false);

/// <summary>
/// A user-visible navigation entry.
/// </summary>
/// <param name="Id">Stable item identifier.</param>
/// <param name="Label">Display label.</param>
/// <param name="Icon">Icon name.</param>
/// <param name="Route">Destination route.</param>
/// <param name="Order">Sort order.</param>
public sealed record PluginMenuItem(string Id, string Label, string Icon, string Route, int Order);

/// <summary>
/// The entries block of a plugin manifest: spawned processes, ui mount, and menu items.
/// </summary>
/// <param name="Backend">Backend process spawn spec, or null when there is none.</param>
/// <param name="Migrator">Migration process spawn spec.</param>
/// <param name="Maintenance">Maintenance process spawn spec.</param>
/// <param name="MaintenanceInterval">Interval for the maintenance run.</param>
/// <param name="Ui">UI mount spec, or null when the plugin has no web UI.</param>
/// <param name="Menu">User-visible navigation entries contributed by the plugin.</param>
public sealed record PluginEntries(
    PluginEntry? Backend,
    PluginEntry? Migrator,
    PluginEntry? Maintenance,
    string MaintenanceInterval,
    PluginUi? Ui,
    System.Collections.Generic.IReadOnlyList<PluginMenuItem> Menu);

/// <summary>
/// Optional lifecycle tuning.
/// </summary>
/// <param name="IdleMinutes">Idle timeout in minutes.</param>
/// <param name="Background">True when the plugin ships a background worker.</param>
/// <param name="MemoryMb">Memory cap in megabytes.</param>
public sealed record PluginLifecycle(int IdleMinutes, bool Background, int MemoryMb);

/// <summary>
/// Legal notice the plugin surfaces.
/// </summary>
/// <param name="NoticePath">Relative path of the notice document.</param>
/// <param name="NoticeVersion">Notice revision identifier.</param>
public sealed record PluginLegal(string NoticePath, string NoticeVersion);
