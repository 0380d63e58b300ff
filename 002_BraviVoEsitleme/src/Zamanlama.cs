/*
 * Describes when a sync runs, with a validity rule for each kind of schedule.
 */
namespace BraviVo.Esitleme;

/// <summary>
/// Unknown kinds are invalid. For SaatteBir, a null or zero interval is invalid.
/// </summary>
public sealed record Zamanlama(ZamanlamaTuru Tur, TimeOnly? Saat = null,
    IReadOnlyList<DayOfWeek>? Gunler = null, int? SaatAraligi = null)
{
    public static Zamanlama Elle { get; } = new(ZamanlamaTuru.Elle);
    /// <summary>
    /// Gunluk(9) gives 09:00. TimeOnly throws for an hour or minute out of range.
    /// </summary>
    public static Zamanlama Gunluk(int saat, int dakika = 0) => new(ZamanlamaTuru.Gunluk, new TimeOnly(saat, dakika));
    public static Zamanlama CanliIzleme { get; } = new(ZamanlamaTuru.CanliIzleme);

    /// <summary>Günlük saat ister; seçilen günler saat ve en az bir gün; saatte bir en az 1 saatlik aralık.</summary>
    public bool Gecerli => Tur switch
    {
        ZamanlamaTuru.Elle or ZamanlamaTuru.CanliIzleme => true,
        ZamanlamaTuru.Gunluk => Saat is not null,
        ZamanlamaTuru.SecilenGunler => Saat is not null && Gunler is { Count: > 0 },
        ZamanlamaTuru.SaatteBir => SaatAraligi is >= 1,
        _ => false,
    };
}

/// <summary>
/// Open-file settings: checking is on by default, and the other two options are off.
/// </summary>
public sealed record AcikDosyaAyarlari(
    bool Denetle = true,
    bool KapaninceEsitle = false,
    bool BaskaYerdeAcikUyarisi = false);
