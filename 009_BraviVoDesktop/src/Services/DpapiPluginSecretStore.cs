using System.Security.Cryptography;
using System.Text;
using BraviVo.Core.Plugins;

namespace BraviVo.Desktop.Services;

/// <summary>
/// Each plugin's 32-byte key, kept in a file under the plugin root and sealed with the current
/// user's DPAPI key; the plugin id is the entropy, so a blob opens only for its own plugin.
/// </summary>
internal sealed class DpapiPluginSecretStore : IPluginSecretStore, IPluginKeyProtector
{
    private readonly FilePluginSecretStore _files;

    public DpapiPluginSecretStore(string root) => _files = new(root, this);

    public byte[]? GetOrCreateKey(string pluginId) => _files.GetOrCreateKey(pluginId);

    public byte[] Protect(string pluginId, byte[] plain) =>
        ProtectedData.Protect(plain, Entropy(pluginId), DataProtectionScope.CurrentUser);

    public byte[] Unprotect(string pluginId, byte[] blob) =>
        ProtectedData.Unprotect(blob, Entropy(pluginId), DataProtectionScope.CurrentUser);

    private static byte[] Entropy(string pluginId) => Encoding.UTF8.GetBytes("BraviVo.Pusula.eklenti:" + pluginId);
}
