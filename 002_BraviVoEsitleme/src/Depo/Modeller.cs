/*
 * Holds the settings model and its read result. Dogrula reports out-of-range fields before saving,
 * while Duzelt replaces them after loading so hand-edited files still load. AydinlatmaOkundu
 * records which notice text version the user has read.
 */
namespace BraviVo.Esitleme.Depo;

/// <summary>Kullanıcının uyarıyı okuduğu kayıt: okunan metnin sürümü ve okunduğu an.</summary>
public sealed record AydinlatmaKaydi(
    string MetinSurumu,
    DateTimeOffset An);

/// <summary>Genel eşitleme ayarı.</summary>
public sealed record EsitlemeAyarlari
{
    public const double EnKucukOran = 0.01;

    public const int EnUzunSaklamaGun = 3650;

    public AydinlatmaKaydi? AydinlatmaOkundu { get; init; }
    public BulutDosyaKarari VarsayilanBulutKarari { get; init; }
    public CakismaKurali VarsayilanCakisma { get; init; }
    /// <summary>
    /// These initial values are what Duzelt falls back to when a stored value is out of range.
    /// </summary>
    public int VarsayilanSurumSaklamaGun { get; init; } = 30;
    public double DegisimUyariOrani { get; init; } = DegisimHesabi.VarsayilanOran;
    public int DegisimUyariEnAz { get; init; } = DegisimHesabi.VarsayilanEnAz;
    public int? HizSiniriMBs { get; init; }
    public bool PildeCalis { get; init; }
    public int? RaporSaklamaGun { get; init; }
    public int? GecmisSaklamaGun { get; init; }

    /// <summary>Kabul edilemez değer var mı — EN kodları.</summary>
    public IReadOnlyList<string> Dogrula()
    {
        var gecersiz = false;
        // Enum.IsDefined rejects numeric values that name no member.
        if (!Enum.IsDefined(VarsayilanBulutKarari) || !Enum.IsDefined(VarsayilanCakisma)) gecersiz = true;
        var saklama = VarsayilanSurumSaklamaGun;
        if (saklama < 1 || saklama > EnUzunSaklamaGun) gecersiz = true;
        // The NaN check is needed because NaN fails every relational pattern and would otherwise
        // pass; 0.005, for example, is rejected as below EnKucukOran.
        if (double.IsNaN(DegisimUyariOrani) || DegisimUyariOrani is < EnKucukOran or > 1.0) gecersiz = true;
        if (DegisimUyariEnAz < 1) gecersiz = true;
        // Optional limits are valid when absent; a present speed limit of 0 or 100001 is rejected.
        if (HizSiniriMBs is { } m && m is < 1 or > 100_000) gecersiz = true;
        if (RaporSaklamaGun is { } r && r is < 1 or > EnUzunSaklamaGun) gecersiz = true;
        if (GecmisSaklamaGun is { } g && g is < 1 or > EnUzunSaklamaGun) gecersiz = true;
        // At most one code is returned, equal to DepoKodlari.AyarGecersiz, however many fields
        // fail.
        return gecersiz ? ["ESIT_DEPO_AYAR_GECERSIZ"] : [];
    }

    /// <summary>Elden yazılmış anlamsız değerler için iş kuralının uyguladığı düzeltim.</summary>
    public EsitlemeAyarlari Duzelt()
    {
        var varsayilanlar = new EsitlemeAyarlari();
        // Each field keeps a valid value or takes the default from a fresh instance; out-of-range
        // optional limits become null instead, so RaporSaklamaGun 5000 turns into no limit.
        var sonuc = this with
        {
            VarsayilanBulutKarari = Enum.IsDefined(VarsayilanBulutKarari) ? VarsayilanBulutKarari : varsayilanlar.VarsayilanBulutKarari,
            VarsayilanCakisma = Enum.IsDefined(VarsayilanCakisma) ? VarsayilanCakisma : varsayilanlar.VarsayilanCakisma,
            VarsayilanSurumSaklamaGun = VarsayilanSurumSaklamaGun is >= 1 and <= EnUzunSaklamaGun
                ? VarsayilanSurumSaklamaGun : varsayilanlar.VarsayilanSurumSaklamaGun,
            DegisimUyariOrani = !double.IsNaN(DegisimUyariOrani) && DegisimUyariOrani is >= EnKucukOran and <= 1.0
                ? DegisimUyariOrani : varsayilanlar.DegisimUyariOrani,
            DegisimUyariEnAz = DegisimUyariEnAz >= 1 ? DegisimUyariEnAz : varsayilanlar.DegisimUyariEnAz,
            HizSiniriMBs = HizSiniriMBs is { } m && m is < 1 or > 100_000 ? null : HizSiniriMBs,
            RaporSaklamaGun = RaporSaklamaGun is { } r && r is < 1 or > EnUzunSaklamaGun ? null : RaporSaklamaGun,
            GecmisSaklamaGun = GecmisSaklamaGun is { } g && g is < 1 or > EnUzunSaklamaGun ? null : GecmisSaklamaGun,
        };
        return sonuc;
    }

    /// <summary>Bu sürümün uyarısının kullanıcıya yeniden gösterilmesi gerekiyor mu.</summary>
    public bool AydinlatmaGerekli(string guncelMetinSurumu)
        => AydinlatmaOkundu is null || !string.Equals(AydinlatmaOkundu.MetinSurumu, guncelMetinSurumu, StringComparison.Ordinal);
}

/// <summary>
/// Pairs the repaired settings with the document's read status.
/// </summary>
public sealed record AyarOkuma(EsitlemeAyarlari Ayarlar, BelgeDurumu Durum);
