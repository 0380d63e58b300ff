namespace BraviVo.Core.Plugins;

/// <summary>Denetlenmis e-posta istegi.</summary>
public sealed record MailMessageRequest(
    IReadOnlyList<string> To,
    string Subject,
    string Text,
    string Html,
    IReadOnlyList<MailAttachment> Attachments,
    string ReplyTo);
