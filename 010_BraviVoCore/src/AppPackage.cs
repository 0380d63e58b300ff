using System;

namespace BraviVo.Core;

/// <summary>
/// Buluttaki tekli dağıtım paketinin bilgisi.
/// </summary>
/// <param name="Version">Paketin sürüm numarası.</param>
/// <param name="Url">Buluttaki adres.</param>
/// <param name="Size">Baytla.</param>
/// <param name="Sha256">Paketin SHA-256 karması.</param>
/// <param name="Source">Paketin kaynağı.</param>
/// <param name="CheckedAt">Son ölçüldüğü gün.</param>
/// <param name="TestedOn">Denendiği ortam.</param>
public sealed record AppPackage(
    string Version, string Url, long Size, string Sha256,
    string Source, DateOnly CheckedAt, string TestedOn)
{
    /// <summary>
    /// Text after the last slash; with no slash LastIndexOf gives -1 and the whole Url is returned.
    /// A Url ending in a slash yields an empty name.
    /// </summary>
    public string FileName => Url[(Url.LastIndexOf('/') + 1)..];
}
