// Stand-in SMTP server for the mail tests; not part of the product. It wraps the SmtpServer
// package on 127.0.0.1 (ephemeral port): EHLO with STARTTLS (or implicit TLS) and AUTH PLAIN LOGIN,
// then MAIL FROM, RCPT TO, DATA and QUIT. Accepted messages are kept in Received.
using System.Buffers;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpStandIn;

/// <summary>One accepted message: the envelope and the raw RFC 5322 bytes.</summary>
public sealed record ReceivedMail(string From, IReadOnlyList<string> To, byte[] Data);

public sealed class StandInSmtpServer : IDisposable
{
    private readonly SmtpServer.SmtpServer _server;
    private readonly CancellationTokenSource _stop = new();
    public ConcurrentQueue<ReceivedMail> Received { get; } = new();
    public int Port { get; private set; }

    private StandInSmtpServer(SmtpServer.SmtpServer server) => _server = server;

    /// <summary>Starts listening. Without a certificate the server offers no TLS at all.</summary>
    public static async Task<StandInSmtpServer> StartAsync(string serverName, X509Certificate2? certificate, bool implicitTls, string user, string password)
    {
        var options = new SmtpServerOptionsBuilder().ServerName(serverName).Endpoint(e =>
        {
            e.Endpoint(new IPEndPoint(IPAddress.Loopback, 0)).IsSecure(implicitTls)
                .AuthenticationRequired(true).AllowUnsecureAuthentication(false)
                .SupportedSslProtocols(SslProtocols.Tls12 | SslProtocols.Tls13);
            if (certificate is not null) e.Certificate(certificate);
        }).Build();
        var listeners = new EndpointListenerFactory();
        var started = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        listeners.EndpointStarted += (_, a) => started.TrySetResult(((IPEndPoint)a.LocalEndPoint).Port);
        var services = new ServiceProvider();
        services.Add(listeners);
        services.Add(new DelegatingUserAuthenticator((u, p) => u == user && p == password));
        var standIn = new StandInSmtpServer(new SmtpServer.SmtpServer(options, services));
        services.Add(new Store(standIn.Received));
        _ = standIn._server.StartAsync(standIn._stop.Token);
        standIn.Port = await started.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return standIn;
    }

    public void Dispose() { _stop.Cancel(); _server.Shutdown(); }

    private sealed class Store(ConcurrentQueue<ReceivedMail> received) : MessageStore
    {
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            received.Enqueue(new(transaction.From.AsAddress(), transaction.To.Select(m => m.AsAddress()).ToList(), buffer.ToArray()));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }
}
