/*
 * Carries path-validation results and the set of protected roots that sync pairs must stay out of.
 * KorunanKokler runs each given root through GuvenliYol.KokDogrula when it is constructed and
 * keeps only the normalized form, so Icinde expects a path that is already normalized.
 */
namespace BraviVo.Esitleme;

/// <summary>Kök yolu doğrularken döndürülen yapısal sonuç.</summary>
public sealed record YolSonucu(bool Gecerli, string? Kod, string? Normal, string? Uyari = null)
{
    public static YolSonucu Gecersiz(string kod) => new(false, kod, null);
}

/// <summary>Kaynak-hedef çiftini doğrularken döndürülen yapısal sonuç.</summary>
public sealed record CiftSonucu(bool Gecerli, string? Kod, string? KaynakNormal, string? HedefNormal)
{
    public static CiftSonucu Gecersiz(string kod) => new(false, kod, null, null);
}

/// <summary>Eşitleme çiftlerinin dokunmaması gereken korunan kökler.</summary>
public sealed class KorunanKokler
{
    public IReadOnlyList<string> Yollar { get; }
    public IReadOnlyList<string> YalnizKendisi { get; }

    public KorunanKokler(IEnumerable<string> yollar, IEnumerable<string>? yalnizKendisi = null)
    {
        Yollar = Dogrula(yollar, nameof(yollar));
        YalnizKendisi = Dogrula(yalnizKendisi ?? Array.Empty<string>(), nameof(yalnizKendisi));
    }

    /// <summary>
    /// Throws ArgumentException at the first root that fails and names the offending parameter, so
    /// no partial set is kept.
    /// </summary>
    private static List<string> Dogrula(IEnumerable<string> yollar, string ad)
    {
        var normaller = new List<string>();
        foreach (var y in yollar)
        {
            var sonuc = GuvenliYol.KokDogrula(y);
            if (!sonuc.Gecerli)
                throw new ArgumentException($"Protected root is not a valid path.", ad);
            normaller.Add(sonuc.Normal!);
        }

        return normaller;
    }

    /// <summary>
    /// A Yollar root matches when containment holds in either direction, so paths under it and
    /// paths enclosing it both count. A YalnizKendisi root needs containment both ways.
    /// </summary>
    public bool Icinde(string normalYol) =>
        Yollar.Any(p =>
            GuvenliYol.IcindeMi(p, normalYol) || GuvenliYol.IcindeMi(normalYol, p)) ||
        YalnizKendisi.Any(p =>
            GuvenliYol.IcindeMi(p, normalYol) && GuvenliYol.IcindeMi(normalYol, p));

    /// <summary>
    /// Built once, through the same validation as any other instance. These roots go into Yollar,
    /// and YalnizKendisi stays empty.
    /// </summary>
    public static KorunanKokler Varsayilan { get; } = new(
        new[] { @"C:\Windows", @"C:\Program Files", @"C:\Program Files (x86)", @"C:\ProgramData" });
}
