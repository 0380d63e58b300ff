using System.Globalization;
using System.Text.RegularExpressions;

namespace BraviVo.Core.Calculations;

/// <summary>Para tutarı kuramı: iki basamak, Turkish Lira, **AwayFromZero**.</summary>
public static partial class Amounts
{
    /// <summary>Kabul edilen en büyük tutar.</summary>
    public const decimal Max = 999_999_999_999.99m;
    /// <summary>Türkçe biçimlendirme kültürü: binlik ayraç nokta, ondalık ayraç virgüldür.</summary>
    public static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>Tutardan sonra gelen **bölünmez boşluk + TL simgesi** (U+00A0 + U+20BA).</summary>
    public static readonly string MoneySuffix = "\u00A0₺";

    /// <summary>
    /// Midpoints round away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    public static decimal Round(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>"1.479,50" — binlik nokta, ondalık virgül.</summary>
    public static string Format(decimal value) => value.ToString("N2", Turkish);

    /// <summary>"1.479,50 ₺"</summary>
    public static string Money(decimal value) => Format(value) + MoneySuffix;

    /// <summary>
    /// Editörde kullanıcının yazdığı tutarı çözer. Türkçe biçim (1.234,56) ve noktalı ondalık (1234.56)
    /// kabul edilir; sondaki <c>TL</c>, simge (U+20BA) ve boşluklar atılır.
    /// </summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0m;
        // Null input and blank input both succeed with a value of 0.
        if (text is null)
        {
            return true;
        }

        var trimmed = text.Trim();
        if (trimmed.EndsWith("TL", StringComparison.OrdinalIgnoreCase))
        {
            // Only a trailing TL is removed, in any letter case. For example, "1.500TL" becomes
            // "1.500".
            trimmed = trimmed[..^2];
        }

        trimmed = trimmed
            .Replace("₺", "", StringComparison.Ordinal) // SİMGE
            .Replace(" ", "", StringComparison.Ordinal) // normal boşluk
            .Replace("\u00A0", "", StringComparison.Ordinal); // bölünmez boşluk
        if (trimmed.Length == 0)
        {
            return true;
        }

        // This length cap runs before the regex and decimal parsing.
        if (trimmed.Length > 24)
        {
            return false; // desimal ile ayrıştırmadan ÖNCE; hiçbir Türk tutarı buna ulaşmaz.
        }

        string normalized;
        // The Turkish form is tried first, so "1.234" means 1234. "12.5" does not fit the
        // three-digit groups and falls through to the dot form as 12.5.
        if (TurkishForm().IsMatch(trimmed))
        {
            // For example, "1.234,56" becomes "1234.56" for the invariant parse.
            normalized = trimmed.Replace(".", "", StringComparison.Ordinal).Replace(',', '.');
        }
        else if (DotDecimalForm().IsMatch(trimmed))
        {
            normalized = trimmed;
        }
        else
        {
            return false;
        }

        // No sign is allowed here or in either pattern, so negative amounts are rejected.
        if (!decimal.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var parsed) ||
            parsed > Max)
        {
            return false;
        }

        value = parsed;
        return true;
    }

    // Türkçe biçim: isteğe bağlı binlik NOKTA + en çok iki basamaklı, isteğe bağlı ondalık VİRGÜL.
    [GeneratedRegex(@"^(\d+|\d{1,3}(\.\d{3})+)(,\d{1,2})?$", RegexOptions.CultureInvariant)]
    private static partial Regex TurkishForm();

    // Noktalı ondalık: bir ya da iki ondalık basamak.
    [GeneratedRegex(@"^\d+\.\d{1,2}$", RegexOptions.CultureInvariant)]
    private static partial Regex DotDecimalForm();
}
