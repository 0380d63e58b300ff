namespace BraviVo.Core;

/// <summary>
/// One entry of the app manifest (docs/INTEGRATION.md contract 3), after
/// <see cref="AppManifest"/> has validated it. Its web launch address is
/// <see cref="WebUrl"/>.
/// </summary>
/// <param name="Icon">Icon-manifest id (contract 3). Defaults to the
/// generic mark every current app exposes; an entry naming an unknown id
/// is rejected at validation.</param>
/// <param name="Colors">Theme colors, each an '#RRGGBB' hex value.
/// Defaults to Hizli Not's blue - the host's own accent - so an app
/// entry that names no colors renders exactly as every app did before
/// per-app accents existed (contract 3).</param>
public sealed record AppEntry(
    string Id,
    string Name,
    string Description,
    AppOpening Opening,
    string WebUrl,
    AppAdapter? Adapter,
    DesktopIdentity Identity,
    AppPackage Package,
    string UpdateFeed,
    string DataFolder,
    string ReleaseNotes,
    int MinimumWindowsBuild)
{
    /// <summary>
    /// Null means the entry names no runtime kind.
    /// </summary>
    public AppRuntimeKind? Runtime { get; init; }

    public AppDataEngine? DataEngine { get; init; }

    /// <summary>
    /// An entry that names no icon gets the generic mark, which is always in Known.
    /// </summary>
    public string Icon { get; init; } = AppIcons.Logomark;

    /// <summary>
    /// An entry that names no colors keeps the host's blue accent, light and tint values.
    /// </summary>
    public AppColors Colors { get; init; } = AppColors.Default;
    /// <summary>
    /// Only SeparateWindow counts as desktop, and only desktop entries get a DownloadPage; web and
    /// box openings leave it null.
    /// </summary>
    public bool IsDesktop => Opening == AppOpening.SeparateWindow;

    public bool IsBox => AppOpenings.IsBox(Opening);

    /// <summary>
    /// The exact address the Shop's download button opens: the official
    /// host's per-app page (docs/APP.md "Box and download page"). Null for
    /// openings with nothing to download - never an address of our own.
    /// </summary>
    public string? DownloadPage => IsDesktop
        ? OfficialUriPolicy.AppDownloadPage(Id)
        : null;
}

/// <summary>
/// One entry's theme colors (docs/INTEGRATION.md contract 3): an '#RRGGBB'
/// accent for the app's badge, its light tint, and its deeper hover tint.
/// The shell applies them per app onto the shared token slots; an app that
/// names none keeps Hizli Not's blue (<see cref="Default"/>).
/// </summary>
public sealed record AppColors(string Accent, string Light, string Tint)
{
    /// <summary>
    /// Hizli Not's blue - the host's own accent, in the shared token slots
    /// and the manifest's top-level colors. An absent per-app value falls
    /// back to it, so an entry that names none looks as Hizli Not does.
    /// </summary>
    public static AppColors Default { get; } = new("#1769D2", "#5B9BEA", "#E3ECF6");
}

/// <summary>
/// The app manifest's icon vocabulary (contract 3): ids only, never
/// bytes - the mark is drawn from this vocabulary, so there is nothing to
/// download and nothing to verify in it. Mirror the mark in
/// app-shell/js/icons.js under the same ids, and grow the set there and
/// here together; <see cref="Logomark"/> is the generic mark every
/// current app exposes.
/// </summary>
public static class AppIcons
{
    public const string Logomark = "logomark";

    /// <summary>The ids the shell can draw today.</summary>
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(
        new[] { Logomark },
        StringComparer.Ordinal);
}

/// <summary>
/// The validated app catalog: one side of a successful load. A failed load
/// never produces one of these - callers keep their previous catalog.
/// </summary>
public sealed record AppCatalog(long Sequence, IReadOnlyList<AppEntry> Apps)
{
    /// <summary>
    /// Sequence 0 with no apps stands for the state before any load succeeds, so Find on it always
    /// returns null.
    /// </summary>
    public static AppCatalog Empty { get; } = new(0, Array.Empty<AppEntry>());

    /// <summary>
    /// Lookup is exact and ordinal, so case or whitespace differences never match. A null id
    /// returns null without scanning, and when ids repeat the first entry in list order wins.
    /// </summary>
    public AppEntry? Find(string? id) => id is null
        ? null
        : Apps.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.Ordinal));
}
