using System.Text;

namespace BraviVo.Esitleme;

/// <summary>
/// Yol anahtarları. Siki, Windows'un ad karşılaştırması gibi büyük/küçük harf ayırmaz (i/I bir,
/// ı ve İ ayrı kalır); Normalize harfleri korur. İkisi de ayırıcıya dokunmaz.
/// </summary>
public static class AdAnahtari
{
    public static string Normalize(string yol)
        => yol.IsNormalized(NormalizationForm.FormC) ? yol : yol.Normalize(NormalizationForm.FormC);

    public static string Siki(string yol) => Normalize(yol).ToUpperInvariant();

    /// <summary>"a/b/c" → "a/b"; üst yoksa "".</summary>
    public static string Ust(string yol)
    {
        int i = yol.LastIndexOf('/');
        return i < 0 ? "" : yol[..i];
    }

    /// <summary>"a/b/c" → "c".</summary>
    public static string Son(string yol) => yol[(yol.LastIndexOf('/') + 1)..];

    /// <summary>İki ad yalnız büyük/küçük harfle ayrışıyor mu.</summary>
    public static bool BuyukKucukFarkiVar(string a, string b)
        => !string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal)
            && string.Equals(Siki(a), Siki(b), StringComparison.Ordinal);

    /// <summary>i/ı/I/İ harflerini bire indirir: yalnız bu harflerle ayrışan adlar aynı sonucu verir.</summary>
    internal static string IKatlanmis(string anahtar)
        => anahtar.Replace('ı', 'I').Replace('İ', 'I');
}
