/*
 * Contracts through which the plugin host reaches outside services: capability handlers, the API
 * channel, audit, backups, dialogs, printing, data storage, key protection, launching, process
 * control, permissions and the plugin catalog. Many methods take the plugin id as the first
 * argument, so an implementation can scope its work to one plugin. Only signatures are declared
 * here, so callers depend on no particular implementation.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVo.Core.Plugins;

/// <summary>
/// A handler is matched by its Permission string. HandleAsync answers one call asynchronously, and
/// PluginStopped takes a plugin id.
/// </summary>
public interface ICapabilityHandler
{
    string Permission { get; }
    Task<CapabilityOutcome> HandleAsync(CapabilityCall call, CancellationToken cancellationToken);
    void PluginStopped(string pluginId);
}

public interface IPluginApiChannel
{
    /// <summary>
    /// Sends one request as a method, a path, a header map and a raw byte body, and returns the
    /// response asynchronously.
    /// </summary>
    Task<PluginResponse> SendRequestAsync(string method, string path, IReadOnlyDictionary<string, string> headers, byte[] body, CancellationToken cancellationToken);
}

public interface IPluginAudit
{
    /// <summary>
    /// Synchronous and returns nothing, so a caller gets no result back from recording an event.
    /// </summary>
    void Record(string pluginId, string permission, string operation, string status, string code);
}

public interface IPluginBackupMirror
{
    /// <summary>
    /// Mirror takes the current time as an argument, so the caller supplies the clock and tests can
    /// fix it.
    /// </summary>
    string Folder(string pluginId);
    bool EnsureFolder(string pluginId);
    PluginMirrorOutcome Mirror(string pluginId, DateTimeOffset now);
}

public interface IPluginBackupWindows
{
    /// <summary>
    /// Both pickers return the chosen location as a string, and ShowFolderAsync reports its outcome
    /// as a bool.
    /// </summary>
    Task<string> PickBackupToSaveAsync(string pluginId, string suggestedName, CancellationToken cancellationToken);
    Task<string> PickBackupToOpenAsync(string pluginId, CancellationToken cancellationToken);
    Task<bool> ShowFolderAsync(string pluginId, string folder, CancellationToken cancellationToken);
}

public interface IPluginDataRemover
{
    Task<string> RemoveAsync(string pluginId, string schema, CancellationToken cancellationToken);
}

public interface IPluginDatabase
{
    Task<PluginDbAccess> PrepareAsync(string pluginId, string schema, CancellationToken cancellationToken);
}

public interface IPluginDocumentPrinter
{
    /// <summary>
    /// All three take the HTML as raw bytes and a landscape flag. ToPdfAsync returns the PDF bytes,
    /// while the other two return a string.
    /// </summary>
    Task<byte[]> ToPdfAsync(string pluginId, byte[] html, bool landscape, CancellationToken ct);
    Task<string> SavePdfAsync(string pluginId, byte[] html, bool landscape, string suggestedName, CancellationToken ct);
    Task<string> PreviewAsync(string pluginId, byte[] html, bool landscape, string title, CancellationToken ct);
}

public interface IPluginFileDialogs
{
    Task<string> PickFileToOpenAsync(string pluginId, IReadOnlyList<string> extensions, CancellationToken cancellationToken);
    /// <summary>
    /// The save picker gets the total byte count and a single extension, while the open picker gets
    /// a list of allowed extensions.
    /// </summary>
    Task<string> PickFileToSaveAsync(string pluginId, long totalBytes, string extension, string suggestedName, CancellationToken cancellationToken);
}

public interface IPluginFolderPicker
{
    /// <summary>
    /// forWrite tells the picker whether the folder will be written to or only read.
    /// </summary>
    Task<string> PickFolderAsync(string pluginId, bool forWrite, CancellationToken cancellationToken);
}

public interface IPluginHandoff
{
    /// <summary>
    /// Reset is synchronous. Deliver and receive both carry a maxBytes limit and return a
    /// PluginTransfer.
    /// </summary>
    void Reset(string pluginId);
    Task<PluginTransfer> DeliverAsync(string pluginId, string name, string target, long maxBytes, CancellationToken cancellationToken);
    Task<PluginTransfer> ReceiveAsync(string pluginId, string source, string name, long maxBytes, CancellationToken cancellationToken);
}

public interface IPluginKeyProtector
{
    /// <summary>
    /// Both directions work byte array to byte array and take the plugin id with the data.
    /// </summary>
    byte[] Protect(string pluginId, byte[] plain);
    byte[] Unprotect(string pluginId, byte[] blob);
}

public interface IPluginLauncher
{
    Task<PluginLaunch> LaunchAsync(PluginLaunchRequest request, CancellationToken cancellationToken);
}

public interface IPluginNotifier
{
    void Show(string pluginId, string titleCode, int count);
}

public interface IPluginPermissionStore
{
    bool IsGranted(string pluginId, string permission);
    IReadOnlyList<string> Granted(string pluginId);
    void Append(PluginPermissionRecord record);
    IReadOnlyList<PluginPermissionRecord> History(string pluginId);
}

/// <summary>
/// Extends IAsyncDisposable, so a process handle is released with await using or DisposeAsync.
/// ExitCode is nullable.
/// </summary>
public interface IPluginProcess : IAsyncDisposable
{
    int Pid { get; }
    bool HasExited { get; }
    int? ExitCode { get; }
    Task WaitForExitAsync(CancellationToken cancellationToken);
    void Kill();
}

public interface IPluginRuntimeView
{
    string ActiveSession(string pluginId);
    IReadOnlyCollection<string> DeclaredPermissions(string pluginId);
}

public interface IPluginSchemaDatabase
{
    /// <summary>
    /// Returns a string paired with an IDisposable, and disposing that object is left to the
    /// caller.
    /// </summary>
    Task<(string, IDisposable)> AcquireAsync(CancellationToken cancellationToken);
    Task DropAsync(string schema, CancellationToken cancellationToken);
}

public interface IPluginSecretStore
{
    byte[] GetOrCreateKey(string pluginId);
}

public interface IPluginSource
{
    /// <summary>
    /// CatalogAsync and SignatureAsync both return an unnamed tuple of a string and bytes.
    /// DownloadAsync reports progress as a double.
    /// </summary>
    Task<(string, byte[])> CatalogAsync(CancellationToken cancellationToken);
    Task<string> DownloadAsync(PluginCatalogEntry entry, string path, IProgress<double> progress, CancellationToken cancellationToken);
    Task<(string, byte[])> SignatureAsync(PluginCatalogEntry entry, CancellationToken cancellationToken);
}

public interface IUserActionTokens
{
    /// <summary>
    /// Returns a bool for whether the token was accepted for that plugin and operation.
    /// </summary>
    bool Consume(string pluginId, string operation, string token);
}
