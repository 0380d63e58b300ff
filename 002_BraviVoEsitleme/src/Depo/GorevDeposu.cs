/*
 * Keeps sync task records in a JSON document guarded by a lock file, and marks each record with
 * the validation codes it fails. Listele waits briefly for the lock and reads with or without it,
 * telling the reader which case applies. Kaydet first cleans a record and rejects it if any code
 * remains. Under the write lock it then reads the document, replaces or appends the record by
 * Gorev.Id, stamps its times and writes the document back. KaydiSil does the same
 * read-modify-write under that lock to remove a record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraviVo.Esitleme.Depo;

public sealed record GorevKaydi
{
    public EsitlemeGorevi Gorev { get; init; } = new();
    public IReadOnlyList<Guid> BulutCiftleri { get; init; } = [];
    public IReadOnlyList<YurtDisiOnayi> Onaylar { get; init; } = [];
    public BulutDosyaKarari? BulutKarari { get; init; }
    public bool Duraklatildi { get; init; }
    public DateTimeOffset Olusturma { get; init; }
    public DateTimeOffset Guncelleme { get; init; }

    public EsitlemeGorevi EtkinGorev(EsitlemeAyarlari ayarlar)
    {
        // Shallow copies made with `with`, so giving Bulut to the copy leaves the stored Gorev unchanged.
        var etkin = Gorev with { };
        etkin = etkin with { Bulut = BulutKarari ?? ayarlar.VarsayilanBulutKarari };
        return etkin;
    }

    /// <summary>
    /// Grouping key used by Kaydet, so at most one consent survives per pair and normalised target
    /// root.
    /// </summary>
    internal static (Guid CiftId, string Kok) OnayAnahtari(YurtDisiOnayi o)
        => (o.CiftId, KokAnahtari(o.Hedef));

    public static bool AyniKok(string a, string b) => KokAnahtari(a) == KokAnahtari(b);

    /// <summary>
    /// Trailing backslashes are dropped after AdAnahtari.Siki, so "D:\Yedek\" and "D:\Yedek" give
    /// the same key.
    /// </summary>
    private static string KokAnahtari(string kok) => AdAnahtari.Siki(kok).TrimEnd('\\');

    /// <summary>
    /// Needs no consent when the pair is not a cloud pair and no service was detected. Otherwise it
    /// uses the consent whose root matches, falling back to the pair's first consent. It then
    /// checks text version, service (only if one was detected, case-insensitive) and root, in that
    /// order, and reports the first mismatch.
    /// </summary>
    public OnayEksikligi OnayDurumu(Guid ciftId, string guncelMetinSurumu, string? algilananHizmet, string hedef)
    {
        if (!BulutCiftleri.Contains(ciftId) && algilananHizmet is null) return OnayEksikligi.Yok;

        var adaylar = Onaylar.Where(o => o.CiftId == ciftId).ToList();
        if (adaylar.Count == 0) return OnayEksikligi.OnayYok;
        var eslesen = adaylar.FirstOrDefault(o => AyniKok(o.Hedef, hedef)) ?? adaylar[0];
        if (!string.Equals(eslesen.MetinSurumu, guncelMetinSurumu, StringComparison.Ordinal))
            return OnayEksikligi.MetinSurumuDegisti;
        if (algilananHizmet is not null
            && !string.Equals(eslesen.Hizmet, algilananHizmet, StringComparison.OrdinalIgnoreCase))
            return OnayEksikligi.HizmetDegisti;
        if (!AyniKok(eslesen.Hedef, hedef)) return OnayEksikligi.HedefDegisti;
        return OnayEksikligi.Yok;
    }
}

public sealed record YuklenenGorev(GorevKaydi Kayit, IReadOnlyList<string> Kodlar)
{
    /// <summary>
    /// A record is valid only when validation produced no codes at all.
    /// </summary>
    public bool Gecerli => Kodlar.Count == 0;
}

public sealed record GorevListesi(IReadOnlyList<YuklenenGorev> Gorevler, BelgeDurumu Durum);

internal sealed class GorevlerVerisi
{
    public List<GorevKaydi> Gorevler { get; set; } = [];
}

/// Esitleme gorevlerinin kalici deposu. Her gorev kendi id'si ile anilir.
public sealed class GorevDeposu
{
    public const int SemaSurumu = 1;
    /// <summary>
    /// Listele waits at most this long for the lock before reading without it.
    /// </summary>
    private static readonly TimeSpan OkumaBekleme = TimeSpan.FromMilliseconds(250);
    private readonly DepoBaglami _b;
    private readonly JsonBelge<GorevlerVerisi> _belge;
    private readonly KorunanKokler _korunan;

    public GorevDeposu(DepoBaglami baglam, KorunanKokler? korunan = null)
    {
        _b = baglam;
        _belge = new(baglam.Klasor.Gorevler, SemaSurumu, () => new(), baglam.Saat);
        _korunan = korunan ?? KorunanKokler.Varsayilan;
    }

    private string KilitYolu => _b.Klasor.Kilit("gorevler");

    public GorevListesi Listele()
    {
        _b.Klasor.Hazirla();
        BelgeOkuma<GorevlerVerisi> oku;
        // A null lock means the wait timed out; the read still happens, and Oku is told whether
        // the lock is held.
        using (DepoKilidi? k = DepoKilidi.Dene(KilitYolu, OkumaBekleme))
            oku = _belge.Oku(k is not null);
        return new([.. oku.Deger.Gorevler.Select(Isaretle)], oku.Durum);
    }

    /// <summary>
    /// Reads the whole document on each call, and returns records even when they carry validation
    /// codes.
    /// </summary>
    public GorevKaydi? Bul(Guid id) =>
        Listele().Gorevler.Select(g => g.Kayit).FirstOrDefault(k => k.Gorev.Id == id);

    private YuklenenGorev Isaretle(GorevKaydi k) => new(k, KodlariBul(k));

    private IReadOnlyList<string> KodlariBul(GorevKaydi k)
    {
        var kodlar = GorevDogrulayici.Dogrula(k.Gorev, _korunan).ToList();
        // Flags any cloud pair that has no consent entry at all.
        if (k.BulutCiftleri.Any(c => k.Onaylar.All(o => o.CiftId != c))) kodlar.Add("ESIT_ONAY_GEREKLI");
        // Flags any cloud pair id that is not one of the task's pairs; after Kaydet's cleaning
        // this cannot arise there.
        if (k.BulutCiftleri.Any(c => k.Gorev.Ciftler.All(p => p.Id != c))) kodlar.Add("ESIT_YOL_GECERSIZ");
        return kodlar;
    }

    public GorevKaydi Kaydet(GorevKaydi kayit)
    {
        // Drops duplicate and unknown cloud pairs and consents for unknown pairs; on duplicate
        // keys the last consent in list order wins.
        var temiz = kayit with
        {
            BulutCiftleri = [.. kayit.BulutCiftleri.Distinct().Where(c => kayit.Gorev.Ciftler.Any(p => p.Id == c))],
            Onaylar = [.. kayit.Onaylar.Where(o => kayit.Gorev.Ciftler.Any(p => p.Id == o.CiftId))
                .GroupBy(GorevKaydi.OnayAnahtari).Select(g => g.Last())]
        };
        var kodlar = KodlariBul(temiz);
        if (kodlar.Count > 0) throw new DepoGecersizHatasi("ESIT_DEPO_GOREV_GECERSIZ", kodlar);

        _b.Klasor.Hazirla();
        // Read, change and write all happen while the lock is held, so concurrent saves do not
        // overwrite each other's records.
        using var kilit = DepoKilidi.Al(KilitYolu, _b.YazmaBekleme);
        var verisi = _belge.Oku(true).Deger;
        var simdi = _b.Saat();
        var once = verisi.Gorevler.FirstOrDefault(g => g.Gorev.Id == temiz.Gorev.Id);
        // A stored creation time is kept; otherwise the caller's value is used, or now if it is
        // default.
        var yazilacak = temiz with
        {
            Olusturma = once?.Olusturma ?? (temiz.Olusturma == default ? simdi : temiz.Olusturma),
            Guncelleme = simdi
        };
        var indis = verisi.Gorevler.FindIndex(g => g.Gorev.Id == yazilacak.Gorev.Id);
        if (indis >= 0) verisi.Gorevler[indis] = yazilacak;
        else verisi.Gorevler.Add(yazilacak);
        _belge.Yaz(verisi, true);
        return yazilacak;
    }

    internal bool KaydiSil(Guid id)
    {
        using var kilit = DepoKilidi.Al(KilitYolu, _b.YazmaBekleme);
        var verisi = _belge.Oku(true).Deger;
        // Nothing is written when no record matched the id.
        if (verisi.Gorevler.RemoveAll(g => g.Gorev.Id == id) == 0) return false;
        _belge.Yaz(verisi, true);
        return true;
    }
}
