/*
 * Defines the serializable sync-task model and checks it before use. A task holds one or more
 * source→target pairs plus schedule, retention and filter settings. GorevSablonlari builds a ready
 * task. GorevDogrulayici.Dogrula collects every rule violation as a distinct code instead of
 * stopping at the first one. Pairs are first normalized through GuvenliYol.CiftDogrula, and only
 * the pairs that pass are then checked against each other for overlapping targets or loops.
 */
namespace BraviVo.Esitleme;

/// <summary>Bir eşleme çifti: kaynak → hedef ve yazma kipi.</summary>
public sealed record KlasorCifti(
    Guid Id,
    string Kaynak,
    string Hedef,
    EsitlemeKipi Kip = EsitlemeKipi.Guncelle)
{
    /// <summary>Bu çiftin yazdığı kökler. İki yönlü her çift iki kök üretir.</summary>
    public IReadOnlyList<string> YazilanKokler =>
        Kip == EsitlemeKipi.IkiYonlu ? [Hedef, Kaynak] : [Hedef];
}

/// <summary>Düz, serileştirilebilir eşitleme görevi tanımı.</summary>
public sealed record EsitlemeGorevi
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Ad { get; init; } = "";
    public GorevSablonu Sablon { get; init; }
    public IReadOnlyList<KlasorCifti> Ciftler { get; init; } = Array.Empty<KlasorCifti>();
    public Zamanlama Zamanlama { get; init; } = Zamanlama.Elle;
    public int SurumSaklamaGun { get; init; } = 30;

    public Suzgec Suzgec { get; init; } = Suzgec.Varsayilan;
    public CakismaKurali Cakisma { get; init; }
    public BulutDosyaKarari Bulut { get; init; }
    public AcikDosyaAyarlari AcikDosya { get; init; } = new(true, false, false);
    public bool SikiKip { get; init; }
    public double DegisimUyariOrani { get; init; } = DegisimHesabi.VarsayilanOran;
    public int DegisimUyariEnAz { get; init; } = DegisimHesabi.VarsayilanEnAz;
}

/// <summary>Hazır görev kalıpları; her biri eksiksiz, çalıştırılabilir bir görev üretir.</summary>
public static class GorevSablonlari
{
    /// <summary>
    /// The single pair uses Guncelle, so the task passes the YedekAl template rule in Dogrula.
    /// Retention is set to the same 30 days as the record default.
    /// </summary>
    public static EsitlemeGorevi YedekAl(string ad, string kaynak, string hedef) => new()
    {
        Ad = ad,
        Sablon = GorevSablonu.YedekAl,
        Ciftler = [new KlasorCifti(Guid.NewGuid(), kaynak, hedef, EsitlemeKipi.Guncelle)],
        Zamanlama = Zamanlama.Gunluk(22, 0),
        SurumSaklamaGun = 30,
    };
}

/// <summary>Görev doğrulama kuralları.</summary>
public static class GorevDogrulayici
{
    public const int EnUzunAd = 80;
    public const int EnCokCift = 50;

