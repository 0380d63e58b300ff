using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>
/// A request to show the launcher, on an app or on none.
/// </summary>
public sealed record AppLinkRequest(string? AppId)
{
    /// <summary>A retired id: show the launcher, say it has left the package.</summary>
    public bool NotListed { get; init; }
}

/// <summary>
/// Deep links into the launcher — <c>bravivo-pusula://uygulamalar/&lt;id&gt;</c>, passed as
/// <c>--baglanti</c> — and <c>--uygulama &lt;id&gt;</c> for launching the window and selecting an app at once.
/// </summary>
public static class AppLinks
{
    public const string Scheme = "bravivo-pusula";

    /// <summary>An older spelling of the scheme, still accepted.</summary>
    public const string LegacyScheme = "bravivo-asistan";
    public const string Host = "uygulamalar";
    public const string LinkArgument = "--baglanti";
    public const string AppArgument = "--uygulama";

    private const int MaxLength = 200;
    private static readonly Regex IdPattern =
        new("^[a-z0-9][a-z0-9-]{0,39}$", RegexOptions.CultureInvariant);

    /// <summary>Ids of apps the package has retired: a deep link naming one is answered by showing
    /// the launcher, which explains.</summary>
    public static readonly IReadOnlySet<string> RetiredIds = new HashSet<string>(StringComparer.Ordinal)
    {
        "musteri-takip",
        "personel-bildirim",
    };

    /// <summary>
    /// A request to show the launcher on an app, or show it on none; <c>null</c> if the link is
    /// malformed or names no known app. A link to the host alone shows the launcher on no app.
    /// </summary>
    public static AppLinkRequest? Parse(string? link, AppCatalog catalog)
    {
        // Only printable ASCII without spaces is accepted, and at most 200 characters, before any
        // prefix matching.
        if (string.IsNullOrEmpty(link) || link.Length > MaxLength
                                       || link.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c > '~'))
        {
            return null;
        }

        var prefix = $"{Scheme}://{Host}";
        // Scheme and host match case-insensitively, but the id itself must still be lowercase to
        // pass IdPattern.
        if (!link.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            // The legacy scheme is tried only after the current one fails; both share the same
            // host.
            prefix = $"{LegacyScheme}://{Host}";
            if (!link.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        var rest = link[prefix.Length..];
        if (rest.Length == 0 || rest == "/")
        {
            return new AppLinkRequest(null);
        }

        if (rest[0] != '/')
        {
            return null;   // not uygulamalar-prefixed after all, e.g. uygulamalarX
        }

        var id = rest[1..];
        // One trailing slash is dropped; a second one leaves a slash that IdPattern rejects.
        if (id.EndsWith('/'))
        {
            id = id[..^1];
        }

        return ForApp(id, catalog);
    }

    public static AppLinkRequest? ForApp(string? id, AppCatalog catalog)
    {
        if (id is null || !IdPattern.IsMatch(id))
        {
            return null;
        }

        // Retired ids are checked before the catalog, so they answer even though the catalog no
        // longer lists them.
        if (RetiredIds.Contains(id))
        {
            return new AppLinkRequest(null) { NotListed = true };
        }

        // A well-formed id the catalog doesn't know is refused, not shown as an empty selection.
        return catalog.Find(id) is null ? null : new AppLinkRequest(id);
    }

    /// <summary>
    /// A request from the command-line arguments — <c>--baglanti</c> with a link or
    /// <c>--uygulama</c> with an id. <c>null</c> means not that kind of launch — no flag;
    /// with a flag and no usable value it is also <c>null</c>, and <paramref name="refused"/>
    /// is set.
    /// </summary>
    public static AppLinkRequest? FromArguments(IReadOnlyList<string> args, AppCatalog catalog, out bool refused)
    {
        refused = false;
        for (var i = 0; i < args.Count; i++)
        {
            var arg = args[i];
            // Flags match case-insensitively, and only the first flag found is used; later ones
            // are ignored.
            var link = string.Equals(arg, LinkArgument, StringComparison.OrdinalIgnoreCase);
            if (!link && !string.Equals(arg, AppArgument, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A flag as the last argument has no value, which is passed on as null and so refused.
            var value = i + 1 < args.Count ? args[i + 1] : null;
            var request = link ? Parse(value, catalog) : ForApp(value, catalog);
            refused = request is null;
            return request;
        }

        return null;
    }
}
