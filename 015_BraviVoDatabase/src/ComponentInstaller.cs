/*
 * Downloads component packages over HTTP and manages per-version directories under a root folder,
 * where a directory counts as installed once it holds a "KURULDU" marker file. SendAsync issues
 * each GET, follows redirects by hand and checks every hop against the profile's allowed hosts.
 * GetSmallAsync reads a size-capped body into memory, while DownloadAsync writes into a part file
 * that it resumes with Range requests until the file reaches the expected size. Both retry
 * transient failures with delays from _retryDelay, and CleanUp removes leftover "*.gecici"
 * directories and unmarked version directories. The owned HttpClient lives until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using BraviVo.Core;

namespace BraviVo.Database;

public sealed partial class ComponentInstaller : IDisposable
{
    /// <summary>
    /// A failure on attempts 0 to 2 is retried and a failure on attempt 3 ends the loop, so one
    /// call makes at most four tries.
    /// </summary>
    public const int MaxRetries = 3;

    /// <summary>
    /// Each read gets a fresh 30-second limit. A stalled read ends in OperationCanceledException,
    /// which IsTransient treats as retryable while the caller's token is not cancelled.
    /// </summary>
    private static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);

    private readonly string _root;
    private readonly ComponentState _state;
    private readonly string _pusulaVersion;
    private readonly int _supportedSchema;
    private readonly HttpClient _client;
    private readonly Func<DateTimeOffset> _now;
    private readonly IReadOnlyDictionary<string, UpdateSigningKey>? _keys;
    private readonly Func<string, long> _freeBytes;
    private readonly Func<int, TimeSpan> _retryDelay;
    private readonly ComponentProfile _profile;

    public ComponentInstaller(
        string root,
        ComponentState state,
        string pusulaVersion,
        int supportedSchema,
        HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? now = null,
        IReadOnlyDictionary<string, UpdateSigningKey>? keys = null,
        Func<string, long>? freeBytes = null,
        Func<int, TimeSpan>? retryDelay = null,
        ComponentProfile? profile = null)
    {
        _profile = profile ?? ComponentProfile.Database;
        // Resolved once so VersionDirectory and the directory scans in CleanUp work with absolute
        // paths.
        _root = Path.GetFullPath(root);
        _state = state;
        _pusulaVersion = pusulaVersion;
        _supportedSchema = supportedSchema;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _keys = keys;
        // The default probe reports free space on the drive that holds the given path's root.
        _freeBytes = freeBytes ?? (path => new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace);
        // The default backoff is called with attempt + 1, so the three retries wait 1, 2 and 4
        // seconds.
        _retryDelay = retryDelay ?? (attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt - 1)));

        // Redirects are off so SendAsync can vet each hop itself. With decompression off, the
        // bytes read are the bytes sent, so counts can be compared with Content-Length and the
        // expected size.
        var handler2 = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None,
            ConnectTimeout = TimeSpan.FromSeconds(15),
        };
        // The client-wide timeout is disabled because time limits come from per-request and
        // per-read linked tokens.
        _client = new HttpClient(handler2, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };
        // The User-Agent carries the active app identity's product name with pusulaVersion as its
        // version.
        _client.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue(AppIdentity.Active.UserAgentProduct, pusulaVersion));
    }

    public string VersionDirectory(string version) => Path.Combine(_root, version);

    /// <summary>
    /// Only checks that the marker exists. MarkerMatches compares its contents with a manifest.
    /// </summary>
    public static bool IsInstalled(string versionDirectory) =>
        File.Exists(Path.Combine(versionDirectory, "KURULDU"));

    /// <summary>
    /// Null when state records no installed version or when that version's directory lacks the
    /// marker.
    /// </summary>
    public string? ActiveDirectory
    {
        get
        {
            var installed = _state.Installed;
            return installed != null && IsInstalled(VersionDirectory(installed.Version))
                ? VersionDirectory(installed.Version)
                : null;
        }
    }

    /// <summary>
    /// A failure result carries only the error code; every other field is null or false.
    /// </summary>
    private ComponentInstallResult Fail(string code) =>
        new(false, code, null, null, false, null, null);

    /// <summary>
    /// A match requires "paketSha256" to equal manifest.Sha256 and "sira" to equal
    /// manifest.Sequence. Any read, parse or type error yields false, so an unreadable marker
    /// counts as a mismatch.
    /// </summary>
    private static bool MarkerMatches(string versionDirectory, ComponentManifest manifest)
    {
        try
        {
            var marker = Path.Combine(versionDirectory, "KURULDU");
            // The size cap keeps an oversized marker from being loaded. A missing marker makes
            // Length throw FileNotFoundException, which the catch turns into false.
            if (new FileInfo(marker).Length > 4096)
            {
                return false;
            }
            var node = JsonNode.Parse(File.ReadAllBytes(marker));
            // GetValue throws InvalidOperationException or FormatException when a field has the
            // wrong JSON type, and both are caught.
            return node?["paketSha256"]?.GetValue<string>() == manifest.Sha256 &&
                   node["sira"]?.GetValue<long>() == manifest.Sequence;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException)
        {
            return false;
        }
    }

    private void CleanUp()
    {
        // Directories ending in ".gecici" are always removed, whether or not their names look like
        // versions.
        foreach (var directory in Directory.EnumerateDirectories(_root, "*.gecici"))
        {
            TryDeleteDirectory(directory);
        }
        foreach (var directory in Directory.EnumerateDirectories(_root))
        {
            var name = Path.GetFileName(directory);
            // Names the profile does not accept as versions, and directories with a marker, are
            // left alone.
            if (!_profile.IsVersion(name) || IsInstalled(directory))
            {
                continue;
            }
            // The version that state records as installed is kept even when its marker is missing.
            if (_state.Installed?.Version != name)
            {
                TryDeleteDirectory(directory);
            }
        }
    }

    /// <summary>
    /// Returns either an error code with no response, or no code with a response that the caller
    /// must dispose.
    /// </summary>
    private async Task<(string? Url, HttpResponseMessage? Response)> SendAsync(
        string url, long? rangeFrom, CancellationToken cancellationToken)
    {
        var hops = new List<string> { url };
        var startError = DownloadPolicy.RejectUrl(url, _profile.AllowedHosts);
        if (startError != null)
        {
            return (startError, null);
        }
        while (true)
        {
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 30-second limit covers sending the request and receiving the headers. The body
            // is read later under the caller's own idle tokens.
            attempt.CancelAfter(TimeSpan.FromSeconds(30));
            var request = new HttpRequestMessage(HttpMethod.Get, hops[hops.Count - 1]);
            // An open-ended range such as "bytes=1000-" asks for everything from that offset on.
            // Because the request is rebuilt on every hop, the range follows redirects too.
            if (rangeFrom is { } from)
            {
                request.Headers.Range = new RangeHeaderValue(from, null);
            }
            var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attempt.Token).ConfigureAwait(false);
            var statusCode = (int)response.StatusCode;
            if (statusCode is 301 or 302 or 303 or 307 or 308)
            {
                var location = response.Headers.Location;
                response.Dispose();
                if (location == null)
                {
                    return ("COMPONENT_DOWNLOAD_REDIRECT_INVALID", null);
                }
                hops.Add((location.IsAbsoluteUri ? location : new Uri(new Uri(hops[hops.Count - 1]), location)).AbsoluteUri);
                // The whole chain is passed so the policy can judge every hop, not just the latest
                // one.
                var chainError = DownloadPolicy.RejectChain(hops, _profile.AllowedHosts);
                if (chainError != null)
                {
                    return (chainError, null);
                }
                continue;
            }
            return (null, response);
        }
    }

    /// <summary>
    /// Network and I/O errors count as transient, and so do cancellations from the internal
    /// timeouts. A cancellation requested by the caller is not transient and propagates.
    /// </summary>
    private static bool IsTransient(Exception e, CancellationToken cancellationToken) =>
        e is HttpRequestException or IOException ||
        (e is OperationCanceledException && !cancellationToken.IsCancellationRequested);

    private async Task<(string? Url, byte[]? Bytes)> GetSmallAsync(string url, int maxBytes, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var (errorCode, response) = await SendAsync(url, null, cancellationToken).ConfigureAwait(false);
                if (response == null)
                {
                    return (errorCode, null);
                }
                using (response)
                {
                    var statusCode = (int)response.StatusCode;
                    // Server errors are rethrown so the transient catch below retries them.
                    if (statusCode >= 500)
                    {
                        throw new HttpRequestException("server " + statusCode);
                    }
                    if (statusCode != 200)
                    {
                        // Other statuses end the call without a retry; a 404, for example, gives
                        // "COMPONENT_DOWNLOAD_HTTP_404".
                        return ("COMPONENT_DOWNLOAD_HTTP_" + statusCode.ToString(CultureInfo.InvariantCulture), null);
                    }
                    var length = response.Content.Headers.ContentLength;
                    // An advertised length is rejected up front. The running check below still
                    // caps bodies that have no length or a false one.
                    if (length is { } preLength && preLength > maxBytes)
                    {
                        return ("COMPONENT_DOWNLOAD_RESPONSE_TOO_LARGE", null);
                    }
                    await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    using var memory = new MemoryStream();
                    var buffer = new byte[16 * 1024];
                    while (true)
                    {
                        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        idle.CancelAfter(IdleTimeout);
                        var read = await stream.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                        if (read <= 0)
                        {
                            break;
                        }
                        // With maxBytes 100 and 90 bytes held, a 16-byte read makes 106 and fails,
                        // while a body of exactly 100 bytes passes.
                        if (memory.Length + read > maxBytes)
                        {
                            return ("COMPONENT_DOWNLOAD_RESPONSE_TOO_LARGE", null);
                        }
                        memory.Write(buffer, 0, read);
                    }
                    return (null, memory.ToArray());
                }
            }
            catch (Exception e) when (IsTransient(e, cancellationToken))
            {
                if (attempt >= MaxRetries)
                {
                    return ("COMPONENT_DOWNLOAD_FAILED", null);
                }
                // The delay runs outside the try, so a caller cancellation during the wait
                // propagates instead of being retried.
                await Task.Delay(_retryDelay(attempt + 1), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Returns null once the part file holds exactly size bytes, or an error code otherwise. The
    /// part file survives failed attempts and calls, so each attempt measures it again and resumes
    /// from its length.
    /// </summary>
    private async Task<string?> DownloadAsync(
        string url, string part, long size, IProgress<ComponentProgress>? progress,
        CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var existing = File.Exists(part) ? new FileInfo(part).Length : 0;
                // A part file longer than the expected size cannot be a prefix of the package, so
                // the download restarts from zero.
                if (existing > size)
                {
                    File.Delete(part);
                    existing = 0;
                }
                // An already complete part file needs no request. This also covers size 0, so the
                // progress division below never divides by zero.
                if (existing == size)
                {
                    return null;
                }
                // With no bytes on disk no Range header is sent, and a full 200 response is
                // expected.
                var (errorCode, response) = await SendAsync(url, existing > 0 ? existing : null, cancellationToken)
                    .ConfigureAwait(false);
                if (response == null)
                {
                    return errorCode;
                }
                using (response)
                {
                    var statusCode = (int)response.StatusCode;
                    if (statusCode >= 500)
                    {
                        throw new HttpRequestException("server " + statusCode);
                    }
                    // Sunucu sürdürülemeyen bir kesitten geldiyse parçayı bırakmak sadece bir sonraki
                    // seferde süresiz yanlış eklemektir; kesit öğrenilir öğrenilmez silinir.
                    if (statusCode == 416)
                    {
                        File.Delete(part);
                        throw new IOException("range not satisfiable");
                    }
                    // Statuses other than 200 and 206, such as 404, return a code without retrying
                    // and leave the part file as it is.
                    if (statusCode != (int)HttpStatusCode.OK && statusCode != (int)HttpStatusCode.PartialContent)
                    {
                        return "COMPONENT_DOWNLOAD_HTTP_" + statusCode.ToString(CultureInfo.InvariantCulture);
                    }
                    var append = false;
                    if (statusCode == (int)HttpStatusCode.PartialContent)
                    {
                        var range = response.Content.Headers.ContentRange;
                        // A resumed response must start exactly at the current length and report
                        // the full size; with 1000 of 5000 bytes held, that means "bytes
                        // 1000-4999/5000". Otherwise the part file is deleted and the retry starts
                        // from zero.
                        if (range == null || range.From != existing || range.Length != size)
                        {
                            File.Delete(part);
                            throw new IOException("unexpected content range");
                        }
                        append = true;
                    }
                    else if (response.Content.Headers.ContentLength is { } length && length != size)
                    {
                        return "COMPONENT_SIZE_MISMATCH";
                    }

                    await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                    await using var output = new FileStream(
                        part, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
                    // Counting from the existing length lets the size check and the progress cover
                    // the whole file; with 4000 of 10000 bytes held, a 2000-byte read reports 0.6.
                    long total = append ? existing : 0;
                    var buffer = new byte[80 * 1024];
                    while (true)
                    {
                        using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        idle.CancelAfter(IdleTimeout);
                        var read = await stream.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
                        if (read == 0)
                        {
                            break;
                        }
                        total += read;
                        if (total > size)
                        {
                            // Fazla gelen bayt, parçaya sessizce eklenip mühürü bozmasın.
                            output.Close();
                            File.Delete(part);
                            return "COMPONENT_SIZE_MISMATCH";
                        }
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        progress?.Report(new ComponentProgress(ComponentStage.Downloading, (double)total / size));
                    }
                    await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                    // A body that ends short keeps the bytes written so far, and the IOException
                    // triggers a retry that resumes from there.
                    return total == size ? null : throw new IOException("the connection ended early");
                }
            }
            catch (Exception e) when (IsTransient(e, cancellationToken))
            {
                // After the last transient failure the part file is kept, so a later call can
                // resume it.
                if (attempt >= MaxRetries)
                {
                    return "COMPONENT_DOWNLOAD_FAILED";
                }
                await Task.Delay(_retryDelay(attempt + 1), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Deletion is best effort: I/O and permission errors are swallowed so the caller can continue.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The handler is disposed with the client, including a handler passed in by the caller.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
