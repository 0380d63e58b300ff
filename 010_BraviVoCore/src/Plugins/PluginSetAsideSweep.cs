namespace BraviVo.Core.Plugins;

/// <summary>
/// What a sweep of set-aside folders did: how many folders it deleted and
/// how many it had to leave.
/// </summary>
public readonly record struct PluginSetAsideSweep(int Deleted, int Left);

/// <summary>
/// One outgoing mail account as the user saved it.
/// </summary>
public sealed record MailAccount(string Provider, string Host, int Port,
    string Security, string Username, string SenderName, string SenderAddress,
    string Source = "pusula")
{
    /// <summary>
    /// The address shown as the sender: the one the user chose, falling
    /// back to the account itself when none has been written or it is not
    /// a valid one.
    /// </summary>
    public string FromAddress =>
        MailAddressRules.IsValid(SenderAddress) ? SenderAddress : Username;

    /// <summary>
    /// One outgoing server, told from another by where it is, as whom and by
    /// what route it is reached. The sender's name and address do not take
    /// part.
    /// </summary>
    public static bool SameEndpoint(MailAccount a, MailAccount b) =>
        string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
        && a.Port == b.Port
        && string.Equals(a.Username, b.Username, StringComparison.OrdinalIgnoreCase)
        // The route the account is reached by.
        && a.Security == b.Security;
}

/// <summary>
/// One named file held for sending.
/// </summary>
public sealed record MailAttachment(string Name, string ContentType, byte[] Data);
