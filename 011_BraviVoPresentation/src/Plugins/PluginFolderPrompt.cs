namespace BraviVo.Presentation.Plugins;

/// <summary>
/// The folder picker with one acknowledgement on top: a plugin that writes needs the user to confirm
/// that the chosen folder may receive new files.
/// </summary>
public static class PluginFolderPrompt
{
    /// <summary>
    /// Returns the chosen folder, or null when the picker is cancelled or a write confirmation is
    /// declined.
    /// </summary>
    public static string? Ask(IUserDialogs dialogs, string pluginName, bool forWrite, Func<string, string?> pick)
    {
        var picked = pick(PluginTexts.FolderTitle(pluginName, forWrite));
        // Read-only use skips the confirmation; the write question is asked only after a folder is
        // actually picked.
        if (picked is null || !forWrite) return picked;
        return dialogs.Confirm(PluginTexts.FolderWriteConfirmTitle(pluginName),
            "Uygulama seçtiğiniz klasöre yeni dosyalar yazabilecek. Var olan dosyaları değiştirmez.",
            "Yazmaya izin ver") == DialogResultKind.Confirm
            ? picked
            : null;
    }
}
