using System.Net;
using System.Net.Sockets;
using BraviVo.Core.Plugins;
using BraviVo.Mail;
using MimeKit;
using SmtpStandIn;
using Xunit;

namespace BraviVo.Tests.Mail;

/// <summary>
/// MailKitSender against the stand-in SMTP server (stubs/SmtpStandIn) on loopback, reached through the
/// sender's resolve and ConnectForTests seams; its address, TLS and certificate rules stay as they are.
/// Needs the environment that stubs/SmtpStandIn/make-test-certs.sh prints: SSL_CERT_FILE (system CAs
/// plus the test CA) and BRAVIVO_MAIL_TEST_CA (the test CA's certificate and key).
/// </summary>
public class MailKitSenderTests
{
    private const string Host = "smtp.example.com";
    private const string User = "ali@example.com";
    private const string Password = "Gizli parola 1";
    private static readonly IPAddress Public = IPAddress.Parse("203.0.113.10");
    private static readonly MailMessageRequest Request = new(["muhasebe@example.org"], "Beyanname özeti", "Ekte.", "",
        [new MailAttachment("ozet.pdf", "application/pdf", [1, 2, 3])], User);

    private static MailAccount Account(string security, int port) => new("test", Host, port, security, User, "Ali Veli", User);

    private static TestCertificateAuthority Pki()
    {
        var ca = Environment.GetEnvironmentVariable("BRAVIVO_MAIL_TEST_CA");
        Assert.True(File.Exists(ca) && File.Exists(Environment.GetEnvironmentVariable("SSL_CERT_FILE")),
            "Mail tests need the test CA: run eval \"$(bash stubs/SmtpStandIn/make-test-certs.sh DIR)\" first (sets SSL_CERT_FILE and BRAVIVO_MAIL_TEST_CA).");
        return new TestCertificateAuthority(ca!);
    }

    /// <summary>The name resolves to a private, a public IPv6 and a public IPv4 address; the socket goes to the stand-in.</summary>
    private static MailKitSender Sender(int port, Action<IPAddress>? connected = null) =>
        new((_, _) => Task.FromResult(new[] { IPAddress.Parse("10.1.2.3"), IPAddress.Parse("2001:db8::25"), Public }), TimeSpan.FromSeconds(10))
        {
            ConnectForTests = async (address, _, ct) =>
            {
                connected?.Invoke(address);
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(new IPEndPoint(IPAddress.Loopback, port), ct);
                return socket;
            },
        };

    [Fact]
    public async Task Sends_one_mail_over_starttls_to_the_checked_public_address()
    {
        using var pki = Pki();
        using var server = await StandInSmtpServer.StartAsync(Host, pki.IssueServerCertificate(Host), false, User, Password);
        IPAddress? used = null;

        var outcome = await Sender(server.Port, a => used = a).SendAsync(Account("starttls", 587), Password, Request, CancellationToken.None);

        Assert.Null(outcome.Code);
        Assert.Equal(Public, used);
        var mail = Assert.Single(server.Received);
        Assert.Equal(User, mail.From);
        Assert.Equal(["muhasebe@example.org"], mail.To);
        var mime = MimeMessage.Load(new MemoryStream(mail.Data));
        Assert.Equal(outcome.MessageId, "<" + mime.MessageId + ">");
        Assert.Equal("Beyanname özeti", mime.Subject);
        var file = Assert.IsType<MimePart>(Assert.Single(mime.Attachments));
        Assert.Equal("ozet.pdf", file.FileName);
        using var content = new MemoryStream();
        file.Content.DecodeTo(content);
        Assert.Equal([1, 2, 3], content.ToArray());
    }

    [Fact]
    public async Task Refuses_internal_addresses_wrong_passwords_and_servers_without_tls()
    {
        // Every resolved address is internal: no connection is tried.
        var tried = false;
        var internalOnly = new MailKitSender((_, _) => Task.FromResult(new[]
            { IPAddress.Loopback, IPAddress.IPv6Loopback, IPAddress.Parse("192.168.1.5"), IPAddress.Parse("::ffff:10.0.0.1") }))
        { ConnectForTests = (_, _, _) => { tried = true; throw new SocketException(); } };
        Assert.Equal("EPOSTA_SUNUCU_YOK", (await internalOnly.SendAsync(Account("starttls", 587), Password, Request, default)).Code);
        Assert.False(tried);

        // Implicit TLS, then the server refuses the password.
        using var pki = Pki();
        using (var tls = await StandInSmtpServer.StartAsync(Host, pki.IssueServerCertificate(Host), true, User, Password))
            Assert.Equal("EPOSTA_KIMLIK", (await Sender(tls.Port).SendAsync(Account("ssl", 465), "yanlis", Request, default)).Code);

        // A server that offers no STARTTLS never gets the credentials or the message.
        using var plain = await StandInSmtpServer.StartAsync(Host, null, false, User, Password);
        Assert.Equal("EPOSTA_TLS", (await Sender(plain.Port).SendAsync(Account("starttls", 587), Password, Request, default)).Code);
        Assert.Empty(plain.Received);
    }
}
