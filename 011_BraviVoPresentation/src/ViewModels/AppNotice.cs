/*
 * Record for one app notice; its display text is built from the app name and count.
 */
namespace BraviVo.Presentation.ViewModels;

public sealed record AppNotice(string PluginId, string AppName, string Code, int Count) {
	public string Text => PluginTexts.NoticeLine(AppName, Count);
}
