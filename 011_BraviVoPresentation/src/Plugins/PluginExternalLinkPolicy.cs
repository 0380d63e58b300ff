using System.Text.RegularExpressions;

namespace BraviVo.Presentation.Plugins;

/// <summary>
/// Decides whether a plugin's link may be opened outside the app.
///
/// The rule is an allow-list: https links to wa.me and the site host, mailto: and tel: — and
/// nothing else.
/// </summary>
public static partial class PluginExternalLinkPolicy
{
    /// <summary>No legitimate link comes close.</summary>
    public const int MaxBytes = 2048;

    public const string WhatsAppHost = "wa.me";
    public const string SiteHost = "bravivo.tr";

    public static bool IsAllowed(string url)
    {
        // Null, empty and anything over 2048 UTF-8 bytes are refused before any parsing; the limit
        // counts bytes, so non-ASCII text reaches it sooner.
        if (string.IsNullOrEmpty(url) || System.Text.Encoding.UTF8.GetByteCount(url) > MaxBytes) return false;
        // Control characters, whitespace and "\" (which URI parsers may treat like "/") never pass.
        if (url.Any(c => c <= ' ' || c == 0x7F || char.IsControl(c) || char.IsWhiteSpace(c) || c == '\\')) return false;
        if (url.StartsWith("https://", StringComparison.Ordinal)) return IsHttps(url);
        if (url.StartsWith("mailto:", StringComparison.Ordinal)) return IsMail(url["mailto:".Length..]);
        return url.StartsWith("tel:", StringComparison.Ordinal) && Phone().IsMatch(url["tel:".Length..]);
    }

    private static bool IsHttps(string url)
    {
        var rest = url["https://".Length..];
        var delimiter = rest.IndexOfAny(['/', '?', '#']);
        var authority = delimiter < 0 ? rest : rest[..delimiter];
        if (authority is not (WhatsAppHost or SiteHost)) return false;

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // The parsed host has to be the literal authority, so a userinfo part or a non-default
        // port is not the same link.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || !uri.IsDefaultPort ||
            !string.Equals(uri.Host, authority, StringComparison.Ordinal)) return false;
        // Any path, query or fragment on the site host passes; only wa.me links get the stricter
        // checks below.
        if (authority == SiteHost) return true;

        // WhatsApp links carry no fragment, not even an empty one.
        if (uri.Fragment.Length > 0 || url.Contains('#')) return false;
        // WhatsApp's share/direct links: wa.me/<digits>, optionally with a single "text=" parameter
        // that holds the prefilled message.
        if (!WhatsAppPath().IsMatch(uri.AbsolutePath)) return false;
        var query = uri.Query;
        if (query.Length == 0) return true;
        // query[1..] drops the leading "?". A bare "?" leaves one empty parameter, which fails the
        // "text=" check.
        var parameters = query[1..].Split('&');
        return parameters.Length == 1 && parameters[0].StartsWith("text=", StringComparison.Ordinal);
    }

    private static bool IsMail(string rest)
    {
        // A '#' anywhere, even after the parameters, refuses the link.
        if (rest.Contains('#')) return false;
        var question = rest.IndexOf('?');
        var recipient = question < 0 ? rest : rest[..question];
        string decoded;
        try
        {
            // The recipient is checked after percent-decoding, so "%40" cannot hide a second '@'
            // from the address pattern.
            decoded = Uri.UnescapeDataString(recipient);
        }
        catch (UriFormatException)
        {
            return false;
        }
        if (!MailAddress().IsMatch(decoded)) return false;
        if (question < 0) return true;
        // Each of subject and body may appear once; any other key, or a repeat, refuses the link;
        // for example "?cc=x" or "?subject=a&subject=b".
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in rest[(question + 1)..].Split('&'))
        {
            var equals = pair.IndexOf('=');
            var key = equals < 0 ? pair : pair[..equals];
            if (key is not ("subject" or "body") || !seen.Add(key)) return false;
        }
        return true;
    }

    // \A...\z rather than ^...$: $ also matches before a trailing newline, so a number followed
    // by "\n" would otherwise pass.
    [GeneratedRegex(@"\A/[0-9]{0,15}\z", RegexOptions.CultureInvariant)]
    private static partial Regex WhatsAppPath();

    /// <summary>
    /// A tel: number is 3 to 20 digits with an optional leading '+', and nothing else: no spaces,
    /// dashes or parentheses.
    /// </summary>
    [GeneratedRegex(@"\A\+?[0-9]{3,20}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Phone();

    /// <summary>
    /// Local part of 1 to 64 listed characters; the domain needs at least two labels, each 1 to 63
    /// characters with no leading or trailing hyphen.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9.!$%&'*+/=?^_`{|}~-]{1,64}@[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?)+\z", RegexOptions.CultureInvariant)]
    private static partial Regex MailAddress();
}
