namespace BraviVo.Desktop.Plugins;

/// <summary>Where a plugin view sits: its page tab or a document window.</summary>
public enum PluginViewRole
{
    Page,
    Document,
}
