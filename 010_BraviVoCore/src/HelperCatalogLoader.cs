namespace BraviVo.Core;

/// <summary>Yardımcı kataloğunun yol kuralları.</summary>
public static partial class HelperCatalogLoader
{
    /// <summary>Kökün dışına çıkmayan göreli bir ".exe" yolu.</summary>
    public static bool IsSafeProgramPath(string? path) => IsSafeRelativePath(path, ".exe");

    public static bool IsSafeRelativePath(string? path, string extension) =>
        ReleasePackage.IsSafeRelativePath(path) && path!.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
}
