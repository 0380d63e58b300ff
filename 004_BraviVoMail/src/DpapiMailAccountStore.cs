/*
 * Stores the mail account, pending account and password through FileMailAccountStore, with secrets
 * sealed by DPAPI for the current Windows user and the fixed Entropy; every member forwards to it.
 */
using BraviVo.Core.Plugins;

namespace BraviVo.Mail;

/// <summary>Windows current-user DPAPI store for the scoped mail configuration.</summary>
public sealed class DpapiMailAccountStore : IMailAccountStore
{
    /// <summary>
    /// Data protected under one entropy value cannot be unprotected under another.
    /// </summary>
    public const string Entropy = "BraviVo-Pusula-Eposta-v1";
    private readonly FileMailAccountStore _files;
    public DpapiMailAccountStore(string root) => _files = new(root, new DpapiMailProtector(Entropy));
    public MailAccount? Account => _files.Account;
    public MailAccount? Pending => _files.Pending;
    public string? Password() => _files.Password();
    public string Save(MailAccount account, string? newPassword, bool fromPending = false) => _files.Save(account, newPassword, fromPending);
    public bool Delete() => _files.Delete();
    public bool SavePending(MailAccount account, string password) => _files.SavePending(account, password);
}
