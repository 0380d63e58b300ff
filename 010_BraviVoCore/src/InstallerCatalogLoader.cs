using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>Kurulum kataloğunun alan kuralları.</summary>
public static partial class InstallerCatalogLoader
{
    private static readonly Regex MsiGuid = new(
        @"\A\{[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}\}\z", RegexOptions.CultureInvariant);

    /// <summary>Windows Installer biçimi: süslü ayraçlı, büyük harfli GUID.</summary>
    public static bool IsMsiGuid(string? value) => value is not null && MsiGuid.IsMatch(value);
}
