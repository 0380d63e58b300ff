/*
 * Holds one validated catalog row. Summary is set on every row, while Opening, Runtime and
 * DataEngine are set only on non-V1 rows, so V1 rows keep BoxAgrus and the enum defaults.
 */
namespace BraviVo.Core;

/// <summary>
/// Kataloğun çözümlenmiş tek bir kaydı.
/// </summary>
public sealed record PluginCatalogEntry(
    string Id,
    string Name,
    string Version,
    string MinPusula,
    int Api,
    string Zip,
    long Size,
    string Sha256,
    string ReleaseDate,
    IReadOnlyList<string> Notes,
    string MinSafe,
    bool Withdrawn)
{
    public string Summary { get; init; }
    public AppOpening Opening { get; init; } = AppOpening.BoxAgrus;
    public AppRuntimeKind Runtime { get; init; }
    public AppDataEngine DataEngine { get; init; }

    public string PackageUrl => PluginTrust.PackageUrl(Id, Version);

    public string SignatureUrl => PluginTrust.SignatureUrl(Id, Version);
}
