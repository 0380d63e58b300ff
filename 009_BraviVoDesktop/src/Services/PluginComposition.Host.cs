using System.IO;
using System.Security.Cryptography;
using System.Text;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Desktop.Plugins;
using BraviVo.Mail;
using BraviVo.Persistence;
using BraviVo.Windows.Plugins;

namespace BraviVo.Desktop.Services;

internal sealed partial class PluginComposition
{
    /// <summary>
    /// Every store lives under the options root. The supervisor launches through the plan below and
    /// reports states and stages back here; its runtime view is pointed at it once it exists.
    /// </summary>
    private PluginComposition(PluginCompositionOptions options, IDiagnosticLog log)
    {
        _options = options;
        _log = log;
        _permissions = new FilePluginPermissionStore(Path.Combine(options.Root, "izinler.jsonl"));
        _notifier = new ForwardingNotifier(this, options.Notifier ?? new LoggedNotifier(log));
        // The lambda reads Manager only when it is called, so Store can be built before Manager
        // exists on the next line. Calling it inside this constructor before that line would find
        // Manager unset.
        Store = new PluginStore(options.Root, options.Keys, () => Manager.Revoked(), options.Now);
        Manager = new PluginManager(Store, options.Source, _permissions, options.PusulaVersion,
            options.Keys, options.PusulaState, options.Now);
        // This needs Store.DataDirectory, so it must come after Store.
        _handoff = new PluginHandoffFolder(Store.DataDirectory, MirrorFolder);
        _secrets = new DpapiPluginSecretStore(options.Root);
        _imports = new PluginLegacyImports(Store.PluginFolder, options.Now);
        MailAccounts = new DpapiMailAccountStore(options.Root);
        MailSender = options.MailSender ?? new MailKitSender();
        _localData = new PluginLocalData(options.Root, options.WebViewFolder, MirrorFolder, MailAccounts, log);
        var windows = new WpfPluginWindows(PluginName, MirrorFolder);
        Printer = new PluginDocumentPrinter(UiHost, windows);
        var view = new RuntimeView();
        var broker = new CapabilityBroker(view, _permissions, _tokens, new ICapabilityHandler[]
        {
            new FileOutCapability(windows, options.Now),
            new PluginSecretCapability(_secrets),
            new BackupFolderCapability(_handoff, windows, options.Now),
            new LargeBackupCapability(windows, _handoff, options.Now),
        }, null, options.Now);
        _supervisor = new PluginSupervisor(new PluginHostLauncher(Plan), new LeasedDatabase(this),
            _permissions, broker, log,
            options.Supervisor ?? new PluginSupervisorOptions { OfficeId = LocalOffice(options.Root) });
        view.Target = _supervisor;
        // The handlers are attached after view.Target is set, so any state they see comes from a
        // supervisor the broker can already reach.
        _supervisor.StateChanged += OnState;
        _supervisor.StageChanged += OnStage;
    }

    /// <summary>
    /// The legacy import runs before the first start of the plugin it applies to; any other plugin
    /// has nothing to prepare.
    /// </summary>
    public async Task<string?> PrepareLaunchAsync(string id, IProgress<PluginPrepareProgress> progress,
        CancellationToken cancellationToken)
    {
        if (!PluginLegacyImports.Applies(id)) return null;
        using var held = _imports.TryBegin(id);
        // Another prepare for this plugin holds the claim. This call returns Pending instead of
        // running a second import at the same time.
        if (held is null) return PluginImportCodes.Pending;
        var prompt = _options.ImportPrompt ?? new WpfCeteleImportPrompt(() => InstalledNotice(id));
        var import = new CeteleImport(_imports, new CeteleImportOptions
        {
            Documents = _options.Documents,
            AppData = _options.AppData,
            Inspector = new SqliteLegacyDbInspector(),
            Secrets = new DpapiLegacySecrets(),
            Key = () => _secrets.GetOrCreateKey(id)!,
            Mail = MailAccounts,
            LegacyRunning = _options.LegacyRunning,
        });
        // A prompt that gives no answer counts as Cancel.
        return await import.PrepareAsync(() => prompt.Ask() ?? CeteleImportChoice.Cancel,
            prompt.ConfirmEmpty, progress, cancellationToken);
    }

    private string PluginName(string? id)
    {
        // A null id names the host program itself.
        if (id is null) return "Pusula";
        // An unknown plugin, or a store that cannot be read, falls back to the raw id.
        try { return Store.Installed(id)?.Manifest.Name ?? id; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return id; }
    }

    /// <summary>The plugin's backup folder under the person's documents, beside the legacy root.</summary>
    private string MirrorFolder(string id) =>
        Path.Combine(_options.Documents(), "BraviVoApp", PluginName(id), CeteleImport.BackupFolder);

    /// <summary>The legacy program's "ss:" secrets, sealed with the current user's DPAPI key.</summary>
    private sealed class DpapiLegacySecrets : ILegacySecretReader
    {
        public string Decrypt(byte[] blob)
        {
            // A blob that will not unprotect for this user, or is corrupt, gives null instead of
            // throwing.
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser)); }
            catch (CryptographicException) { return null!; }
        }
    }
}
