/*
 * Defines the installer catalog's package record and its enums. Every property has an explicit
 * JSON name and each enum carries its own string converter, so the wire names hold under any
 * serializer options. Optional fields fall back to constructor defaults, such as an empty sha256
 * and a size of 0.
 */
using System.Text.Json.Serialization;

namespace BraviVo.Core;

/// <summary>
/// With default settings the converter writes the member name unchanged, and when reading it
/// accepts integer values as well as names.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PackageKind>))]
public enum PackageKind
{
    Msi,
    Bundled,
    Framework,
    RemoteSupport,
}

/// <summary>
/// License is nullable on InstallerPackage, so a package may declare neither value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PackageLicense>))]
public enum PackageLicense
{
    CommercialSupportTool,
    OracleBinaryLicense,
}

[JsonConverter(typeof(JsonStringEnumConverter<PackageElevation>))]
public enum PackageElevation
{
    /// <summary>
    /// MaybeAdministrator is the default when a catalog entry omits elevation.
    /// </summary>
    MaybeAdministrator,
    WindowsAdministrator,
}

/// <summary>Kurulum kataloğundaki bir resmî kurulum paketi.</summary>
public sealed record InstallerPackage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("provides")] string Provides,
    [property: JsonPropertyName("kind")] PackageKind Kind,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("display_version")] string DisplayVersion,
    [property: JsonPropertyName("vendor")] string Vendor,
    [property: JsonPropertyName("publisher_name")] string PublisherName,
    [property: JsonPropertyName("publisher_sha256")] IReadOnlyList<string> PublisherSha256,
    [property: JsonPropertyName("url")] string? Url = null,
    [property: JsonPropertyName("host")] string? Host = null,
    [property: JsonPropertyName("file")] string? File = null,
    [property: JsonPropertyName("sha256")] string Sha256 = "",
    [property: JsonPropertyName("size")] long Size = 0,
    [property: JsonPropertyName("source")] string? Source = null,
    [property: JsonPropertyName("inner")] InnerPackageFile? Inner = null,
    [property: JsonPropertyName("unsigned")] bool Unsigned = false,
    [property: JsonPropertyName("license")] PackageLicense? License = null,
    [property: JsonPropertyName("license_url")] string? LicenseUrl = null,
    [property: JsonPropertyName("tested_on")] string? TestedOn = null,
    [property: JsonPropertyName("removal")] InstallerRemoval? Removal = null,
    [property: JsonPropertyName("elevation")] PackageElevation Elevation = PackageElevation.MaybeAdministrator,
    [property: JsonPropertyName("may_restart")] bool MayRestart = false);
