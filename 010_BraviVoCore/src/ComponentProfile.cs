/*
 * Describes each signed, downloadable component package with an immutable profile. A profile holds
 * a version pattern whose first group is the major line, package, signature and manifest URLs
 * under the active download folder, and size and file-count limits. The private constructor leaves
 * the three static profiles as the only instances. ComponentTrust forwards the database profile's
 * version check and required files.
 */
using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>
/// İmzalı bir bileşen paketinin (PostgreSQL, Node, Python) sözleşmesi: ürün kimliği, sürüm biçimi,
/// ana hat alanı, indirme adresleri ve boyut sınırları.
/// </summary>
public sealed class ComponentProfile
{
    /// <summary>
    /// Accepts major.minor from 16 to 18, such as 17.4. 400L &lt;&lt; 20 caps the package at 400
    /// MiB, and 1536L &lt;&lt; 20 caps the extracted size at 1.5 GiB.
    /// </summary>
    public static ComponentProfile Database { get; } = new(
        "pusula-veritabani", "postgresql", "pg_ana", 16, 18, @"^(1[6-8])\.[0-9]{1,2}$",
        ComponentTrust.RequiredFiles, "bilesen.json", 400L << 20, 1536L << 20, 12_000);

    public static ComponentProfile Node { get; } = new(
        "pusula-node", "node", "node_ana", 22, 24, @"^(2[2-4])\.[0-9]{1,3}\.[0-9]{1,3}$",
        ["node.exe", "pusula_calistir.js"], "node-bilesen.json", 64L << 20, 256L << 20, 4_000);

    public static ComponentProfile Python { get; } = new(
        "pusula-python", "python", "python_ana", 3, 3, @"^(3)\.1[2-4]\.[0-9]{1,3}$",
        ["python.exe"], "python-bilesen.json", 64L << 20, 512L << 20, 20_000);

    private readonly string _folder;
    private readonly Regex _version;
    private readonly IReadOnlyList<string> _required;

    private ComponentProfile(string product, string folder, string majorField, int minLine, int maxLine, string versionPattern,
        IReadOnlyList<string> required, string stateFileName, long maxPackageBytes, long maxExtractedBytes, int maxFiles)
    {
        Product = product;
        _folder = folder;
        MajorField = majorField;
        MinLine = minLine;
        MaxLine = maxLine;
        _version = new Regex(versionPattern, RegexOptions.CultureInvariant);
        _required = required;
        StateFileName = stateFileName;
        MaxPackageBytes = maxPackageBytes;
        MaxExtractedBytes = maxExtractedBytes;
        MaxFiles = maxFiles;
    }

    /// <summary>İmza bildirimindeki ürün kimliği.</summary>
    public string Product { get; }

    /// <summary>Bildirimde ana hattı taşıyan JSON alanı.</summary>
    public string MajorField { get; }

    public int MinLine { get; }

    public int MaxLine { get; }

    public long MaxPackageBytes { get; }

    public long MaxExtractedBytes { get; }

    public int MaxFiles { get; }

    public string StateFileName { get; }

    /// <summary>
    /// Built per instance from AppIdentity.Active when the profile is created, so each profile
    /// allows only the download folder's host.
    /// </summary>
    public IReadOnlySet<string> AllowedHosts { get; } =
        new HashSet<string>(StringComparer.Ordinal) { new Uri(AppIdentity.Active.DownloadFolder).Host };

    public bool IsVersion(string? version) => version is not null && _version.IsMatch(version);

    /// <summary>Sürümün ana hattı; biçimsiz sürüm için -1.</summary>
    public int LineOf(string version) =>
        IsVersion(version) ? int.Parse(_version.Match(version).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : -1;

    /// <summary>
    /// Example: Node version 22.11.0 gives pusula-node-22.11.0-win-x64.zip.
    /// </summary>
    public string PackageName(string version) => $"{Product}-{version}-win-x64.zip";

    /// <summary>
    /// DownloadFolder is concatenated as is, so it must end with a slash for the path to stay well
    /// formed.
    /// </summary>
    public string PackageUrl(string version) => AppIdentity.Active.DownloadFolder + "bilesenler/" + _folder + "/" + PackageName(version);

    public string SignatureUrl(string version) => PackageUrl(version) + ".imza";

    /// <summary>The signed notice that names the current package of this component.</summary>
    public string ManifestUrl => AppIdentity.Active.DownloadFolder + "bilesenler/" + _folder + "/bildirim.json";

    /// <summary>
    /// The same list is returned for every version.
    /// </summary>
    public IReadOnlyList<string> RequiredFiles(string version) => _required;

    public IReadOnlyList<(string Path, string Hash)>? ParseSums(string text) => ReleasePackage.ParseSums(text);
}

/// <summary>Veritabanı bileşeninin ortak güven kuralları.</summary>
public static class ComponentTrust
{
    /// <summary>
    /// Also serves as the Database profile's required list, read when that profile is first built.
    /// </summary>
    public static IReadOnlyList<string> RequiredFiles { get; } =
        ["bin/postgres.exe", "bin/pg_ctl.exe", "bin/initdb.exe", "bin/pg_dump.exe", "bin/pg_restore.exe", "bin/psql.exe"];

    public static bool IsVersion(string? version) => ComponentProfile.Database.IsVersion(version);

    public static IReadOnlyList<(string Path, string Hash)>? ParseSums(string text) => ReleasePackage.ParseSums(text);
}
