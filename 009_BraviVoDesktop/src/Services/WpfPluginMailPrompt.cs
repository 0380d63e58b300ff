/*
 * Shows the plugin mail prompts: confirming a send, confirming a bulk send, editing the mail
 * account, and confirming its deletion. Every prompt is marshaled onto the WPF dispatcher through
 * OnUi, and with no running application the answer is false, which callers receive as declined or
 * not saved. Windows are parented through the shared ShowDialog helper, and the answer is read
 * from each dialog's own property after it closes.
 */
using System.Windows;
using BraviVo.Core.Plugins;
using BraviVo.Desktop.Plugins;
using BraviVo.Presentation;

namespace BraviVo.Desktop.Services;

/// Pusula's own confirmation, edit, and test-connection windows. A plugin never
/// creates or renders any of these.
internal sealed class WpfPluginMailPrompt(
    Func<string?, string> pluginName,
    IMailAccountStore store,
    IPluginMailSender sender,
    Func<MailAccount, MailMessageRequest> testMessage) : IPluginMailPrompt
{
    private static Window? Owner => Application.Current?.Windows.OfType<Window>()
                                        .FirstOrDefault(w => w.IsActive && w.IsVisible)
                                    ?? Application.Current?.MainWindow;

    /// <summary>
    /// False is the fallback when there is no dispatcher, matching a declined prompt.
    /// </summary>
    private static Task<bool> OnUi(Func<bool> show)
    {
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null ? Task.FromResult(false) : dispatcher.InvokeAsync(show).Task;
    }

    /// <summary>
    /// The returned true carries no information, so callers take the answer from the dialog's own
    /// Confirmed or Saved flag instead.
    /// </summary>
    private static bool ShowDialog(Window dialog)
    {
        var owner = Owner;
        dialog.Owner = owner is { IsVisible: true } ? owner : null;
        if (dialog.Owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        dialog.ShowDialog();
        return true;
    }

    public Task<bool> ConfirmSendAsync(string? pluginId, IReadOnlyList<string> recipients, string subject,
        IReadOnlyList<string> attachmentNames, CancellationToken cancellationToken) =>
        OnUi(() =>
        {
            // pluginName receives the nullable plugin id as is, so it decides the label for a null
            // id.
            var dialog = PluginMailPrompt.ForSend(pluginName(pluginId), recipients, subject, attachmentNames);
            ShowDialog(dialog);
            return dialog.Confirmed;
        });

    public Task<bool> ConfirmBulkAsync(string? pluginId, IReadOnlyList<string> recipients,
        CancellationToken cancellationToken) =>
        OnUi(() =>
        {
            // The bulk prompt is built from the display name and recipients only, without a
            // subject or attachments.
            var dialog = PluginMailPrompt.ForBulk(pluginName(pluginId), recipients);
            ShowDialog(dialog);
            return dialog.Confirmed;
        });

    public Task<bool> EditAccountAsync(string? pluginId, CancellationToken cancellationToken) =>
        OnUi(() =>
        {
            // The dialog is given the account store, the sender and the test-message factory, so
            // saving and connection testing happen inside it, and only its Saved flag is returned.
            var dialog = new PluginMailAccountDialog(store, sender, testMessage);
            ShowDialog(dialog);
            return dialog.Saved;
        });

    /// <summary>
    /// Uses the destructive confirmation style, and true results only from an explicit Confirm.
    /// </summary>
    public Task<bool> ConfirmDeleteAccountAsync(string? pluginId, CancellationToken cancellationToken) =>
        OnUi(() => new WpfDialogs().ConfirmDestructive("E-posta hesabı silinsin mi?",
            "Pusula'daki e-posta hesabı ve kayıtlı uygulama şifresi silinir. " +
            "Bu hesabı kullanan bütün uygulamalar e-posta gönderemez.", "Hesabı sil") == DialogResultKind.Confirm);
}
