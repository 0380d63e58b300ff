using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using BraviVo.Core;

namespace BraviVo.Windows;

/// <summary>
/// Fetches small signed files and packages over https from an allow-listed host, without following
/// redirects. Every failure is a code that starts with the caller's message tag.
/// </summary>
public sealed class ReleaseDownloader : IDisposable
{
    private readonly HttpClient _client;
    private readonly IReadOnlySet<string> _allowedHosts;
    private readonly string _tag;

    public ReleaseDownloader(string version, IReadOnlySet<string> allowedHosts, string messageTag = "UPDATE",
        HttpMessageHandler? handler = null)
    {
        _client = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }, handler is null)
        {
            Timeout = TimeSpan.FromMinutes(10),
        };
        _client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(AppIdentity.Active.UserAgentProduct, version));
        _allowedHosts = allowedHosts;
        _tag = messageTag;
    }

    /// <summary>The whole body, or a code when it can't be had or is larger than maxBytes.</summary>
    public async Task<(string? Code, byte[]? Body)> GetAsync(string url, int maxBytes, CancellationToken cancellationToken)
    {
        if (Refused(url) is { } refused) return (refused, null);
        try
        {
            using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode) return (Http(response), null);
            if (response.Content.Headers.ContentLength > maxBytes) return (_tag + "_SIZE_MISMATCH", null);
            // The client's timeout ends once the headers are in, so the body gets one of its own.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            idle.CancelAfter(_client.Timeout);
            var body = await response.Content.ReadAsByteArrayAsync(idle.Token);
            return body.Length > maxBytes ? (_tag + "_SIZE_MISMATCH", null) : (null, body);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (_tag + "_NETWORK_TIMEOUT", null);
        }
        catch (HttpRequestException)
        {
            return (_tag + "_NETWORK_FAILED", null);
        }
    }

    /// <summary>Writes the file to path; it must have exactly this size and lower-case SHA-256.</summary>
    public async Task<string?> DownloadAsync(string url, string path, long size, string sha256,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (Refused(url) is { } refused) return refused;
        try
        {
            using var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode) return Http(response);
            if (response.Content.Headers.ContentLength is { } length && length != size) return _tag + "_SIZE_MISMATCH";
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[81920];
                long total = 0;
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                while (true)
                {
                    // Each read restarts the client's timeout, so only a stalled body times out.
                    idle.CancelAfter(_client.Timeout);
                    var read = await input.ReadAsync(buffer, idle.Token);
                    if (read <= 0) break;
                    total += read;
                    if (total > size) return _tag + "_SIZE_MISMATCH";
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    progress?.Report((double)total / size);
                }
                if (total != size) return _tag + "_SIZE_MISMATCH";
            }
            return Convert.ToHexStringLower(hash.GetHashAndReset()) == sha256 ? null : _tag + "_HASH_MISMATCH";
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return _tag + "_NETWORK_TIMEOUT";
        }
        catch (HttpRequestException)
        {
            return _tag + "_NETWORK_FAILED";
        }
    }

    private string? Refused(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            && _allowedHosts.Contains(uri.Host) ? null : "RELEASE_URL_NOT_PINNED";

    private string Http(HttpResponseMessage response) =>
        _tag + "_HTTP_" + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);

    public void Dispose() => _client.Dispose();
}
