// Stand-in test PKI for the mail tests; not part of the product. It issues a server certificate
// from the throwaway CA that make-test-certs.sh made, with a CRL distribution point that it serves
// itself on 127.0.0.1 (ephemeral port), so a client that checks revocation gets a real answer.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SmtpStandIn;

public sealed class TestCertificateAuthority : IDisposable
{
    private readonly TcpListener _crlListener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _ca;
    private readonly byte[] _crl;

    /// <param name="caPemPath">CA certificate and private key in one PEM file.</param>
    public TestCertificateAuthority(string caPemPath)
    {
        _ca = X509Certificate2.CreateFromPemFile(caPemPath);
        _crl = new CertificateRevocationListBuilder().Build(_ca, 1, DateTimeOffset.UtcNow.AddDays(1), HashAlgorithmName.SHA256, thisUpdate: _ca.NotBefore);
        _crlListener.Start();
        _ = ServeCrlAsync();
    }

    /// <summary>A server certificate for <paramref name="host"/>, with its private key.</summary>
    public X509Certificate2 IssueServerCertificate(string host)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(_ca, true, false));
        var port = ((IPEndPoint)_crlListener.LocalEndpoint).Port;
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension([$"http://127.0.0.1:{port}/ca.crl"]));
        using var issued = request.Create(_ca, _ca.NotBefore, DateTimeOffset.UtcNow.AddDays(1), RandomNumberGenerator.GetBytes(12));
        return issued.CopyWithPrivateKey(key);
    }

    /// <summary>Answers every HTTP request with the CA's (empty) CRL.</summary>
    private async Task ServeCrlAsync()
    {
        try
        {
            while (true)
            {
                using var client = await _crlListener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                var buffer = new byte[4096];
                var read = 0;
                while (read < buffer.Length && !System.Text.Encoding.ASCII.GetString(buffer, 0, read).Contains("\r\n\r\n"))
                {
                    var n = await stream.ReadAsync(buffer.AsMemory(read));
                    if (n == 0) break;
                    read += n;
                }
                var head = $"HTTP/1.1 200 OK\r\nContent-Type: application/pkix-crl\r\nContent-Length: {_crl.Length}\r\nConnection: close\r\n\r\n";
                await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(_crl);
            }
        }
        catch (Exception e) when (e is ObjectDisposedException or SocketException) { }
    }

    public void Dispose() { _crlListener.Stop(); _ca.Dispose(); }
}
