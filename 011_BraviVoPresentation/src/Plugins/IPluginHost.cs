namespace BraviVo.Presentation.Plugins;

/// <summary>The view's window onto the plugin runtime — the Manager, the shared runtimes and the
/// raw, code-only claims a launch produced.</summary>
public interface IPluginHost
{
    /// <summary>
    /// The view reads plugin lists and manifests through this Manager; the members below only add
    /// per-id runtime state on top of it.
    /// </summary>
    BraviVo.Core.Plugins.PluginManager Manager { get; }
    bool PythonReady { get; }
    /// <summary>
    /// Reports setup progress through the given progress sink and can be cancelled; the returned
    /// string is whatever the setup produced for display.
    /// </summary>
    System.Threading.Tasks.Task<string> SetupPythonAsync(System.IProgress<double> progress, System.Threading.CancellationToken cancellationToken);
    string NodeVersion { get; }
    bool NodeReady { get; }
    System.Threading.Tasks.Task<string> SetupNodeAsync(System.IProgress<double> progress, System.Threading.CancellationToken cancellationToken);
    /// <summary>One declared component's state, probed concurrently with the runtime's own.</summary>
    System.Threading.Tasks.Task<NodeComponentCheck> CheckNodeComponentAsync(System.Threading.CancellationToken cancellationToken);
    /// <summary>Installs the declared component.</summary>
    System.Threading.Tasks.Task<NodeComponentCheck> ApplyNodeComponentAsync(System.Threading.CancellationToken cancellationToken);
    /// <summary>One declared Python package's state, probed concurrently with the runtime's own.</summary>
    System.Threading.Tasks.Task<NodeComponentCheck> CheckPythonComponentAsync(System.Threading.CancellationToken cancellationToken);
    /// <summary>Installs the manifest's declared Python pip packages.</summary>
    System.Threading.Tasks.Task<NodeComponentCheck> ApplyPythonComponentAsync(System.Threading.CancellationToken cancellationToken);
    /// <summary>Why the signer trust gate must refuse to load this manifest, or <c>null</c> when it
    /// may load.</summary>
    string RuntimeSignerRefusal(BraviVo.Core.PluginManifest manifest);
    /// <summary>
    /// Every per-plugin member below is keyed by the same plugin id string.
    /// </summary>
    BraviVo.Core.Plugins.PluginState State(string id);
    System.Collections.Generic.IReadOnlyCollection<string> Granted(string id);
    /// <summary>
    /// The raw, code-only claim the last launch produced for this plugin, for the view to map to
    /// its own text.
    /// </summary>
    string LastCode(string id);
    /// <summary>
    /// Raised with the plugin id whose state changed; it may arrive off the UI thread, so handlers
    /// marshal before touching bindings.
    /// </summary>
    event System.Action<string> StateChanged;
    /// <summary>Something tray-worthy a plugin just did.</summary>
    event System.Action<string /*pluginId*/, string /*text*/, int /*kind*/> Notified;
    /// <summary>
    /// Runs before StartAsync; while it is running, Preparing reports true for the same id.
    /// </summary>
    System.Threading.Tasks.Task<string> PrepareLaunchAsync(string id, System.IProgress<BraviVo.Core.Plugins.PluginPrepareProgress> progress, System.Threading.CancellationToken cancellationToken);
    bool Preparing(string id);
    System.Threading.Tasks.Task<BraviVo.Core.Plugins.PluginStartResult> StartAsync(string id, System.Threading.CancellationToken cancellationToken);
    System.Threading.Tasks.Task StopAsync(string id);
    /// <summary>
    /// Stops every plugin the host's database runtime currently has in use and returns each
    /// stopped plugin's name so the caller can say what had to close.
    /// </summary>
    System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<string>> StopDatabaseUsersAsync();
    /// <summary>
    /// True only when the most recent start of this plugin migrated its data, so the view can
    /// mention it once.
    /// </summary>
    bool MigratedOnLastStart(string id);
    /// <summary>Resolves with the URL once the plugin's UI answers its health check.</summary>
    System.Threading.Tasks.Task<string> WaitHealthyAsync(string id, System.Threading.CancellationToken cancellationToken);
    /// <summary>
    /// True while the plugin has work in flight; the tile disables its buttons while this holds.
    /// </summary>
    bool Busy(string id);
    BraviVo.Core.Plugins.IPluginDataRemover DataRemover { get; }
    BraviVo.Core.Plugins.PluginRemovalScope RemovalScope(string id);
    /// <summary>
    /// Removes only what the chosen scope and choices cover, and returns the extras left for the
    /// view to report.
    /// </summary>
    BraviVo.Core.Plugins.PluginRemovalExtras RemoveChosen(string id, BraviVo.Core.Plugins.PluginRemovalScope scope, BraviVo.Core.Plugins.PluginRemovalChoices choices);
    /// <summary>The native-UI host for a loaded plugin, or <c>null</c> when none is resident.</summary>
    PluginUiHost? UiHost(string id);
    /// <summary>Drops every action token a resident UI issued for the plugin.</summary>
    void DropActionTokens(string id);
    /// <summary>Notes that a tile page opened / closed.</summary>
    void PageOpened(string id);
    /// <summary>
    /// Pairs with PageOpened; each open is expected to be matched by exactly one close for the same
    /// id.
    /// </summary>
    void PageClosed(string id);
    /// <summary>Why a plugin's native UI must NOT load on THIS launch, or <c>null</c> when it may.</summary>
    string UiRefusal(string id);
}
