/*
 * Immutable record holding a plugin manifest, its hash string and two directory paths.
 */
namespace BraviVo.Core.Plugins;

public sealed record PluginInstallation(PluginManifest Manifest, string ManifestSha256,
    string CodeDirectory, string DataDirectory);
