/*
 * Shows modal WPF windows for a cetele import choice and for plugin consent and removal. Each
 * window is owned by the active visible window, falling back to the main window, or is centred on
 * screen when no visible owner exists. Its result is read only after ShowDialog returns. Nothing
 * here marshals to the dispatcher, so the calls must be made on the UI thread that WPF windows
 * require.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BraviVo.Desktop.Plugins;
using BraviVo.Core.Cetele;
using BraviVo.Core.Plugins;
using BraviVo.Presentation;
using BraviVo.Presentation.Plugins;

namespace BraviVo.Desktop.Services;

/// <summary>
/// When notice is null, the import dialog receives no notice callback.
/// </summary>
internal sealed class WpfCeteleImportPrompt(Func<(string Title, string Message)>? notice = null) : ICeteleImportPrompt
{
    public CeteleImportChoice? Ask()
    {
        var owner = Application.Current?.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive && w.IsVisible)
                    ?? Application.Current?.MainWindow;
        // Declared before the lambda so the closure captures the variable, and by the time the
        // dialog invokes the notice, it holds the import dialog, which then owns the notice
        // window.
        CeteleImportDialog? dialog = null;
        System.Action? showNotice = notice is null
            ? null
            : () =>
            {
                var noticeText = notice();
                // The cast gives both operands of ?? a common type, and a hidden or absent window
                // leaves the notice unowned.
                var dialogOwner = dialog ?? (object?)owner;
                new ConfirmDialog(noticeText.Title, noticeText.Message,
                    null, null, DialogKind.Notice, null, null, null, null)
                {
                    Owner = dialogOwner is Window window && window.IsVisible ? window : null,
                }.ShowDialog();
            };
        dialog = new BraviVo.Desktop.Plugins.CeteleImportDialog(showNotice)
        {
            Owner = owner is { IsVisible: true } ? owner : null,
        };
        if (dialog.Owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.ShowDialog();
        // Choice is read after the modal dialog closes and is returned as is, including null.
        return dialog.Choice;
    }

    /// <summary>
    /// True only when the destructive-looking choice to start empty is confirmed, and any other
    /// result counts as not confirmed.
    /// </summary>
    public bool ConfirmEmpty() =>
        new WpfDialogs().Confirm("Boş başlansın mı?",
            "Boş başlarsanız eski veriler sonradan otomatik alınmaz.", "Boş başla") == DialogResultKind.Confirm;
}

/// Pusula's own consent and removal windows. A plugin never creates or renders
/// these windows; declining returns nothing.
internal sealed class WpfPluginDialogs : IPluginDialogs
{
    private static Window? Owner => Application.Current?.Windows.OfType<Window>()
                                        .FirstOrDefault(w => w.IsActive && w.IsVisible)
                                    ?? Application.Current?.MainWindow;

    public IReadOnlySet<string>? AskConsent(PluginConsentViewModel consent)
    {
        var owner = Owner;
        var dialog = new PluginConsentDialog(consent) { Owner = owner is { IsVisible: true } ? owner : null };
        if (dialog.Owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dialog.ShowDialog();
        // Granted() is computed only on confirmation, so null (declined) stays distinct from an
        // empty granted set.
        return dialog.Confirmed ? consent.Granted() : null;
    }

    public PluginRemovalChoices? AskRemoval(PluginRemovalViewModel removal)
    {
        var owner = Owner;
        var dialog = new PluginRemovalDialog(removal) { Owner = owner is { IsVisible: true } ? owner : null };
        if (dialog.Owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dialog.ShowDialog();
        // As with consent, the removal choices are collected only when the dialog was confirmed,
        // and otherwise null is returned.
        return dialog.Confirmed ? removal.Choices() : null;
    }
}
