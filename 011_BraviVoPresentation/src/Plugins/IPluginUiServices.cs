/*
 * Declares shell operations a plugin page can ask for; the first six must be implemented, while
 * the four default members do nothing or return false unless an implementing class supplies its
 * own.
 */
namespace BraviVo.Presentation.Plugins;

/// <summary>Eklenti sayfasının köprü üzerinden istediği kabuk işleri.</summary>
public interface IPluginUiServices
{
	void Notify(string pluginId, string code, int count);
	bool Navigate(string pluginId, string menuId);
	bool OpenOfficial(string pluginId, string addressId);
	void OpenHelp(string pluginId);
	bool IsForeground(string pluginId);
	bool IsRunning(string pluginId);

	public void DirtyChanged(string pluginId, bool dirty)
	{
	}

	public bool OpenDocument(string pluginId, string document, string? section) => false;

	public bool OpenExternal(string pluginId, string url) => false;

	public void ExternalLinkOff(string pluginId)
	{
	}
}
