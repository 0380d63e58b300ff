namespace BraviVo.Core.Plugins;

/// <summary>The plugin's own connection to the Kasa database: its socket dir,
/// port, database and role, plus the password resolved from the operator's own
/// secrets store and never from the manifest. This object holds the password.</summary>
public sealed record PluginDbAccess(
    string SocketDirectory, int Port, string Database, string Role, string Password);
