namespace BraviVo.Core;

/// <summary>
/// The versioned installer catalog: the installers this update bundle makes available,
/// identified for the setup layer by their <see cref="InstallerPackage.Provides"/> slot.
/// </summary>
/// <remarks>
/// <para>
/// An empty catalog is a complete, valid answer - this release serves no installers, and
/// every <see cref="Find"/>/<see cref="For"/> returns <see langword="null"/>.
/// </para>
/// </remarks>
/// <param name="Sequence">
/// The catalog counter.
/// </param>
/// <param name="Packages">The catalog's packages.</param>
public sealed record InstallerCatalog(long Sequence, IReadOnlyList<InstallerPackage> Packages)
{
    /// <summary>A catalog with no packages and a zero sequence.</summary>
    public static InstallerCatalog Empty { get; } = new(0, Array.Empty<InstallerPackage>());

    /// <summary>
    /// The package with the given <see cref="InstallerPackage.Id"/>, or <see langword="null"/>
    /// if the catalog has no such package.
    /// </summary>
    /// <param name="id">The package id to match, exactly.</param>
    public InstallerPackage? Find(string id) =>
        Packages.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.Ordinal));

    /// <summary>
    /// The package filling the given provides slot, or <see langword="null"/> if no package
    /// fills it.
    /// </summary>
    /// <param name="provides">The provides slot to match, exactly.</param>
    public InstallerPackage? For(string provides) =>
        Packages.FirstOrDefault(p => string.Equals(p.Provides, provides, StringComparison.Ordinal));
}
