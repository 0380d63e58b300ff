namespace BraviVo.Esitleme;

public sealed record Zamanlama(ZamanlamaTuru Tur, TimeOnly? Saat = null,
    IReadOnlyList<DayOfWeek>? Gunler = null, int? SaatAraligi = null)
{
    /// <summary>
    /// Elle and CanliIzleme are shared single instances.
    /// </summary>
    public static Zamanlama Elle { get; } = new(ZamanlamaTuru.Elle);
    /// <summary>
    /// TimeOnly throws if saat is outside 0–23 or dakika outside 0–59.
    /// </summary>
    public static Zamanlama Gunluk(int saat, int dakika = 0) => new(ZamanlamaTuru.Gunluk, new TimeOnly(saat, dakika));
    public static Zamanlama CanliIzleme { get; } = new(ZamanlamaTuru.CanliIzleme);
}

public sealed record AcikDosyaAyarlari(
    bool Denetle = true,
    bool KapaninceEsitle = false,
    bool BaskaYerdeAcikUyarisi = false);
