using BraviVo.Core;
using BraviVo.Core.Cetele;
using BraviVo.Core.Plugins;
using BraviVo.Database;

namespace BraviVo.Desktop.Services;

/// <summary>
/// The host owns the Python pin and the checksum verification before any plugin exists. The database
/// seam is a PROVIDER: the composition root resolves it lazily and OWNS the disposal of the
/// PgServerHost it yields. Who OWNS the PostgreSQL cluster is NOT a captured bool: evaluated per apply.
/// </summary>
internal sealed record PluginCompositionOptions(
    string Root,
    IPluginSource Source,
    string PusulaVersion,
    Func<PgServerHost> Database,
    Func<string> PythonDirectory)
{
    /// <summary>
    /// Evaluated on each call rather than captured, so the answer can change between applies; by
    /// default no cluster is assumed.
    /// </summary>
    public Func<bool> ClusterMayExist { get; init; } = () => false;

    /// <summary>
    /// No default is given, so this stays null unless the composition root sets it.
    /// </summary>
    public IReadOnlyDictionary<string, UpdateSigningKey> Keys { get; init; }

    public Func<UpdateSignatureState> PusulaState { get; init; }

    public Func<DateTimeOffset> Now { get; init; }

    public IPluginNotifier Notifier { get; init; }

    public IPluginFolderPicker FolderPicker { get; init; }

    public PluginSupervisorOptions Supervisor { get; init; }

    /// <summary>The bundled Python seam (production: <see cref="PythonRuntime.VerifyAndHold"/>).</summary>
    public Func<string, (string Dir, IDisposable Held)> VerifyRuntime { get; init; } = dir =>
    {
        (var verified, var held) = PythonRuntime.VerifyAndHold(dir, null);
        // Unpacks and rebuilds the tuple so the result carries the Dir and Held names the property
        // type declares.
        return (verified, held);
    };

    // ===== bravivo_node ========================================================================
    // The default provider yields null: there is no Node to run.

    public Func<string?> NodeDirectory { get; init; } = () => null;

    /// <summary>
    /// Null when no Node home is configured.
    /// </summary>
    public (string RootPath, string Folder)? NodeHome { get; init; }

    /// <summary>
    /// Verifies a Node folder against NodeComponent.Profile and requires the pusula_calistir.js
    /// entry script; the returned handle keeps the verified runtime held until disposed.
    /// </summary>
    public Func<string, (string Dir, IDisposable Held)> VerifyNodeRuntime { get; init; } = dir =>
    {
        (var verified, var held) = ComponentRuntime.VerifyAndHold(dir, NodeComponent.Profile, "pusula_calistir.js");
        return (verified, held);
    };

    /// <summary>Marketplace-revoked ComponentIds (empty = nothing revoked).</summary>
    public Func<IReadOnlyCollection<string>> ComponentRevocations { get; init; } =
        () => Array.Empty<string>();

    /// <summary>
    /// Resolved lazily on each call, so a folder redirected after startup is still picked up.
    /// </summary>
    public Func<string> Documents { get; init; } =
        () => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    public IPluginMailSender MailSender { get; init; }

    public Func<string> AppData { get; init; } =
        () => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    /// <summary>The Cari Bakiye "ne arasın" prompt: <see cref="System.Windows.Window"/>, YES/NO.</summary>
    public ICeteleImportPrompt ImportPrompt { get; init; }

    /// <summary>The legacy cari-takibi single-instance facts.</summary>
    public Func<bool> LegacyRunning { get; init; } = PluginComposition.CariTakipRunning;

    /// <summary>The ÇTA WebView folder.</summary>
    public string WebViewFolder { get; init; }
};
