/*
 * Builds one pair's run report from its plan and per-action results, and folds several pairs'
 * reports into one short notice with display texts. RaporOlusturucu.Olustur turns each result and
 * each skipped plan item into a report row. It counts only completed actions for the copy, update,
 * delete and byte totals, and asks DegisimHesabi whether the change share is red.
 * CalismaBildirimi.Olustur then sums those counts across reports, and the notice's texts are
 * computed from the sums.
 */
using System.Globalization;

namespace BraviVo.Esitleme;

/// <summary>Uygulanan bir eylemin sonucu; Kod yalnız hata ya da ertelemede dolar.</summary>
public sealed record EylemSonucu(EsitlemeEylemi Eylem, EylemDurumu Durum, string? Kod = null);

/// <summary>Bulutta duran dosyalar için karar ve sonuçları.</summary>
public sealed record BulutKullanimi(BulutDosyaKarari Karar, int Indirilen, int Atlanan, int Sorulacak);

/// <summary>Rapor satırı; Islem: Kopyala, Guncelle, Sil, AdDegistir, Hata, Ertelendi, Atlandı, Doğrulama.</summary>
public sealed record RaporSatiri(string Yol, string Islem, string? Kod, Taraf? Taraf, long Boyut);

/// <summary>
/// Filled by RaporOlusturucu.Olustur. Cakisma comes from the plan summary, not from results, and
/// Bayt sums only completed copies and updates.
/// </summary>
public sealed record RaporSayilari
{
    public int Kopyalanan { get; init; }
    public int Guncellenen { get; init; }
    public int Cakisma { get; init; }
    public int Silinen { get; init; }
    public int SurumeAlinan { get; init; }
    public int Ayni { get; init; }
    public int Atlanan { get; init; }
    public int Ertelenen { get; init; }
    public int Hata { get; init; }
    public long Bayt { get; init; }
}

/// <summary>Bir çiftin bir çalışmasının raporu.</summary>
public sealed record CalismaRaporu
{
    public Guid GorevId { get; init; }
    public Guid CiftId { get; init; }
    public EsitlemeKipi Kip { get; init; }
    public DateTimeOffset Baslangic { get; init; }
    public DateTimeOffset Bitis { get; init; }
    public string? HataKodu { get; init; }
    public DegisimUyarisi Degisim { get; init; } = new(false, 0, 0, 0);
    public IReadOnlyList<RaporSatiri> Satirlar { get; init; } = [];
    public IReadOnlyList<string> Uyarilar { get; init; } = [];
    public RaporSayilari Sayilar { get; init; } = new();
    public BulutKullanimi? Bulut { get; init; }
}

/// <summary>Bir çalışmanın kısa özeti: bildirimde, geçmişte ve ilerleme kaydında gösterilir.</summary>
public sealed record CalismaBildirimi(int Kopyalanan, int Degisen, int Silinen, int Toplam, bool Kirmizi,
    double Oran, int Hata, int Ertelenen, string? HataKodu, BulutKullanimi? Bulut)
{
    /// <summary>
    /// As Olustur fills it, Toplam is copies plus changed plus deleted. A run with only errors,
    /// postponements or skips therefore still shows the no-change text.
    /// </summary>
    public string Metin => Toplam == 0
        ? "Değişiklik yok"
        : $"{Kopyalanan} dosya kopyalandı, {Degisen} değişti, {Silinen} silindi";

    /// <summary>
    /// The postponed and error parts are appended only when nonzero. For example, Ertelenen 2 and
    /// Hata 0 add " · Sonraya kalan 2" and nothing for errors.
    /// </summary>
    public string Ayrinti => $"Kopyalanan {Kopyalanan} · Değişen {Degisen} · Silinen {Silinen}"
        + (Ertelenen > 0 ? $" · Sonraya kalan {Ertelenen}" : "")
        + (Hata > 0 ? $" · Hata {Hata}" : "");

    /// <summary>
    /// Oran is a fraction: 0.375 becomes 37.5 and prints as "%38" under the "0" format. The
    /// invariant culture keeps the digits independent of the user's locale. The text is empty when
    /// the notice is not red.
    /// </summary>
    public string KirmiziMetin => Kirmizi
        ? $"Dosyaların %{(Oran * 100).ToString("0", CultureInfo.InvariantCulture)} kadarı değişti ya da silindi; sonucu inceleyin."
        : "";

    /// <summary>Çiftlerin raporlarını tek bildirimde toplar.</summary>
    public static CalismaBildirimi Olustur(IReadOnlyList<CalismaRaporu> raporlar)
    {
        int kopya = raporlar.Sum(r => r.Sayilar.Kopyalanan);
        // Conflicts count as changed files in the notice, next to updates.
        int degisen = raporlar.Sum(r => r.Sayilar.Guncellenen + r.Sayilar.Cakisma);
        int silinen = raporlar.Sum(r => r.Sayilar.Silinen);
        // Only reports that carry cloud information take part in the cloud summary.
        var bulutlu = raporlar.Where(r => r.Bulut is not null).Select(r => r.Bulut!).ToList();
        // Oran is the highest share among the reports; DefaultIfEmpty makes it 0 for an empty list
        // instead of letting Max throw. The error code is the first non-null one, red means any
        // report is red, and the cloud decision comes from the first cloud report while its counts
        // are summed.
        return new CalismaBildirimi(kopya, degisen, silinen, kopya + degisen + silinen,
            raporlar.Any(r => r.Degisim.Kirmizi), raporlar.Select(r => r.Degisim.Oran).DefaultIfEmpty(0).Max(),
            raporlar.Sum(r => r.Sayilar.Hata), raporlar.Sum(r => r.Sayilar.Ertelenen),
            raporlar.Select(r => r.HataKodu).FirstOrDefault(k => k is not null),
            bulutlu.Count == 0 ? null : new BulutKullanimi(bulutlu[0].Karar, bulutlu.Sum(b => b.Indirilen),
                bulutlu.Sum(b => b.Atlanan), bulutlu.Sum(b => b.Sorulacak)));
    }
}

