/*
 * Loads a task's baseline from its snapshot, falling back to the backup snapshot, then replays the
 * change journal on top. A journal is replayed only when its generation matches the chosen
 * snapshot's generation. Plain loading only reads files. The repairing load used by Ac also
 * changes the files: it quarantines broken files, rewrites the primary from the backup, and
 * deletes stale journals. Ac takes the per-task lock before it repairs and passes that lock to the
 * returned session, which then owns it.
 */
using System;
using BraviVo.Esitleme;
using System.Collections.Generic;
using System.IO;

namespace BraviVo.Esitleme.Depo;

/// <summary>Taban belgesini ve değişiklik günlüğünü yükler, değiştirir ve atomik yazar.</summary>
public sealed class TabanDeposu
{
    /// <summary>
    /// The session writes a checkpoint once this many changes are pending, or once
    /// VarsayilanNoktaSuresi has passed since the last checkpoint, whichever comes first.
    /// </summary>
    public const int VarsayilanNoktaDosyaSayisi = 500;
    public static readonly TimeSpan VarsayilanNoktaSuresi = TimeSpan.FromSeconds(30);

    private readonly DepoBaglami _b;
    private readonly int _noktaSayisi;
    private readonly TimeSpan _noktaSuresi;

    public TabanDeposu(DepoBaglami baglam, int noktaDosyaSayisi = VarsayilanNoktaDosyaSayisi,
        TimeSpan? noktaSuresi = null)
    {
        _b = baglam;
        _noktaSayisi = noktaDosyaSayisi;
        _noktaSuresi = noktaSuresi ?? VarsayilanNoktaSuresi;
    }

    public TabanYuklemesi Yukle(Guid gorevId) =>
        YukleVeNesil(gorevId, onar: false).yukleme;

    /// <summary>
    /// Returns the load result, the snapshot generation that journal entries must match, and
    /// whether a file came from a newer format version.
    /// </summary>
    internal (TabanYuklemesi yukleme, long nesil, bool dahaYeniSurum) YukleVeNesil(
        Guid gorevId, bool onar)
    {
        var klasor = _b.Klasor;
        var (snap, dahaYeni, asil) = Snapshot(klasor.Taban(gorevId));
        (TabanBicimi.Snapshot? temel, bool dahaYeni, bool _) secilen = (snap, false, asil);
        var durum = TabanDurumu.Tamam;
        // The primary snapshot is missing or unreadable, so the backup decides. A readable backup
        // is used and, when repairing, rewritten as the primary. If neither file exists, the task
        // starts empty at generation 0. Files that exist but are unreadable count as corrupt.
        if (snap is null)
        {
            if (dahaYeni)
                return (new TabanYuklemesi(Taban.Bozuk, TabanDurumu.DahaYeniSurum, 0, false), 0, true);
            var (yedek, dahaYeniYedek, yedekVar) = Snapshot(klasor.TabanYedek(gorevId));
            if (yedek is not null)
            {
                secilen = (yedek, false, false);
                durum = TabanDurumu.YedektenKurtarildi;
                if (onar)
                {
                    // The primary is quarantined only if a file was actually present, so an absent
                    // primary is simply recreated from the backup.
                    if (asil)
                        AtomikDosya.KarantinayaAl(klasor.Taban(gorevId), _b.Saat());
                    AtomikDosya.Yaz(klasor.Taban(gorevId), akim =>
                        TabanBicimi.SnapshotYaz(akim, yedek.Nesil, yedek.Kayitlar), false);
                }
            }
            else if (dahaYeniYedek)
            {
                return (new TabanYuklemesi(Taban.Bozuk, TabanDurumu.DahaYeniSurum, 0, false), 0, true);
            }
            else if (!asil && !yedekVar)
            {
                return Gunlukle(gorevId, 0, [], TabanDurumu.Yok, onar);
            }
            else
            {
                if (onar)
                {
                    AtomikDosya.KarantinayaAl(klasor.Taban(gorevId), _b.Saat());
                    AtomikDosya.KarantinayaAl(klasor.TabanYedek(gorevId), _b.Saat());
                    // The journal is deleted because both snapshots are gone and it has nothing
                    // valid to apply to.
                    try { File.Delete(klasor.TabanGunluk(gorevId)); }
                    catch (IOException) { }
                }
                return new(new TabanYuklemesi(Taban.Bozuk, TabanDurumu.Bozuk, 0, false), 0, false);
            }
        }
        return Gunlukle(gorevId, secilen.temel!.Nesil, secilen.temel.Kayitlar, durum, onar);
    }

    /// <summary>
    /// Duplicate keys in the snapshot resolve to the last record. A journal from another generation
    /// is ignored and, when repairing, deleted.
    /// </summary>
    private (TabanYuklemesi, long, bool) Gunlukle(Guid gorevId, long nesil,
        IReadOnlyList<TabanKaydi> kayitlar, TabanDurumu durum, bool onar)
    {
        var sozluk = new Dictionary<string, TabanKaydi>(kayitlar.Count, StringComparer.Ordinal);
        foreach (var kayit in kayitlar)
            sozluk[kayit.Anahtar] = kayit;
        var gunlukVeri = AtomikDosya.Oku(_b.Klasor.TabanGunluk(gorevId));
        var uygulanan = 0;
        var bozuk = false;
        if (gunlukVeri is not null && TabanBicimi.GunlukNesli(gunlukVeri) == nesil)
        {
            (uygulanan, bozuk, _) = TabanBicimi.GunlukUygula(gunlukVeri, sozluk);
        }
        else if (gunlukVeri is not null && onar)
        {
            try { File.Delete(_b.Klasor.TabanGunluk(gorevId)); }
            catch (IOException) { }
        }
        // An empty start whose journal applied, for example, 3 entries now holds data, so it is
        // reported as Tamam rather than Yok.
        if (durum == TabanDurumu.Yok && uygulanan > 0)
            durum = TabanDurumu.Tamam;
        var taban = new Taban(sozluk.Values, saglam: true);
        return (new TabanYuklemesi(taban, durum, uygulanan, bozuk), nesil, false);
    }

    private static (TabanBicimi.Snapshot? snap, bool dahaYeni, bool asil) Snapshot(string yol)
    {
        var veri = AtomikDosya.Oku(yol);
        if (veri is null)
            return (null, false, false);
        var (snap, dahaYeni) = TabanBicimi.SnapshotOku(veri);
        return (snap, dahaYeni, true);
    }

    public TabanOturumu Ac(Guid gorevId, TimeSpan? bekle = null)
    {
        _b.Klasor.Hazirla();
        // The wait defaults to zero when bekle is null.
        var kilit = DepoKilidi.Al(_b.Klasor.GorevKilidi(gorevId), bekle ?? TimeSpan.Zero);
        try
        {
            AtomikDosya.GeciciTemizle(_b.Klasor.DurumKlasoru, _b.Saat());
            var (yukleme, nesil, dahaYeni) = YukleVeNesil(gorevId, onar: true);
            return new TabanOturumu(_b, gorevId, kilit, yukleme, nesil, dahaYeni, _noktaSayisi,
                _noktaSuresi);
        }
        catch
        {
            kilit.Dispose();
            throw;
        }
    }
}
