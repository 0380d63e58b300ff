/*
 * Connects the plugin subsystem to the desktop app and acts as its IPluginHost. It builds default
 * options whose lambdas re-read Node and Python component state from disk, opens the plugin store
 * with crash recovery and sweeps, and then starts, stops and tracks plugins through a
 * PluginSupervisor. Per-plugin resources are kept in dictionaries keyed by plugin id and guarded
 * by _gate: the opened store handle, the database lease, the verified runtime and the UI host.
 * Release drops all of them together when a plugin stops or fails. Starts and runtime component
 * checks and applies queue on _startGate, so they never interleave. A staged Node or Python update
 * is applied on the next start of a plugin that needs it. Nested classes adapt the composition to
 * the database, UI and notifier interfaces.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Database;
using BraviVo.Desktop.Plugins;
using BraviVo.Persistence.Pg;
using BraviVo.Presentation;
using BraviVo.Presentation.Plugins;
using BraviVo.Presentation.ViewModels;
using BraviVo.Windows;
using BraviVo.Windows.Plugins;

namespace BraviVo.Desktop.Services;

internal sealed partial class PluginComposition : IPluginHost, IAsyncDisposable
{
    private readonly PluginCompositionOptions _options;
    private readonly IDiagnosticLog _log;
    private readonly FilePluginPermissionStore _permissions;
    /// <summary>
    /// User action tokens handed to UI bridges. They are dropped when a plugin restarts and when
    /// DropActionTokens is called.
    /// </summary>
    private readonly PluginUserActionTokens _tokens = new();
    private readonly IPluginNotifier _notifier;
    private readonly PluginSupervisor _supervisor;
    /// <summary>
    /// Records starts, stops and open pages so that IdleTick can pick plugins to stop.
    /// </summary>
    private readonly PluginIdleTracker _idle = new();
    /// <summary>
    /// Together with the next four dictionaries, this is read and written only under _gate. Release
    /// empties every one of them for an id.
    /// </summary>
    private readonly Dictionary<string, PluginOpened> _opened = new();
    private readonly Dictionary<string, IDisposable> _leases = new();
    private readonly Dictionary<string, IDisposable> _runtimes = new();
    private readonly Dictionary<string, PluginUiHost> _ui = new();
    /// <summary>
    /// Caches the refusal code for a UI that failed to load. UiHost then returns null without
    /// reloading the files until Release clears the entry.
    /// </summary>
    private readonly Dictionary<string, string> _uiRefused = new();
    /// <summary>
    /// Cleared at each start. LeasedDatabase then sets it to whether the migration raised the
    /// schema version.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _migrated = new();
    /// <summary>
    /// Monitor lock for the resource dictionaries and the cached updaters. It is re-entrant, so
    /// Release and UiHost can be called while it is held.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Single-permit async semaphore. StartAsync and the Node and Python check and apply calls
    /// queue on it one at a time.
    /// </summary>
    private readonly SemaphoreSlim _startGate = new(1, 1);
    /// <summary>
    /// Cached Node updater. NodeUpdates reuses it only while an update is pending.
    /// </summary>
    private NodeComponentUpdates? _nodeUpdates;
    private readonly PluginHandoffFolder _handoff;
    private readonly DpapiPluginSecretStore _secrets;
    private readonly PluginLegacyImports _imports;
    /// <summary>
    /// Ids whose legacy import was rejected. For these ids, LastCode reports GOC_DOGRULANAMADI
    /// instead of the supervisor's code.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _importRefused = new();
    private readonly PluginLocalData _localData;
    private NodeComponentUpdates? _pythonUpdates;

    internal IMailAccountStore MailAccounts { get; }
    internal IPluginMailSender MailSender { get; }

    /// <summary>
    /// Builds a test message addressed to the account's own From address, with no attachments and
    /// empty remaining fields.
    /// </summary>
    internal static MailMessageRequest MailTestMessage(MailAccount account) => new(
        new[] { account.FromAddress },
        "Pusula deneme e-postası",
        "Bu e-posta, Pusula'daki e-posta hesabını denemek için gönderildi. " +
        "Yanıtlamanız gerekmez.",
        string.Empty,
        Array.Empty<MailAttachment>(),
        string.Empty);

    /// <summary>
    /// Returns a GUID persisted in a text file under root. A file that parses in "D" form is
    /// reused; a missing or malformed file is replaced by a newly generated GUID. On IO or access
    /// errors it returns Guid.Empty in "D" form instead of throwing.
    /// </summary>
    internal static string LocalOffice(string root)
    {
        var path = Path.Combine(root, "yerel-buro.txt");
        try
        {
            // Trim lets a value followed by a newline or spaces still parse.
            if (File.Exists(path) &&
                Guid.TryParseExact(File.ReadAllText(path).Trim(), "D", out var kept))
                return kept.ToString("D");
            // Creating the directory first makes the write work on a first run, when root may not
            // exist yet.
            Directory.CreateDirectory(root);
            var created = Guid.NewGuid().ToString("D");
            File.WriteAllText(path, created);
            return created;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Guid.Empty.ToString("D");
        }
    }

    /// <summary>
    /// The directory and state lambdas in the returned options re-read component state files on
    /// every call. A runtime installed after startup is therefore seen without rebuilding the
    /// options.
    /// </summary>
    internal static PluginCompositionOptions DefaultOptions(RegisterComposition register)
    {
        var pusulaState = Path.Combine(AppUpdateEngine.DefaultUpdatesDirectory,
            "imza-durumu.json");
        var pythonRoot = PythonHome().InstallRoot;
        var pythonState = PythonComponent.StatePath(
            BraviVo.Persistence.CoreFileStore.DefaultDirectory);
        var nodeRoot = ComponentHomeFor("node").InstallRoot;
        var nodeState = NodeComponent.StatePath(
            BraviVo.Persistence.CoreFileStore.DefaultDirectory);
        return new PluginCompositionOptions(
            AppIdentity.DataPath("eklentiler"),
            new HttpPluginSource(Texts.AppVersion),
            Texts.AppVersion,
            () => register.Host,
            () =>
            {
                // A version directory counts only if the installer marks it installed and the
                // Python executable exists in it. Otherwise the lambda returns null, which makes
                // PythonReady false.
                var inst = ComponentState.Load(pythonState,
                    PythonComponent.Profile).Installed;
                if (inst == null) return null;
                var v = Path.Combine(pythonRoot, inst.Version);
                return ComponentInstaller.IsInstalled(v)
                    && File.Exists(PythonComponent.Executable(v)) ? v : null;
            })
        {
            ClusterMayExist = register.ClusterMayExist,
            WebViewFolder = PluginView.DataFolder,
            NodeHome = (nodeRoot, nodeState),
            NodeDirectory = () =>
            {
                // Same rule as for Python: the recorded version folder must be marked installed
                // and contain the Node executable.
                var inst = ComponentState.Load(nodeState,
                    NodeComponent.Profile).Installed;
                if (inst == null) return null;
                var v = Path.Combine(nodeRoot, inst.Version);
                return ComponentInstaller.IsInstalled(v)
                    && File.Exists(NodeComponent.Executable(v)) ? v : null;
            },
            ComponentRevocations = () =>
            {
                var n = ComponentState.Load(nodeState,
                    NodeComponent.Profile).Signature.Revoked;
                var p = ComponentState.Load(pythonState,
                    PythonComponent.Profile).Signature.Revoked;
                // Merges the revoked signer keys of both components into one array, Node entries
                // first. For example, 2 Node keys and 1 Python key give an array of 3.
                var all = new string[n.Count + p.Count];
                int i = 0;
                foreach (var k in n) all[i++] = k;
                foreach (var k in p) all[i++] = k;
                return all;
            },
            PusulaState = () =>
            {
                try
                {
                    // A missing file or an IO or access failure both yield
                    // UpdateSignatureState.Empty.
                    return File.Exists(pusulaState)
                        ? UpdateSignatureState.Read(File.ReadAllBytes(pusulaState))
                        : UpdateSignatureState.Empty;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return UpdateSignatureState.Empty;
                }
            }
        };
    }

    private static ComponentHome PythonHome() => ComponentHomeFor("python");

    /// <summary>
    /// Builds a ComponentHome from the app data root, the per-user and machine-wide app data
    /// folders, the current user and the component name.
    /// </summary>
    private static ComponentHome ComponentHomeFor(string component) => new(
        AppIdentity.DataRoot,
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        UserFolder.CurrentUser(), component);

    internal static PluginComposition? Create(
        RegisterComposition register, IDiagnosticLog log) =>
        Create(DefaultOptions(register), log);

    /// <summary>
    /// Recover runs before both sweeps, so an interrupted store operation is rolled back before
    /// leftovers are judged. Any of the listed exception types is logged and turned into a null
    /// result instead of propagating.
    /// </summary>
    internal static PluginComposition? Create(
        PluginCompositionOptions options, IDiagnosticLog log)
    {
        try
        {
            var composition = new PluginComposition(options, log);
            var recovered = composition.Store.Recover();
            if (recovered != null)
                log.Write(DiagnosticLevel.Error, "eklentiler",
                    $"Yarım kalan işlem geri alındı: {recovered.Operation} {recovered.Id} {recovered.Version}");
            // The profile sweep asks the store what is installed or left over. This is why it runs
            // after Recover.
            composition.SweepPageProfiles();
            composition.SweepSetAsideData();
            return composition;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   InvalidOperationException or ArgumentException)
        {
            log.Write(DiagnosticLevel.Error, "eklentiler",
                $"Eklenti deposu açılamadı: {DiagnosticLine.Describe(ex)}");
            return null;
        }
    }

    public PluginStore Store { get; }
    public PluginManager Manager { get; }
    public ShellViewModel? Shell { get; set; }

    /// <summary>
    /// Both directory properties call the options lambdas, so each access reflects the current disk
    /// state.
    /// </summary>
    private string? PythonDirectory => _options.PythonDirectory();
    public bool PythonReady => PythonDirectory is not null;

    private string? NodeDirectory => _options.NodeDirectory();

    private bool RuntimeSignerStands(string versionDirectory)
    {
        // A runtime is trusted only if its signer appears in none of the revocation lists: the
        // manager's list plus both component lists.
        var revoked = Manager.Revoked().Concat(_options.ComponentRevocations()).ToArray();
        return ComponentRuntime.SignatureStands(versionDirectory, revoked, _options.Keys);
    }

    /// <summary>
    /// Node takes precedence when a manifest needs both runtimes. Returns null when the plugin
    /// needs no runtime, when that runtime is not installed, or when its signer stands. Example: a
    /// Python-only plugin whose installed Python signer is revoked gets PYCOMP_KOD_BUTUNLUK.
    /// </summary>
    public string? RuntimeSignerRefusal(PluginManifest manifest)
    {
        var needs = PluginRequirements.For(manifest);
        var (directory, code) = needs.NeedsNode
            ? (NodeDirectory, "NODECOMP_KOD_BUTUNLUK")
            : needs.NeedsPython
                ? (PythonDirectory, "PYCOMP_KOD_BUTUNLUK")
                : ((string?)null, (string?)null);
        if (directory is null || RuntimeSignerStands(directory)) return null;
        return code;
    }

    /// <summary>
    /// Passes the Node version read from the install marker, or null when Node is missing or the
    /// marker is unreadable. PluginRequirements then decides the refusal.
    /// </summary>
    private string? NodeGate(PluginManifest manifest) =>
        PluginRequirements.NodeGate(manifest, NodeDirectory is { } d
            ? NodeComponent.ReadMarker(d)?.Version : null);

    public string? NodeVersion => NodeDirectory is { } d
        ? NodeComponent.ReadMarker(d)?.Version : null;
    public bool NodeReady => NodeVersion is not null;

    /// <summary>
    /// Installs Node into the configured home and returns null on success, or an error code.
    /// Progress reports the download fraction while downloading and 1 for every other stage. For
    /// example, a download at 0.4 reports 0.4, and extraction reports 1.
    /// </summary>
    public async Task<string?> SetupNodeAsync(IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        // Without a configured NodeHome nothing can be installed, so the not-installed code is
        // returned.
        if (_options.NodeHome is not { } home) return "NODECOMP_NOT_INSTALLED";
        try
        {
            Directory.CreateDirectory(home.RootPath);
            var state = ComponentState.Load(home.Folder, NodeComponent.Profile);
            // The installer is given the highest embedded Pg migration version along with the app
            // version.
            using var installer = new ComponentInstaller(home.RootPath, state,
                Texts.AppVersion, BraviVo.Persistence.Pg.PgMigrator.Embedded()
                    .Max(m => m.Version), null, null, null, null, null,
                NodeComponent.Profile);
            var result = await installer.InstallAsync(new Progress<ComponentProgress>(p =>
                progress.Report(p.Stage == ComponentStage.Downloading ? p.Fraction : 1d)),
                cancellationToken);
            _log.Write(result.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error,
                "eklentiler", $"Node bileşeni: {result.Code}");
            return result.Ok ? null : result.Code;
        }
        catch (OperationCanceledException)
        {
            return "COMPONENT_CANCELLED";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return "COMPONENT_IO_ERROR";
        }
    }

    /// <summary>
    /// Returns the cached updater while it has a pending update, so a staged update is not lost.
    /// Otherwise it reloads component state and builds a fresh updater, which becomes the new
    /// cache. Returns null only when NodeHome is not configured.
    /// </summary>
    private NodeComponentUpdates? NodeUpdates()
    {
        if (_options.NodeHome is not { } home) return null;
        lock (_gate)
        {
            if (_nodeUpdates is { Pending: true }) return _nodeUpdates;
            var state = ComponentState.Load(home.Folder, NodeComponent.Profile);
            return _nodeUpdates = new NodeComponentUpdates(
                () => new ComponentInstaller(home.RootPath, state,
                    Texts.AppVersion,
                    BraviVo.Persistence.Pg.PgMigrator.Embedded().Max(m => m.Version),
                    null, null, null, null, null, NodeComponent.Profile),
                state, home.RootPath, NodeComponent.Health(),
                _options.Now);
        }
    }

    /// <summary>
    /// True while at least one supervised plugin whose manifest needs Node is running.
    /// </summary>
    private bool NodeBoxRunning() =>
        _supervisor.RunningWhere(m => PluginRequirements.For(m).NeedsNode).Count > 0;

    /// <summary>
    /// Reports NODECOMP_NOT_INSTALLED without a Node directory. A null updater, which happens only
    /// when NodeHome is unset, is reported as already current.
    /// </summary>
    public async Task<NodeComponentCheck> CheckNodeComponentAsync(
        CancellationToken cancellationToken)
    {
        if (NodeDirectory is null)
            return new NodeComponentCheck("NODECOMP_NOT_INSTALLED", null, false);
        var updates = NodeUpdates();
        if (updates is null) return new NodeComponentCheck("COMPONENT_ALREADY_CURRENT", null, false);
        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The running check is passed as a callback rather than a value, so the updater
            // evaluates it when it needs to.
            return Map(await updates.CheckAsync(NodeBoxRunning, cancellationToken)
                .ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            return new NodeComponentCheck("COMPONENT_CANCELLED", null, updates.Pending);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return new NodeComponentCheck("COMPONENT_IO_ERROR", null, updates.Pending);
        }
        finally { _startGate.Release(); }
    }

    public async Task<NodeComponentCheck> ApplyNodeComponentAsync(
        CancellationToken cancellationToken)
    {
        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await ApplyNodeCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _startGate.Release(); }
    }

    /// <summary>
    /// Callers must hold _startGate. Only an already cached pending update is used. While any Node
    /// plugin runs, it returns COMPONENT_STAGED and leaves the update pending. Cancellation is not
    /// caught here and reaches the caller.
    /// </summary>
    private async Task<NodeComponentCheck> ApplyNodeCoreAsync(
        CancellationToken cancellationToken, bool atStart = false)
    {
        var updates = _nodeUpdates;
        if (updates is not { Pending: true })
            return new NodeComponentCheck("COMPONENT_NOTHING_PENDING", null, false);
        if (NodeBoxRunning())
            return new NodeComponentCheck("COMPONENT_STAGED", null, true);
        NodeComponentCheck result;
        try
        {
            // atStart is true only when StartCoreAsync applies the update just before launching a
            // plugin.
            result = Map(await (atStart ? updates.ApplyAtStartAsync(cancellationToken)
                : updates.ApplyAsync(cancellationToken)).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            result = new NodeComponentCheck("COMPONENT_IO_ERROR", null, false);
        }
        _log.Write(result.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error, "eklentiler",
            $"Node bileşeni uygulandı: {result.Code}{(result.Version is null ? "" : " " + result.Version)}");
        return result;
    }

    /// <summary>
    /// Copies code, version and pending flag into the public result type.
    /// </summary>
    private static NodeComponentCheck Map(NodeComponentUpdate u) =>
        new(u.Code, u.Version, u.Pending);

    /// <summary>
    /// Unlike Node there is no home option to check, so this always returns an updater. The cache
    /// and reload rules are the same as in NodeUpdates.
    /// </summary>
    private NodeComponentUpdates? PythonUpdates()
    {
        lock (_gate)
        {
            if (_pythonUpdates is { Pending: true }) return _pythonUpdates;
            var home = PythonHome();
            var state = ComponentState.Load(
                PythonComponent.StatePath(
            BraviVo.Persistence.CoreFileStore.DefaultDirectory), PythonComponent.Profile);
            return _pythonUpdates = new NodeComponentUpdates(
                () => new ComponentInstaller(home.InstallRoot, state,
                    Texts.AppVersion,
                    BraviVo.Persistence.Pg.PgMigrator.Embedded().Max(m => m.Version),
                    null, null, null, null, null, PythonComponent.Profile),
                state, home.InstallRoot, PythonComponent.Health(), _options.Now,
                PythonComponent.Profile);
        }
    }

    /// <summary>
    /// True while at least one running plugin matches the supervisor-side Python predicate of
    /// PluginRuntimeUpdate.
    /// </summary>
    private bool PythonPluginRunning() =>
        _supervisor.RunningWhere(PluginRuntimeUpdate.Python).Count > 0;

    public async Task<NodeComponentCheck> CheckPythonComponentAsync(
        CancellationToken cancellationToken)
    {
        if (PythonDirectory is null)
            return new NodeComponentCheck("PYCOMP_NOT_INSTALLED", null, false);
        var updates = PythonUpdates();
        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return Map(await updates.CheckAsync(PythonPluginRunning, cancellationToken)
                .ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            return new NodeComponentCheck("COMPONENT_CANCELLED", null, updates.Pending);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            return new NodeComponentCheck("COMPONENT_IO_ERROR", null, updates.Pending);
        }
        finally { _startGate.Release(); }
    }

    /// <summary>
    /// ApplyWithStoppedAsync wraps the apply and returns the ids it reports as stopped. A non-zero
    /// count is appended to the log line. IO-type failures inside the apply become
    /// COMPONENT_IO_ERROR, not exceptions.
    /// </summary>
    public async Task<NodeComponentCheck> ApplyPythonComponentAsync(
        CancellationToken cancellationToken)
    {
        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var updates = _pythonUpdates;
            if (updates is not { Pending: true })
                return new NodeComponentCheck("COMPONENT_NOTHING_PENDING", null, false);
            var (result, stopped) = await PluginRuntimeUpdate.ApplyWithStoppedAsync(
                _supervisor, PluginRuntimeUpdate.Python,
                async () =>
                {
                    try { return Map(await updates.ApplyAsync(cancellationToken).ConfigureAwait(false)); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                        or InvalidOperationException)
                    {
                        return new NodeComponentCheck("COMPONENT_IO_ERROR", null, false);
                    }
                }).ConfigureAwait(false);
            _log.Write(result.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error, "eklentiler",
                $"Python bileşeni uygulandı: {result.Code}{(result.Version is null ? "" : " " + result.Version)}"
                + (stopped.Count > 0 ? $" (durdurulan {stopped.Count.ToString(CultureInfo.InvariantCulture)})" : ""));
            return result;
        }
        finally { _startGate.Release(); }
    }

    /// <summary>
    /// Start-time variant. If nothing is pending or a Python plugin is running, it returns without
    /// applying. The result is only logged, and StartCoreAsync's later PythonReady check decides
    /// whether the start continues.
    /// </summary>
    private async Task ApplyPythonCoreAsync(CancellationToken cancellationToken)
    {
        var updates = _pythonUpdates;
        if (updates is not { Pending: true } || PythonPluginRunning()) return;
        NodeComponentCheck result;
        try
        {
            result = Map(await updates.ApplyAtStartAsync(cancellationToken)
                .ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
            result = new NodeComponentCheck("COMPONENT_IO_ERROR", null, false);
        }
        _log.Write(result.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error,
            "eklentiler",
            $"Python bileşeni uygulandı: {result.Code}" +
            (result.Version is null ? "" : " " + result.Version));
    }

    /// <summary>
    /// Mirrors SetupNodeAsync for Python, except that the install root always comes from PythonHome
    /// instead of an option.
    /// </summary>
    public async Task<string?> SetupPythonAsync(IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        try
        {
            var home = PythonHome();
            Directory.CreateDirectory(home.InstallRoot);
            var state = ComponentState.Load(
                PythonComponent.StatePath(
            BraviVo.Persistence.CoreFileStore.DefaultDirectory), PythonComponent.Profile);
            using var installer = new ComponentInstaller(home.InstallRoot, state,
                Texts.AppVersion, BraviVo.Persistence.Pg.PgMigrator.Embedded()
                    .Max(m => m.Version), null, null, null, null, null,
                PythonComponent.Profile);
            var result = await installer.InstallAsync(new Progress<ComponentProgress>(p =>
                progress.Report(p.Stage == ComponentStage.Downloading ? p.Fraction : 1d)),
                cancellationToken);
            _log.Write(result.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error,
                "eklentiler", $"Python bileşeni: {result.Code}");
            return result.Ok ? null : result.Code;
        }
        catch (OperationCanceledException) { return "COMPONENT_CANCELLED"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        { return "COMPONENT_IO_ERROR"; }
    }

    public PluginState State(string id) => _supervisor.GetState(id);
    internal int? ProcessId(string id) => _supervisor.ProcessId(id);
    /// <summary>
    /// A rejected legacy import overrides whatever code the supervisor last reported.
    /// </summary>
    public string? LastCode(string id) =>
        _importRefused.ContainsKey(id) ? "GOC_DOGRULANAMADI" : _supervisor.LastCode(id);
    public IReadOnlyCollection<string> Granted(string id) => _permissions.Granted(id);

    public event Action<string>? StateChanged;

    /// <summary>
    /// Serializes starts with the component check and apply calls. StartCoreAsync relies on holding
    /// this gate.
    /// </summary>
    public async Task<PluginStartResult> StartAsync(string id, CancellationToken cancellationToken)
    {
        await _startGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await StartCoreAsync(id, cancellationToken).ConfigureAwait(false); }
        finally { _startGate.Release(); }
    }

    /// <summary>
    /// Checks run from cheap to costly: pending deletion, current state, installation, import
    /// refusal, version standing and runtime requirements. Staged runtime updates are applied next,
    /// and only then are runtime readiness, Node version and database checked, so a start runs on
    /// the updated runtime. The store is then opened and the runtime verified. Any failure after
    /// the open calls Release to undo the held handles.
    /// </summary>
    private async Task<PluginStartResult> StartCoreAsync(string id, CancellationToken cancellationToken)
    {
        if (Store.PendingDeletion(id) is not null)
            return new PluginStartResult(false, "EKLENTI_SILME_SURUYOR");
        // A plugin still stopping is awaited to the end, so it is not refused as already running.
        if (State(id) == PluginState.Stopping) await _supervisor.StopAsync(id).ConfigureAwait(false);
        if (State(id) is PluginState.Starting or PluginState.Running or PluginState.Restarting)
            return new PluginStartResult(false, "EKLENTI_ZATEN_CALISIYOR");
        // Clearing the flag first means MigratedOnLastStart reflects only this start attempt.
        _migrated.TryRemove(id, out _);
        var installed = Store.Installed(id);
        if (installed is null) return new PluginStartResult(false, "EKLENTI_KURULU_DEGIL");
        if (_imports.StartRefusal(id) is { } refusal) return new PluginStartResult(false, refusal);
        // Standings other than these two fall through and allow the start.
        switch (Manager.Standing(id, installed.Manifest.Version))
        {
            case PluginStanding.UpdateRequired: return new PluginStartResult(false, "EKLENTI_GUNCELLEME_GEREKLI");
            case PluginStanding.Withdrawn: return new PluginStartResult(false, "EKLENTI_SURUM_IPTAL");
        }
        if (PluginRequirements.StartRefusal(installed.Manifest) is { } rtRefusal)
            return new PluginStartResult(false, rtRefusal);
        var needs = PluginRequirements.For(installed.Manifest);
        if (needs.NeedsNode)
        {
            var staged = _nodeUpdates;
            if (staged is { Pending: true })
                await ApplyNodeCoreAsync(cancellationToken, true).ConfigureAwait(false);
        }
        if (needs.NeedsPython)
        {
            var staged = _pythonUpdates;
            if (staged is { Pending: true })
                await ApplyPythonCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        if (needs.NeedsPython && PythonReady == false)
            return new PluginStartResult(false, "PYCOMP_NOT_INSTALLED");
        if (needs.NeedsNode && NodeGate(installed.Manifest) is { } nodeRefusal)
            return new PluginStartResult(false, nodeRefusal);
        if (needs.NeedsDatabase && _options.Database() is null)
            return new PluginStartResult(false, "EKLENTI_PG_YOK");
        // A handle left from an earlier start is disposed before the new one replaces it.
        var opened = Store.Open(id);
        if (opened.Ok && opened.Opened is not null)
        {
            lock (_gate)
            {
                if (_opened.Remove(id, out var previous)) previous.Dispose();
                _opened[id] = opened.Opened;
            }
        }
        else
        {
            _log.Write(DiagnosticLevel.Error, "eklenti:" + id, opened.Code);
            return new PluginStartResult(false, opened.Code);
        }
        // A plugin that does not need Node is verified against the Python directory.
        var directory = needs.NeedsNode ? NodeDirectory : PythonDirectory;
        var (code, runtime) = needs.NeedsNode
            ? _options.VerifyNodeRuntime(directory!)
            : _options.VerifyRuntime(directory!);
        // The signer check follows verification. A verified runtime whose signer is revoked is
        // disposed, and its code replaces the success.
        if (code is null && runtime is not null && !RuntimeSignerStands(directory!))
        {
            runtime.Dispose();
            code = needs.NeedsNode ? "NODECOMP_KOD_BUTUNLUK" : "PYCOMP_KOD_BUTUNLUK";
            runtime = null;
        }
        // A null code with a null runtime still counts as failure, reported with the runtime's
        // UNREADABLE code.
        if (code is not null || runtime is null)
        {
            var failure = code ?? (needs.NeedsNode ? "NODECOMP_UNREADABLE" : "PYCOMP_UNREADABLE");
            _log.Write(DiagnosticLevel.Error, "eklenti:" + id, failure);
            Release(id);
            return new PluginStartResult(false, failure);
        }
        lock (_gate)
        {
            // A runtime left by an earlier start is disposed before the new one is stored.
            if (_runtimes.Remove(id, out var previousRuntime))
                previousRuntime.Dispose();
            _runtimes[id] = runtime;
        }
        // The handoff folder for this id is reset before the process starts.
        _handoff.Reset(id);
        var result = await _supervisor.StartAsync(opened.Opened.Installation, cancellationToken)
            .ConfigureAwait(false);
        if (result.Ok)
            _idle.Started(id);
        else
        {
            // On a failed start the supervisor entry is stopped, then every held resource for the
            // id is released.
            await _supervisor.StopAsync(id).ConfigureAwait(false);
            Release(id);
        }
        return result;
    }

    public Task StopAsync(string id) => _supervisor.StopAsync(id);

    /// <summary>
    /// The list of running database users is taken before stopping them, so the returned ids are
    /// the ones that were running.
    /// </summary>
    public async Task<IReadOnlyList<string>> StopDatabaseUsersAsync()
    {
        bool NeedsDatabase(PluginManifest manifest) => PluginRequirements.For(manifest).NeedsDatabase;
        var running = _supervisor.RunningWhere(NeedsDatabase);
        await _supervisor.StopWhereAsync(NeedsDatabase).ConfigureAwait(false);
        return running;
    }

    public bool MigratedOnLastStart(string id) =>
        _migrated.TryGetValue(id, out var m) && m;

    /// <summary>
    /// True if any process with the fixed name exists. Each Process object is disposed, and an
    /// InvalidOperationException while enumerating yields false.
    /// </summary>
    internal static bool CariTakipRunning()
    {
        try
        {
            var processes = Process.GetProcessesByName("Cari Takip");
            foreach (var p in processes) p.Dispose();
            return processes.Length > 0;
        }
        catch (InvalidOperationException) { return false; }
    }

    public bool Preparing(string id) => _imports.IsPreparing(id);

    /// <summary>
    /// Returns a title and body for the installed plugin's notice. When the plugin is not installed
    /// or the document is unreadable, the body is a fixed message followed by the warning code, or
    /// EKLENTI_AYDINLATMA_OKUNAMADI when there is none.
    /// </summary>
    internal (string title, string body) InstalledNotice(string id)
    {
        var installed = Store.Installed(id);
        if (installed is null)
            return (
                PluginTexts.DocumentTitle(id, "aydinlatma"),
                "Uygulamanın aydınlatma metni okunamadı. " +
                PluginTexts.Code("EKLENTI_AYDINLATMA_OKUNAMADI"));
        var (warning, document) = PluginNotice.Read(
            Store.VersionFolder(id, installed.Manifest.Version), installed.Manifest);
        if (warning is not null)
            _log.Write(DiagnosticLevel.Error, "eklenti:" + id,
                $"Aydınlatma metni: {warning}");
        var title = PluginTexts.DocumentTitle(
            installed.Manifest.Name, "aydinlatma");
        return (title, document ?? "Uygulamanın aydınlatma metni okunamadı. " +
            PluginTexts.Code(warning ?? "EKLENTI_AYDINLATMA_OKUNAMADI"));
    }

    /// <summary>
    /// Supervisor stage callback. It looks up the current stage code and forwards to the overload.
    /// </summary>
    private void OnStage(string id, string stage) => OnStage(id, stage, _supervisor.StageCode(id));

    /// <summary>
    /// Only ids covered by PluginLegacyImports are judged. A rejection marks the id for LastCode
    /// and starts RefuseImportAsync on the thread pool, so the stage callback does not wait for the
    /// stop.
    /// </summary>
    internal void OnStage(string id, string stage, string? code)
    {
        if (!PluginLegacyImports.Applies(id)) return;
        switch (_imports.StageSeen(id, stage, code))
        {
            case PluginImportVerdict.Confirmed:
                _log.Write(DiagnosticLevel.Info, "eklenti:" + id, "GOC_DOGRULANDI");
                break;
            case PluginImportVerdict.Rejected:
                _importRefused[id] = true;
                _ = Task.Run(() => RefuseImportAsync(id));
                break;
        }
    }

    /// <summary>
    /// TryBegin may return null. The finally block disposes only what was obtained.
    /// </summary>
    private async Task RefuseImportAsync(string id)
    {
        var held = _imports.TryBegin(id);
        try
        {
            await _supervisor.StopAsync(id).ConfigureAwait(false);
            var setAside = _imports.SetAside(id);
            _log.Write(DiagnosticLevel.Error, "eklenti:" + id,
                "GOC_DOGRULANAMADI" + (setAside is null
                    ? " veri kenara alindi" : " veri kenara alinamadi (gecersiz)"));
        }
        finally { held?.Dispose(); }
    }

    public Task<string> WaitHealthyAsync(string id, CancellationToken cancellationToken) =>
        _supervisor.WaitHealthyAsync(id, cancellationToken);
    public bool Busy(string id) => _supervisor.Busy(id);

    internal void OnState(string id, PluginState state, string? code)
    {
        // Failed also releases handles, because StartCoreAsync reopens everything on the
        // next attempt. A plain Restarting only drops user action tokens so actions issued before
        // the restart cannot be replayed.
        if (state is PluginState.Stopped or PluginState.Failed)
        {
            Release(id);
            _idle.Stopped(id);
        }
        else if (state == PluginState.Restarting) _tokens.Drop(id);
        // StateChanged fires for every state, after any release for that state.
        StateChanged?.Invoke(id);
    }

    /// <summary>
    /// Idempotent: missing entries are skipped, so calling it twice or for an unknown id does
    /// nothing. The UI bridge is closed rather than disposed.
    /// </summary>
    private void Release(string id)
    {
        lock (_gate)
        {
            if (_opened.Remove(id, out var o)) o.Dispose();
            if (_leases.Remove(id, out var l)) l.Dispose();
            if (_runtimes.Remove(id, out var runtime)) runtime.Dispose();
            if (_ui.Remove(id, out var ui)) ui.Bridge.Close();
            _uiRefused.Remove(id);
        }
    }

    /// <summary>
    /// Only runtime kind "node" launches on Node. Every other kind launches on Python and also
    /// needs a database layout. A missing piece throws PluginLaunchException with the matching
    /// code.
    /// </summary>
    private PluginLaunchPlan Plan(PluginLaunchRequest request)
    {
        var installation = request.Installation;
        if (installation.Manifest.Runtime.Kind == "node")
            return NodeComponent.LaunchPlan(
                NodeDirectory ?? throw new PluginLaunchException("NODECOMP_NOT_INSTALLED",
                    "Node bileşeni yok"),
                installation);
        var python = PythonDirectory
            ?? throw new PluginLaunchException("PYCOMP_NOT_INSTALLED", "Python bileşeni yok");
        var layout = _options.Database()?.Layout
            ?? throw new PluginLaunchException("EKLENTI_PG_YOK", "veritabanı yok");
        return PythonComponent.LaunchPlan(python, installation, layout);
    }

    /// <summary>
    /// A new remover is built on each access. Its schema database is created lazily, so it sees the
    /// current database and credentials.
    /// </summary>
    public IPluginDataRemover DataRemover => new PluginDataRemover(
        () => SchemaDatabase(), _options.ClusterMayExist,
        id => PluginAppContainer.DeleteProfile(PluginAppContainer.NameFor(id)),
        _log, _localData.RemoveOutside);

    public PluginRemovalScope RemovalScope(string id) => _localData.Scope(id);
    public PluginRemovalExtras RemoveChosen(string id, PluginRemovalScope scope,
        PluginRemovalChoices choices) => _localData.RemoveChosen(scope, choices);

    /// <summary>
    /// Keeps a page profile for an id that is installed, still has a plugin folder, or appears
    /// among store leftovers. Returns the swept count from the local data helper.
    /// </summary>
    internal int SweepPageProfiles() => _localData.SweepProfiles(id =>
        Store.Installed(id) is not null || Directory.Exists(Store.PluginFolder(id))
        || Store.Leftovers().Any(l => l.Id == id));

    /// <summary>
    /// Nothing is logged when nothing was deleted or left. Copies left for a later run are logged
    /// as errors. Returns only the deleted count.
    /// </summary>
    internal int SweepSetAsideData()
    {
        var sweep = _imports.SweepSetAside("cetele");
        if (sweep.Deleted > 0 || sweep.Left > 0)
            _log.Write(sweep.Left > 0 ? DiagnosticLevel.Error : DiagnosticLevel.Info,
                "eklenti:cetele",
                $"Kenara alınan kopya: {sweep.Deleted} silindi, {sweep.Left} sonraki açılışa kaldı");
        return sweep.Deleted;
    }

    /// <summary>
    /// Returns null when there is no database host or its credentials cannot be loaded.
    /// </summary>
    private IPluginSchemaDatabase? SchemaDatabase()
    {
        var host = _options.Database();
        if (host?.LoadCredentials() is not { } credentials) return null;
        return new PgSchemaDatabase(host, credentials);
    }

    /// <summary>
    /// Returns the cached host if one exists, and null if a refusal is cached. Otherwise a host is
    /// built only for a running plugin that has an opened store handle. A failed UI file load
    /// caches its code, or EKLENTI_ARAYUZ_BUTUNLUK when the load gives none, so later calls return
    /// null without reloading.
    /// </summary>
    public PluginUiHost? UiHost(string id)
    {
        lock (_gate)
        {
            if (_ui.TryGetValue(id, out var existing)) return existing;
            if (_uiRefused.ContainsKey(id)) return null;
            if (State(id) != PluginState.Running || !_opened.TryGetValue(id, out var opened))
                return null;
            var load = PluginUiFiles.Load(opened.Installation.CodeDirectory,
                opened.Installation.Manifest.Entries.Ui, opened.Files);
            if (!load.Ok || load.Files is null)
            {
                _log.Write(DiagnosticLevel.Error, "eklenti:" + id, load.Code);
                _uiRefused[id] = load.Code ?? "EKLENTI_ARAYUZ_BUTUNLUK";
                return null;
            }
            var bridge = new PluginUiBridge(id, _permissions, _tokens,
                new UiServices(this), Theme, _log, null);
            // Revision is set to the manifest hash, and the session is passed as a delegate so it
            // always reflects the supervisor's current session.
            var host = new PluginUiHost(id, load.Files, () => _supervisor.Session(id),
                bridge, Theme, _log,
                PluginUiOptions.From(opened.Installation.Manifest.Entries.Ui), null)
            {
                Revision = opened.Installation.ManifestSha256
            };
            _ui[id] = host;
            return host;
        }
    }

    /// <summary>
    /// Passed to the bridge and host as a delegate, so they read the shell's current theme each
    /// time. Without a shell the name is "sistem".
    /// </summary>
    private string Theme() =>
        Shell is { } shell ? ShellViewModel.ThemeName(shell.Theme) : "sistem";

    /// <summary>
    /// Settable so the default system opener can be swapped.
    /// </summary>
    internal Func<string, bool> LinkOpener { get; set; } = OpenWithSystem;

    private static bool OpenWithSystem(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return false;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException
            or FileNotFoundException)
        {
            return false;
        }
    }

    public event Action<string, string, int>? Notified;

    /// <summary>
    /// Target is filled in after construction. While it is null, both lookups return null.
    /// </summary>
    private sealed class RuntimeView : IPluginRuntimeView
    {
        public PluginSupervisor? Target;
        public string? ActiveSession(string pluginId) => Target?.ActiveSession(pluginId);
        public IReadOnlyCollection<string>? DeclaredPermissions(string pluginId) =>
            Target?.DeclaredPermissions(pluginId);
    }

    /// <summary>
    /// Prepares a plugin's database access in a fixed order. It needs the host and credentials,
    /// acquires a lease and stores it in place of any previous one, prepares the schema, then runs
    /// the migrations declared by the opened installation. Failures throw, with the Pg or migration
    /// code as the message.
    /// </summary>
    private sealed class LeasedDatabase(PluginComposition owner) : IPluginDatabase
    {
        public async Task<PluginDbAccess> PrepareAsync(
            string pluginId, string schema, CancellationToken cancellationToken)
        {
            var host = owner._options.Database()
                ?? throw new InvalidOperationException("EKLENTI_PG_YOK");
            var credentials = host.LoadCredentials()
                ?? throw new InvalidOperationException("PG_CREDENTIALS_LOST");
            var (pin, lease) = await host.AcquireAsync(cancellationToken);
            if (pin.Ok == false || lease is null)
                throw new InvalidOperationException(pin.Code);

            lock (owner._gate)
            {
                // The lease is stored before migration, so a failed migration still leaves it held
                // until Release runs for the id.
                if (owner._leases.Remove(pluginId, out var previous))
                    previous.Dispose();
                owner._leases[pluginId] = lease;
            }
            var store = new PluginDatabase(_ => Task.FromResult(
                credentials.ConnectionString(host.Layout, true, "pusula")),
                host.Layout.PluginSocketDirectoryForward, host.Layout.Port);
            var access = await store.PrepareAsync(pluginId, schema, cancellationToken);
            PluginOpened? opened;
            // Read under _gate because Release may remove the handle concurrently.
            lock (owner._gate) owner._opened.TryGetValue(pluginId, out opened);
            if (opened is null)
                throw new InvalidOperationException("EKLENTI_KURULU_DEGIL");
            var data = opened.Installation.Manifest.Data;
            var declared = PluginMigrations.Collect(
                opened.Installation.CodeDirectory, data, opened.Files);
            // Unreadable migration declarations become a failed outcome with version 0 to 0,
            // without touching the schema.
            var outcome = declared.Ok
                ? await store.MigrateAsync(
                    schema, data.SchemaVersion, declared.Migrations, cancellationToken)
                : new PluginMigrationOutcome(false, declared.Code, 0, 0);
            owner._log.Write(outcome.Ok ? DiagnosticLevel.Info : DiagnosticLevel.Error,
                "eklenti:" + pluginId,
                $"{outcome.Code} {outcome.From}->{outcome.To}");
            if (outcome.Ok == false)
                throw new PluginLaunchException(outcome.Code, "goc");
            // For example, from 2 to 3 records true and 3 to 3 records false, which
            // MigratedOnLastStart then reports.
            owner._migrated[pluginId] = outcome.To > outcome.From;
            return access;
        }
    }

    private sealed class PgSchemaDatabase(
            PgServerHost host,
            PgCredentials credentials) : IPluginSchemaDatabase
    {
        public async Task<(string, IDisposable)> AcquireAsync(
            CancellationToken cancellationToken)
        {
            var (pin, lease) = await host.AcquireAsync(cancellationToken)
                .ConfigureAwait(false);
            // On success the code is null and the lease set. Otherwise the pin's code is returned
            // with no lease.
            return pin.Ok && lease is not null ? (null, lease) : (pin.Code, null);
        }

        /// <summary>
        /// Builds a one-off PluginDatabase on the layout's socket directory and removes the given
        /// schema.
        /// </summary>
        public Task DropAsync(string schema, CancellationToken cancellationToken) =>
            new PluginDatabase(_ =>
                Task.FromResult(credentials.ConnectionString(
                    host.Layout, true, "pusula")),
                host.Layout.SocketDirectory, host.Layout.Port)
                    .RemoveAsync(schema, cancellationToken);
    }

    private sealed class UiServices(PluginComposition owner) : IPluginUiServices
    {
        /// <summary>
        /// Goes through the composition's notifier, so the Notified event fires as well.
        /// </summary>
        public void Notify(string pluginId, string code, int count) =>
            owner._notifier.Show(pluginId, code, count);

        /// <summary>
        /// Without a shell, navigation reports false.
        /// </summary>
        public bool Navigate(string pluginId, string menuId) =>
            owner.Shell?.PluginRouteRequest(pluginId, menuId)
            ?? false;

        public bool OpenOfficial(string pluginId, string addressId) => false;
        public void OpenHelp(string pluginId) { }
        public bool IsForeground(string pluginId) =>
            owner.Shell?.IsPluginForeground(pluginId) == true;
        public bool IsRunning(string pluginId) =>
            owner.State(pluginId) == PluginState.Running;

        public void DirtyChanged(string pluginId, bool dirty) =>
            owner.Shell?.PluginDirtyChanged(pluginId, dirty);

        /// <summary>
        /// Returns false when there is no UI host, the document has no address, or the plugin's
        /// name cannot be read. Otherwise it reports whether a document window opened.
        /// </summary>
        public bool OpenDocument(string pluginId, string document, string section)
        {
            var host = owner.UiHost(pluginId);
            if (host?.DocumentAddress(document, section) is not { } address)
                return false;
            string pluginName;
            try { pluginName = owner.Store.Installed(pluginId)?.Manifest.Name!; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
            if (pluginName is null) return false;
            return PluginDocumentWindow.Open(host, pluginName, document, address) is not null;
        }

        /// <summary>
        /// Routes through LinkOpener, so a replaced opener also applies to plugin UIs.
        /// </summary>
        public bool OpenExternal(string pluginId, string url) =>
            owner.LinkOpener(url);

        public void ExternalLinkOff(string pluginId) =>
            owner.Shell?.PluginExternalLinkOff(pluginId);
    }

    /// <summary>
    /// Calls the inner notifier first, then raises the composition's Notified event with the same
    /// arguments.
    /// </summary>
    private sealed class ForwardingNotifier(PluginComposition owner, IPluginNotifier inner)
        : IPluginNotifier
    {
        public void Show(string pluginId, string titleCode, int count)
        {
            inner.Show(pluginId, titleCode, count);
            owner.Notified?.Invoke(pluginId, titleCode, count);
        }
    }

    internal IPluginNotifier CapabilityNotifierForTests => _notifier;
    internal IPluginUiServices UiServicesForTests => new UiServices(this);
    internal PluginUserActionTokens TokensForTests => _tokens;
    internal PluginDocumentPrinter Printer { get; }

    /// <summary>
    /// UiHost is called under the same re-entrant lock to build the host or record a refusal. The
    /// cached refusal code is then returned, or null when the UI loaded.
    /// </summary>
    public string? UiRefusal(string id)
    {
        lock (_gate)
        {
            UiHost(id);
            return _uiRefused.GetValueOrDefault(id);
        }
    }

    public void DropActionTokens(string id) => _tokens.Drop(id);
    public void PageOpened(string id) => _idle.PageOpened(id);
    public void PageClosed(string id) => _idle.PageClosed(id);
    /// <summary>
    /// Takes a snapshot of every running plugin with its manifest, background permission and busy
    /// flag. Stops are started without awaiting them, so a slow stop does not hold up the tick.
    /// </summary>
    public void IdleTick()
    {
        var infos = Store.List()
            .Where(p => State(p.Id) == PluginState.Running)
            .Select(p => (p.Manifest, _permissions.IsGranted(p.Id, "arkaplan.calis"),
                _supervisor.Busy(p.Id))).ToArray();
        foreach (var id in _idle.Due(infos))
        {
            _log.Write(DiagnosticLevel.Info, "eklenti:" + id, "BOSTA_DURDURULDU");
            _ = StopAsync(id);
        }
    }

    /// <summary>
    /// Stops all plugins first, then releases whatever handles remain. Keys are copied because
    /// Release removes entries while the loop runs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _supervisor.StopAllAsync().ConfigureAwait(false);
        lock (_gate)
        {
            foreach (var id in _opened.Keys.ToArray()) Release(id);
        }
    }
}
