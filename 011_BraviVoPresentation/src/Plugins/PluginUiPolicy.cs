/*
 * Holds the security settings for plugin UIs. Each plugin gets its own origin under a custom
 * scheme keyed by plugin id. The class also defines a reserved host path, API methods and header
 * allow lists, response headers with CSPs, browser start flags and a content-type table.
 * PluginUiFiles.Load relies on HostPrefix to reject reserved paths and on ContentType to decide
 * which files are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation.Plugins;

/// <summary>
/// Eklenti arayüzünün güvenlik çizgisi: köken, istek filtresi, üstbilgiler ve
/// açılış bayrakları.
/// </summary>
public static partial class PluginUiPolicy
{
    public const string Scheme = "pusula-eklenti";
    /// <summary>
    /// PluginUiFiles.Load refuses any UI file whose relative path falls under this prefix.
    /// </summary>
    public const string HostPrefix = "/__pusula/";
    public const string ApiPrefix = "/api";
    /// <summary>
    /// Included in RequestHeaders, so this custom header is allowed through with API requests.
    /// </summary>
    public const string ActionHeader = "X-Pusula-Eylem";

    /// <summary>Eklenti belgelerinin CSP'si; satır içi stil için bkz. <see cref="ContentSecurityPolicyFor"/>.</summary>
    public const string ContentSecurityPolicy =
        "default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self' data:; "
        + "font-src 'self'; connect-src 'self'; media-src 'none'; object-src 'none'; "
        + "frame-src 'none'; worker-src 'none'; manifest-src 'none'; base-uri 'none'; "
        + "form-action 'none'; frame-ancestors 'none'";

    /// <summary>
    /// Aydınlatma/kılavuz CSP'si BİLEREK farklı: script-src 'none',
    /// img-src 'self'.
    /// </summary>
    public const string DocumentContentSecurityPolicy =
        "default-src 'none'; script-src 'none'; style-src 'self' 'unsafe-inline'; img-src 'self' data:; "
        + "font-src 'self'; base-uri 'self'; form-action 'none'; frame-ancestors 'none'; "
        + "object-src 'none'; frame-src 'none'; connect-src 'none'";
    /// <summary>
    /// Resolves to "/__pusula/belge/", inside the reserved host path.
    /// </summary>
    public const string DocumentPrefix = HostPrefix + "belge/";

    /// <summary>
    /// Tarayıcı başlangıç bayrakları: yerel olmayan ağ ve proxy'siz UDP
    /// WebRTC kapalı tutulur.
    /// </summary>
    public const string BrowserArguments =
        "--webrtc-ip-handling-policy=disable_non_proxied_udp "
        + "--proxy-server=http://127.0.0.1:9 "
        + "--proxy-bypass-list=<-loopback> "
        + "--host-resolver-rules=\"MAP * ~NOTFOUND\"";

    /// <summary>
    /// An empty allowlist "()" disables each listed feature for every origin.
    /// </summary>
    public const string PermissionsPolicy =
        "camera=(), microphone=(), geolocation=(), payment=(), usb=(), serial=(), "
        + "hid=(), bluetooth=(), clipboard-read=(), display-capture=()";

    public static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Ordinal comparison, so "get" in lowercase is not an allowed method.
    /// </summary>
    public static readonly IReadOnlySet<string> ApiMethods =
        new HashSet<string>(StringComparer.Ordinal) { "GET", "POST", "PUT", "PATCH", "DELETE" };

    public static readonly IReadOnlyList<string> RequestHeaders =
        ["Content-Type", "Accept", "If-None-Match", ActionHeader];

    public static readonly IReadOnlyList<string> ResponseHeaders =
        ["Content-Type", "ETag", "Last-Modified", "Content-Language"];

    /// <summary>
    /// The replacement adds 'unsafe-inline' to style-src only, and it depends on the exact
    /// substring "style-src 'self';" in ContentSecurityPolicy. If that directive's spelling
    /// changes, the call returns the policy unchanged.
    /// </summary>
    public static string ContentSecurityPolicyFor(bool inlineStyles)
        => inlineStyles is false
            ? ContentSecurityPolicy
            : ContentSecurityPolicy.Replace(
                "style-src 'self';",
                "style-src 'self' 'unsafe-inline';",
                System.StringComparison.Ordinal);

    /// <summary>Paket belgesinin dosyası; bilinmeyen belge için null.</summary>
    public static string? DocumentFile(string document) => document switch
    {
        "aydinlatma" => "aydinlatma.html",
        "kilavuz" => "kilavuz/index.html",
        _ => null,
    };

    /// <summary>Bölüm anahtarı: serbest ad değil, küçük harf + a-z 0-9 : _ - . —
    /// "-" ile başlayamaz; yoksa bir bölüm adı komut satırı bayrağı olarak
    /// Chromium'a geçebilirdi.</summary>
    public static bool IsDocumentSection(string section)
        => SectionKey().IsMatch(section);

    /// <summary>
    /// Anchored with \A and \z, so the key must be 1 to 64 characters. There is no IgnoreCase, so
    /// upper case fails; "bolum-1.2" matches, while "-x" and "Bolum" do not.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9][a-z0-9:_\-.]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex SectionKey();

    public static string Origin(string pluginId) => Scheme + "://" + pluginId;
    public static string StartUrl(string pluginId) => Origin(pluginId) + "/";

    public static bool IsOwn(string url, string pluginId)
    {
        var start = StartUrl(pluginId);
        if (string.IsNullOrEmpty(url) || !url.StartsWith(start, System.StringComparison.Ordinal))
        {
            return false;
        }
        return System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)
            && uri.Scheme == Scheme && uri.Host == pluginId && uri.UserInfo.Length == 0 && uri.Port == -1;
    }

    /// <summary>
    /// Any value other than Light or Dark maps to "sistem".
    /// </summary>
    public static string KitTheme(AppTheme theme) => theme switch
    {
        AppTheme.Light => "acik",
        AppTheme.Dark => "koyu",
        _ => "sistem",
    };

    public static List<KeyValuePair<string, string>> SecurityHeaders(string cacheControl, bool inlineStyles = false)
        => Headers(ContentSecurityPolicyFor(inlineStyles), cacheControl);

    /// <summary>
    /// A new list is built on each call, so callers may modify it.
    /// </summary>
    public static List<KeyValuePair<string, string>> Headers(
        string contentSecurityPolicy, string cacheControl)
        =>
        [
            new KeyValuePair<string, string>("Content-Security-Policy", contentSecurityPolicy),
            new KeyValuePair<string, string>("X-Content-Type-Options", "nosniff"),
            new KeyValuePair<string, string>("Referrer-Policy", "no-referrer"),
            new KeyValuePair<string, string>("Cross-Origin-Opener-Policy", "same-origin"),
            new KeyValuePair<string, string>("Cross-Origin-Resource-Policy", "same-origin"),
            new KeyValuePair<string, string>("Permissions-Policy", PermissionsPolicy),
            new KeyValuePair<string, string>("Cache-Control", cacheControl),
        ];

    /// <summary>
    /// The extension is lowercased, so ".PNG" is accepted. A path with no extension yields null,
    /// and null makes Load skip the file.
    /// </summary>
    public static string? ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".gif" => "image/gif",
        ".ico" => "image/x-icon",
        ".woff2" => "font/woff2",
        ".woff" => "font/woff",
        ".txt" => "text/plain; charset=utf-8",
        _ => null,
    };
}
