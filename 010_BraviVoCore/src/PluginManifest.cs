namespace BraviVo.Core;

/// <summary>Eklentinin kendi tarif dosyası (eklenti.json).</summary>
public sealed record PluginManifest(
    string Id,
    string Name,
    string Summary,
    string Version,
    string MinPusula,
    int Api,
    PluginRuntime Runtime,
    PluginData Data,
    IReadOnlyList<PluginDependency> Dependencies,
    IReadOnlyList<PluginPermission> Permissions,
    PluginEntries Entries,
    PluginLifecycle Lifecycle,
    PluginLegal Legal,
    bool Trial);