    /// <param name="gorev">Doğrulanacak görev; olduğu gibi doğrulanır.</param>
    /// <param name="korunan">Çiftlerin girmemesi gereken korunan kökler.</param>
    /// <returns>Yinelenmeyen hata kodları; geçerli bir görevde boş.</returns>
    public static IReadOnlyList<string> Dogrula(
        EsitlemeGorevi gorev,
        KorunanKokler? korunan = null)
    {
        // Codes are added only through the local Ekle, which skips duplicates, so several pairs
        // failing the same way produce that code once.
        var nedenler = new List<string>();

        if (string.IsNullOrWhiteSpace(gorev.Ad) || gorev.Ad.Length > EnUzunAd
            || gorev.Ad.Any(char.IsControl))
            Ekle("ESIT_GOREV_ADI_GECERSIZ");

        if (gorev.Ciftler.Count == 0) Ekle("ESIT_CIFT_YOK");
        // More than EnCokCift (50) pairs is reported as ESIT_YOL_GECERSIZ, while 0 pairs gives
        // ESIT_CIFT_YOK. Both limits are checked on their own.
        if (gorev.Ciftler.Count > EnCokCift) Ekle("ESIT_YOL_GECERSIZ");

        if (!gorev.Zamanlama.Gecerli) Ekle("ESIT_ZAMANLAMA_GECERSIZ");
        // Retention must lie from 1 through Depo.EsitlemeAyarlari.EnUzunSaklamaGun inclusive, so 0
        // or a negative value fails.
        if (gorev.SurumSaklamaGun is < 1 or > Depo.EsitlemeAyarlari.EnUzunSaklamaGun) Ekle("ESIT_SURUM_SURESI_GECERSIZ");

        // YedekAl şablonu yalnızca tek yönlü güncelleme kipine izin verir.
        if (gorev.Sablon == GorevSablonu.YedekAl &&
            gorev.Ciftler.Any(c => c.Kip != EsitlemeKipi.Guncelle))
            Ekle("ESIT_SABLON_KIP_UYUMSUZ");

        // Holds each valid pair with its normalized source and target. Pairs that fail validation
        // are left out, so the cross-pair check below never sees them.
        var gecerliler = new List<(KlasorCifti cift, string anahtarKaynak, string anahtarHedef)>();
        foreach (var cift in gorev.Ciftler)
        {
            var sonuc = GuvenliYol.CiftDogrula(cift.Kaynak, cift.Hedef, korunan);
            if (!sonuc.Gecerli) { Ekle(sonuc.Kod); continue; }
            gecerliler.Add((cift, sonuc.KaynakNormal!, sonuc.HedefNormal!));
        }

        // A code is added only when CiftlerCakisiyor returns a non-null value.
        if (CiftlerCakisiyor(gecerliler.Select(v => (v.anahtarKaynak, v.anahtarHedef)).ToList())
            is { } ciftKodu)
            Ekle(ciftKodu);

        return nedenler;

        void Ekle(string kod)
        {
            if (!nedenler.Contains(kod)) nedenler.Add(kod);
        }
    }

    /// <summary>İki çiftin hedefleri eşit ya da iç içeyse <c>ESIT_HEDEF_CAKISMASI</c>, iki çift birbirinin tersiyse <c>ESIT_DONGU</c> döndürür; aksi halde null.</summary>
    public static string? CiftlerCakisiyor(IReadOnlyList<(string a, string b)> ciftler)
    {
        string? dongu = null;
        for (var i = 0; i < ciftler.Count; i++)
        {
            for (var j = i + 1; j < ciftler.Count; j++)
            {
                var x = ciftler[i];
                var y = ciftler[j];

                // A target overlap returns at once and so takes precedence over a loop. A loop
                // found earlier is only remembered while the scan goes on. Example: pairs (A→B)
                // and (B→A) yield ESIT_DONGU unless some two pairs have overlapping targets, in
                // which case ESIT_HEDEF_CAKISMASI is returned instead.
                if (GuvenliYol.IcindeMi(x.b, y.b) || GuvenliYol.IcindeMi(y.b, x.b))
                    return "ESIT_HEDEF_CAKISMASI";
                if (Esit(x.a, y.b) && Esit(x.b, y.a)) dongu = "ESIT_DONGU";
            }
        }

        return dongu;
    }

    /// <summary>
    /// Trailing backslashes are trimmed after AdAnahtari.Siki, so a final separator alone does not
    /// make two paths unequal. The comparison is ordinal.
    /// </summary>
    private static bool Esit(string a, string b) => string.Equals(
        AdAnahtari.Siki(a).TrimEnd('\\'),
        AdAnahtari.Siki(b).TrimEnd('\\'),
        StringComparison.Ordinal);
}