/// <summary>Plan ve eylem sonuçlarından çiftin raporunu kurar.</summary>
public static class RaporOlusturucu
{
    public static CalismaRaporu Olustur(Guid gorevId, Guid ciftId, EsitlemePlani plan,
        IReadOnlyList<EylemSonucu> sonuclar, DateTimeOffset baslangic, DateTimeOffset bitis,
        double oran, int enAz, BulutDosyaKarari bulut)
    {
        var satirlar = new List<RaporSatiri>();
        foreach (var s in sonuclar)
        {
            var e = s.Eylem;
            // Completed folder creations and deletions get no row, but failed or postponed ones
            // do.
            if (e.Tur is EylemTuru.KlasorOlustur or EylemTuru.KlasorSil && s.Durum == EylemDurumu.Tamam) continue;
            // The row's operation is the action type's name unless the result failed or was
            // postponed.
            string islem = s.Durum switch
            {
                EylemDurumu.Hata => "Hata",
                EylemDurumu.Ertelendi => "Ertelendi",
                _ => e.Tur.ToString(),
            };
            // A result without its own code falls back to the action's reason. The side recorded
            // is the action's target side.
            satirlar.Add(new RaporSatiri(e.Yol, islem, s.Kod ?? e.Neden, e.Hedef, e.Boyut));
        }
        // Plan items skipped before execution get rows too, with size 0.
        foreach (var a in plan.Atlananlar)
            satirlar.Add(new RaporSatiri(a.Yol, a.Ertelendi ? "Ertelendi" : "Atlandı", a.Kod, a.Taraf, 0));

        // Only completed actions feed the copy, update, delete, version and byte counts.
        var tamam = sonuclar.Where(s => s.Durum == EylemDurumu.Tamam).Select(s => s.Eylem).ToList();
        // Conflict steps are kept out of the copy and update counts because Cakisma is taken from
        // the plan summary. Ertelenen adds plan-postponed items to postponed results, while Hata
        // counts failed results whatever their type.
        var sayilar = new RaporSayilari
        {
            Kopyalanan = tamam.Count(e => e.Tur == EylemTuru.Kopyala && !e.CakismaAdimi),
            Guncellenen = tamam.Count(e => e.Tur == EylemTuru.Guncelle && !e.CakismaAdimi),
            Cakisma = plan.Ozet.Cakisma,
            Silinen = tamam.Count(e => e.Tur == EylemTuru.Sil),
            SurumeAlinan = tamam.Count(e => e.SurumYolu is not null),
            Ayni = plan.Ayniler.Count,
            Atlanan = plan.Atlananlar.Count(a => !a.Ertelendi),
            Ertelenen = plan.Atlananlar.Count(a => a.Ertelendi) + sonuclar.Count(s => s.Durum == EylemDurumu.Ertelendi),
            Hata = sonuclar.Count(s => s.Durum == EylemDurumu.Hata),
            Bayt = tamam.Where(e => e.Tur is EylemTuru.Kopyala or EylemTuru.Guncelle).Sum(e => e.Boyut),
        };
        // Updates, deletes and conflicts are weighed against the plan's both-sides count, with the
        // caller's oran and enAz passed through unchanged.
        var degisim = DegisimHesabi.Hesapla(sayilar.Guncellenen, sayilar.Silinen, sayilar.Cakisma,
            plan.Ozet.IkiTarafta, oran, enAz);
        var uyarilar = plan.Uyarilar.ToList();
        // The plan's warnings are copied by ToList, so adding the red code leaves the plan itself
        // untouched.
        if (degisim.Kirmizi) uyarilar.Add(degisim.Kod);
        // Bulut is always set here. Downloads count completed actions flagged BulutIndir, skips
        // count plan items with the BuluttaAtlandi code, and pending questions come from the plan
        // summary; HataKodu is not set.
        return new CalismaRaporu
        {
            GorevId = gorevId, CiftId = ciftId, Kip = plan.Kip, Baslangic = baslangic, Bitis = bitis,
            Degisim = degisim, Satirlar = satirlar, Uyarilar = uyarilar, Sayilar = sayilar,
            Bulut = new BulutKullanimi(bulut, tamam.Count(e => e.BulutIndir),
                plan.Atlananlar.Count(a => a.Kod == EsitKodlari.BuluttaAtlandi), plan.Ozet.BulutSorusuBekleyen),
        };
    }
}
