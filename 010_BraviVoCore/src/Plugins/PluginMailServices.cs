/*
 * Contracts for plugin mail: an account store with a current and a pending account, secret
 * protection, an outbox that hands out data, user prompts and the sender. The sender gets the
 * account and the password separately from the message.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVo.Core.Plugins;

public interface IMailAccountStore
{
    MailAccount Account { get; }
    MailAccount Pending { get; }
    string Password();
    /// <summary>
    /// fromPending defaults to false, so a plain Save call passes false. The method returns a
    /// string.
    /// </summary>
    string Save(MailAccount account, string newPassword, bool fromPending = false);
    bool Delete();
    bool SavePending(MailAccount account, string password);
}

public interface IMailSecretProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] blob);
}

public interface IPluginMailOutbox
{
    /// <summary>
    /// Data is nullable, so callers check it together with Result before using it.
    /// </summary>
    Task<(PluginTransfer Result, byte[]? Data)> TakeAsync(string pluginId, string name, long maxBytes, CancellationToken cancellationToken);
}

public interface IPluginMailPrompt
{
    Task<bool> ConfirmSendAsync(string pluginId, IReadOnlyList<string> recipients, string subject, IReadOnlyList<string> attachmentNames, CancellationToken cancellationToken);
    Task<bool> ConfirmBulkAsync(string pluginId, IReadOnlyList<string> recipients, CancellationToken cancellationToken);
    Task<bool> EditAccountAsync(string pluginId, CancellationToken cancellationToken);
    Task<bool> ConfirmDeleteAccountAsync(string pluginId, CancellationToken cancellationToken);
}

public interface IPluginMailSender
{
    Task<PluginMailOutcome> SendAsync(MailAccount account, string password, MailMessageRequest message, CancellationToken cancellationToken);
}
