using System.Text;

namespace BraviVo.Core;

/// <summary>
/// Arama ve başlık eşleme için Türkçe katlama: küçük harf, aksansız (ç→c, ğ→g, ı/İ→i, ö→o, ş→s, ü→u).
/// </summary>
public static class TextFold
{
    /// <summary>Katlanmış harf ve rakamlar; boşluk ve noktalama atılır ("Mali Mühür" → "malimuhur").</summary>
    public static string Compact(string text) => Fold(text, keepSpaces: false);

    /// <summary>Katlanmış sözcükler, tek boşlukla ayrılmış ("Ayşe  Öz-Kaya" → "ayse oz kaya").</summary>
    public static string Tokens(string text) => Fold(text, keepSpaces: true);

    private static string Fold(string text, bool keepSpaces)
    {
        var output = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormC))
        {
            var folded = c switch
            {
                'ç' or 'Ç' => 'c',
                'ğ' or 'Ğ' => 'g',
                'ı' or 'I' or 'İ' or 'i' => 'i',
                'ö' or 'Ö' => 'o',
                'ş' or 'Ş' => 's',
                'ü' or 'Ü' => 'u',
                _ => char.ToLowerInvariant(c),
            };
            if (char.IsLetterOrDigit(folded))
            {
                // Katlanmamış aksanlı harfler (â, î, û) taban harfine iner.
                var basic = folded.ToString().Normalize(NormalizationForm.FormD)[0];
                output.Append(basic);
            }
            else if (keepSpaces && output.Length > 0 && output[^1] != ' ')
            {
                output.Append(' ');
            }
        }
        return output.ToString().TrimEnd();
    }
}
