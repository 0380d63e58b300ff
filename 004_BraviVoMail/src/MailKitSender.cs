/*
 * Submits one message over SMTP and turns each failure into a short error code. SendAsync
 * validates the account, resolves the host, keeps only addresses MailNetworkPolicy passes, prefers
 * IPv4 and builds the MIME message. It then opens its own TCP socket and hands it to a MailKit
 * SmtpClient for TLS, authentication and sending. Two local flags record whether authentication is
 * under way and whether message bytes have started to flow, and Classify reads them to pick the
 * code.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.IO;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using BraviVo.Core.Plugins;
using MimeKit;
using MimeKit.Utils;

namespace BraviVo.Mail;

/// <summary>Single-message SMTP submission.</summary>
public sealed class MailKitSender : IPluginMailSender
{
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Server mechanisms outside this set are removed before authenticating, so only these two can
    /// be tried.
    /// </summary>
    internal static readonly IReadOnlySet<string> AllowedMechanisms = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "PLAIN", "LOGIN" };
    private readonly Func<string, CancellationToken, Task<IPAddress[]>>? _resolve;
    private readonly TimeSpan? _timeout;
    public MailKitSender(Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null, TimeSpan? timeout = null) { _resolve = resolve; _timeout = timeout; }
    internal Func<IPAddress, int, CancellationToken, Task<Socket>>? ConnectForTests { get; init; }

    /// <summary>SMTP failure taxonomy. Authentication is separated from connection/TLS.</summary>
    public async Task<PluginMailOutcome> SendAsync(MailAccount account, string password, MailMessageRequest message, CancellationToken cancellationToken)
    {
        if (!MailAccountRules.IsValid(account) || !MailAccountRules.IsPassword(password)) return new("EPOSTA_BAGLANTI");
        IPAddress[] addresses;
        try
        {
            // An IP literal skips DNS; otherwise the injected resolver or
            // Dns.GetHostAddressesAsync runs, and its socket or argument errors map to
            // EPOSTA_SUNUCU_YOK.
            addresses = IPAddress.TryParse(account.Host, out var literal) ? [literal]
                : await (_resolve ?? Dns.GetHostAddressesAsync)(account.Host, cancellationToken);
        }
        catch (Exception e) when (e is SocketException or ArgumentException) { return new("EPOSTA_SUNUCU_YOK"); }
        var address = addresses.Where(a => !MailNetworkPolicy.IsPrivate(a)).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault();
        if (address is null) return new("EPOSTA_SUNUCU_YOK");
        MimeMessage mime;
        try { mime = Build(account, message); }
        catch (Exception e) when (e is ParseException or ArgumentException or FormatException) { return new("EPOSTA_ALICI"); }
        var dataStarted = false;
        var authenticating = false;
        try
        {
            // The socket goes to the address that passed the policy, while account.Host is still
            // passed below so TLS checks the certificate against the name.
            var socket = await (ConnectForTests ?? ConnectAsync)(address, account.Port, cancellationToken);
            using var client = CreateClient(_timeout ?? CommandTimeout);
            await client.ConnectAsync(socket, account.Host, account.Port, Options(account.Security), cancellationToken);
            if (!client.IsSecure) return new("EPOSTA_TLS");
            client.AuthenticationMechanisms.RemoveWhere(m => !AllowedMechanisms.Contains(m));
            // The flag brackets AuthenticateAsync only, so Classify can tell a
            // NotSupportedException raised there from one raised while setting up TLS.
            authenticating = true;
            await client.AuthenticateAsync(account.Username!, password, cancellationToken);
            authenticating = false;
            await client.SendAsync(mime, cancellationToken, new Progress(() => dataStarted = true));
            // Disconnect errors are ignored because the server has already accepted the message.
            try { await client.DisconnectAsync(true, cancellationToken); } catch (Exception e) when (e is IOException or MailKit.ProtocolException or SocketException or TimeoutException) { }
            // MimeKit keeps MessageId without angle brackets, so they are added for the returned
            // id.
            return new((string?)null, "<" + mime.MessageId + ">");
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (Exception e) { return new(Classify(e, dataStarted, authenticating)); }
    }

    /// <summary>Opens a TCP connection to the chosen address with an explicit connect deadline.</summary>
    private static async Task<Socket> ConnectAsync(IPAddress address, int port, CancellationToken cancellationToken)
    {
        var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(ConnectTimeout);
        // The linked source fires on the caller's token or after ConnectTimeout; only the latter
        // becomes TimeoutException, which Classify reports as EPOSTA_BAGLANTI. The socket is
        // disposed on every failure path.
        try { await socket.ConnectAsync(new IPEndPoint(address, port), limit.Token); return socket; }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { socket.Dispose(); throw new TimeoutException(); }
        catch { socket.Dispose(); throw; }
    }

    internal static SmtpClient CreateClient(TimeSpan commandTimeout)
    {
        // Timeout is in milliseconds, so the 30 second default becomes 30000.
        var client = new SmtpClient { CheckCertificateRevocation = true, SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13, Timeout = (int)commandTimeout.TotalMilliseconds };
        return client;
    }

    /// <summary>
    /// Any other value throws ArgumentException, which SendAsync's general catch reports as
    /// EPOSTA_BAGLANTI.
    /// </summary>
    internal static SecureSocketOptions Options(string security) => security switch
    {
        "ssl" => SecureSocketOptions.SslOnConnect,
        "starttls" => SecureSocketOptions.StartTls,
        _ => throw new ArgumentException("EPOSTA_GUVENLIK", nameof(security)),
    };

    internal static MimeMessage Build(MailAccount account, MailMessageRequest request)
    {
        var mime = new MimeMessage();
        mime.From.Add(new MailboxAddress(MailAddressRules.Clean(account.SenderName), account.FromAddress));
        foreach (var recipient in request.To) mime.To.Add(MailboxAddress.Parse(recipient));
        if (request.ReplyTo is not null) mime.ReplyTo.Add(MailboxAddress.Parse(request.ReplyTo));
        mime.Subject = MailAddressRules.Clean(request.Subject);
        mime.MessageId = MimeUtils.GenerateMessageId(account.FromAddress[(account.FromAddress.IndexOf('@') + 1)..]);
        var body = new BodyBuilder();
        if (request.Text.Length > 0) body.TextBody = request.Text;
        if (request.Html.Length > 0) body.HtmlBody = request.Html;
        foreach (var attachment in request.Attachments)
            body.Attachments.Add(MailAddressRules.Clean(attachment.Name), attachment.Data, ContentType.Parse(attachment.ContentType));
        mime.Body = body.ToMessageBody();
        return mime;
    }

    /// <summary>
    /// Arms are tried in order, so a MailKit AuthenticationException counts as credentials before
    /// the TLS arm, and a rejected sender or recipient stays EPOSTA_ALICI even after data started.
    /// Any other error once bytes have flowed is EPOSTA_BELIRSIZ, since delivery can no longer be
    /// ruled out: an IOException mid-upload gives BELIRSIZ, the same error before data gives
    /// BAGLANTI.
    /// </summary>
    internal static string Classify(Exception e, bool dataStarted, bool authenticating = false) => e switch
    {
        MailKit.Security.AuthenticationException => "EPOSTA_KIMLIK", // MailKit mechanisms are an allow-list; PLAIN/LOGIN are password exchange, not TLS.
        NotSupportedException when authenticating => "EPOSTA_KIMLIK",
        NotSupportedException or MailKit.Security.SslHandshakeException or System.Security.Authentication.AuthenticationException => "EPOSTA_TLS",
        SmtpCommandException { ErrorCode: SmtpErrorCode.MessageNotAccepted or SmtpErrorCode.SenderNotAccepted or SmtpErrorCode.RecipientNotAccepted } => "EPOSTA_ALICI",
        SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData } when !dataStarted => "EPOSTA_SUNUCU_YOK",
        _ when dataStarted => "EPOSTA_BELIRSIZ",
        _ => "EPOSTA_BAGLANTI",
    };

    private sealed class Progress(Action started) : ITransferProgress
    {
        /// <summary>
        /// Only a positive byte count marks data as started; both overloads set it, whether or not
        /// MailKit reports a total size.
        /// </summary>
        public void Report(long bytesTransferred, long totalSize) { if (bytesTransferred > 0) started(); }
        public void Report(long bytesTransferred) { if (bytesTransferred > 0) started(); }
    }
}
