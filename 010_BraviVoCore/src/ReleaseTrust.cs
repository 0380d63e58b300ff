/*
 * Holds the fixed release-trust settings for updates: host and file names, size caps, the pinned
 * catalog signing key and this build's release sequence. The URL helpers join AppIdentity.Active's
 * download folder with a file name, so addresses follow the active identity rather than the
 * DownloadFolder constant. IsReleaseAssetUrl accepts a URL only when it starts with that folder
 * and the remainder matches the package-name pattern for the current mode.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace BraviVo.Core;

public static partial class ReleaseTrust
{
    public const string Host = "updates.example";
    public const string DownloadFolder = "https://updates.example/indir/pusula/";
    public const string Channel = "pilot";
    public const string ManifestName = "release-manifest.json";
    public const string EnvelopeName = "release-manifest.sig.json";
    public const string SignedManifestName = "release-manifest-v2.json";
    public const string ReleasesPage = DownloadFolder;
    public const string ConsentSource = Host;
    public const string InstallerAppId = "{B90B770F-39E5-4437-AC4F-01C62C285242}";
    /// <summary>
    /// Size caps of 64 KiB for the manifest and 64 MiB for a package.
    /// </summary>
    public const int MaxManifestBytes = 64 * 1024;
    public const long MaxPackageBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Recomputed on each access, so a change to AppIdentity.Active is picked up without
    /// restarting.
    /// </summary>
    public static string ManifestUrl => AppIdentity.Active.DownloadFolder + ManifestName;
    public static string EnvelopeUrl => AppIdentity.Active.DownloadFolder + EnvelopeName;
    public static string SignedManifestUrl => AppIdentity.Active.DownloadFolder + SignedManifestName;
    /// <summary>
    /// Ordinal comparison makes the lookup case-sensitive, so "Updates.example" would not match
    /// Host.
    /// </summary>
    public static readonly IReadOnlySet<string> AllowedHosts = new HashSet<string>(StringComparer.Ordinal) { Host };

    public static bool AcceptLegacyRsa => false;

    /// <summary>
    /// A single pinned key, carrying its own validity window and revocation flag.
    /// </summary>
    public static IReadOnlyList<TrustedCatalogKey> Anchors { get; } =
    [
        new TrustedCatalogKey(
            KeyId: "release-2026-1",
            PublicKeyPem: """
            -----BEGIN PUBLIC KEY-----
            MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAtWdvO7eeUGtgbf+6ssAv
            8qhz80jzVYPEkTX64DBv7mDie6ZzhqhA7M2soyiKh+aowgbZBsny4F2xatKbf8hd
            eK4lwgL4i9VtDONLHwxU4tVWkMUsIpdbdonIjGtirTWR6wwKC/uZTLlCnN3/bqqy
            HqvHTKpjazuD+75/mBH/mgzIH5v3oDGc8BdUMv3M8mwDVpj1GzP5OmKtE3YXwPTI
            HO68VOmsxpqUCWi/xBKWBCM4OMSGBkCbcZit3d8EAzMBjhvpowj3G+bHBzCC+cei
            4cbAWaRMe4cEfc1rf2nmMS9y8eee4fq5WrFHz2meWkVLSbERwxZkli5dsPwckc/v
            fMJQeI+n7Q9imT6kEkZo7Bd69SAsbxuBV+1CzbGb+RkwI/ssAHYDl+ZbiwSSXgib
            vQ8W8lZp4ZOJEWBcQzGELReqAuWBwqBwlGhEtX840B9ajXvx6h7shoC8tmXD9Qgi
            9MM9rGhXdYbIJfF09Pd7aTJohy68EtLC2gnK6mx8cmHpAgMBAAE=
            -----END PUBLIC KEY-----
            """,
            NotBefore: new DateTimeOffset(2026, 9, 26, 00, 00, 00, TimeSpan.Zero),
            ExpiresAt: new DateTimeOffset(2031, 9, 26, 00, 00, 00, TimeSpan.Zero),
            Revoked: false),
    ];

    // This build's place in the release sequence, read from the build stamp
    // carried in the assembly metadata.
    public static long InstalledSequence { get; } = ReadInstalledSequence();

    /// <summary>
    /// Runs once, through the InstalledSequence initializer. A missing attribute, a non-digit value
    /// or a value above the upper bound gives 0. For example, "120" gives 120, while "-5" and
    /// "1,200" give 0.
    /// </summary>
    private static long ReadInstalledSequence()
    {
        // When no attribute has this key, meta is null, so TryParse receives null and returns
        // false.
        AssemblyMetadataAttribute? meta = typeof(ReleaseTrust).Assembly
            .GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BraviVoKuruluSira");
        // Invariant + None, so no sign or group separator is accepted in the stamp.
        return long.TryParse(meta?.Value, NumberStyles.None,
            CultureInfo.InvariantCulture, out long sequence)
               && sequence is >= 0 and <= 9007199254740991 ? sequence : 0;
    }

    /// <summary>
    /// The version is not checked here. For example, version "1.2.30" with prefix P gives the
    /// folder followed by "P-1.2.30-win-x64.zip".
    /// </summary>
    public static string PackageUrl(string version) =>
        AppIdentity.Active.DownloadFolder + AppIdentity.Active.PackageNamePrefix + "-" + version + "-win-x64.zip";

    /// <summary>
    /// A null URL gives false. Only the text after the folder prefix is matched, so
    /// "folder/CalvaviaPusula-1.2.30-win-x64.zip" passes in normal mode, and extra path segments or
    /// query strings fail.
    /// </summary>
    public static bool IsReleaseAssetUrl(string url) =>
        url is not null
            && url.StartsWith(AppIdentity.Active.DownloadFolder, StringComparison.Ordinal)
            && (AppIdentity.LegacyMode ? LegacyPackageName() : PackageName())
                .IsMatch(url[AppIdentity.Active.DownloadFolder.Length..]);

    /// <summary>
    /// \A and \z anchor the whole remainder, with 1-4, 1-4 and 1-6 digit version parts, e.g.
    /// CalvaviaPusula-1.2.30-win-x64.zip.
    /// </summary>
    [GeneratedRegex(@"\ACalvaviaPusula-[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}-win-x64\.zip\z", RegexOptions.CultureInvariant)]
    private static partial Regex PackageName();

    /// <summary>
    /// Same anchored shape as PackageName, with a different file prefix, used when
    /// AppIdentity.LegacyMode is set.
    /// </summary>
    [GeneratedRegex(@"\ABraviVo-Asistan-[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}-win-x64\.zip\z", RegexOptions.CultureInvariant)]
    private static partial Regex LegacyPackageName();
}
