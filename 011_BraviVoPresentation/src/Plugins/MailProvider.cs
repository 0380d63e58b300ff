/*
 * Immutable record holding one mail provider's server host, port, security mode, matching domains
 * and app-password page.
 */
namespace BraviVo.Presentation.Plugins;

public sealed record MailProvider(
    string Id,
    string Name,
    string Host,
    int Port,
    string Security,
    System.Collections.Generic.IReadOnlyList<string> Domains,
    string AppPasswordPage);
