/*
 * Keeps each sync task's scheduler entry in line with the task. Kaydet handles one task: a timed
 * task gets XML generated and saved when its stored entry is missing or its Ozetle result differs,
 * and an untimed task has any entry deleted. Uyumla runs Kaydet over all tasks, then deletes
 * entries that parse as this account's but match no timed task. HepsiniKaldir deletes every entry
 * of this account. Scheduler failures are wrapped in ZamanlayiciHatasi with a code, and Uyumla
 * collects these instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;

namespace BraviVo.Esitleme.Windows;

/// <summary>
/// Görevlerin zamanlayıcı kayıtlarını uygular: eksik veya bozuksa onarır,
/// zamanlı olmayan görevin kaydını kaldırır.
/// </summary>
public sealed class ZamanlayiciYonetici
{
    /// <summary>Zamanlayıcı sonucu (Olusturuldu/Onarildi/Degismedi/Silindi/Yok).</summary>
    public enum KayitSonucu
    {
        Olusturuldu,
        Onarildi,
        Degismedi,
        Silindi,
        Yok
    }

    private readonly IZamanlayiciSistemi _sistem;
    private readonly IscideKomut _isci;
    private readonly string _kurulumKlasoru;
    private readonly string _kullaniciSid;
    private readonly ZamanlayiciSecenekleri _secenekler;

    /// <summary>ZamanlayiciYonetici nesnesini çalışma zamanı değerleriyle başlatır.</summary>
    public ZamanlayiciYonetici(IZamanlayiciSistemi sistem, IscideKomut isci, string kurulumKlasoru,
                               string kullaniciSid, ZamanlayiciSecenekleri? secenekler = null)
    {
        _sistem = sistem;
        _isci = isci;
        _kurulumKlasoru = kurulumKlasoru;
        _kullaniciSid = kullaniciSid;
        // Without options, a ZamanlayiciSecenekleri built with false is used, so generation never
        // receives null.
        _secenekler = secenekler ?? new ZamanlayiciSecenekleri(false);
    }

    /// <summary>Görevin zamanlayıcı kaydını olması gerekene getirir; zamanlı olmayan
    /// görevin kaydı varsa siler.</summary>
    public KayitSonucu Kaydet(EsitlemeGorevi gorev, bool etkin = true)
    {
        var ad = ZamanlayiciIsimleri.GorevAdi(gorev.Id, _kullaniciSid);
        var zamanli = ZamanlayiciXml.ZamanliMi(gorev);
        // XML is generated only for timed tasks; for untimed tasks it stays null and is never
        // read.
        var beklenen = zamanli
            ? ZamanlayiciXml.Uret(gorev, _isci, _kurulumKlasoru, _kullaniciSid, _secenekler, etkin)
            : null;

        // The read comes before the timed check so both branches know whether an entry exists, and
        // a read failure throws even for an untimed task.
        var varMi = Oku(ad, out var kayitli);

        if (!zamanli)
        {
            if (!varMi)
            {
                return KayitSonucu.Yok;
            }
            Sil(ad);
            return KayitSonucu.Silindi;
        }

        // An existing entry that compares unequal, including unparsable XML, falls through and is
        // overwritten.
        if (varMi && Ayni(kayitli, beklenen!))
        {
            return KayitSonucu.Degismedi;
        }
        // Any other exception is wrapped with KayitBasarisiz; a ZamanlayiciHatasi passes through
        // unchanged.
        try { _sistem.Kaydet(ad, beklenen!); }
        catch (Exception e) when (e is not ZamanlayiciHatasi)
        {
            throw new ZamanlayiciHatasi(ZamanlayiciKodlari.KayitBasarisiz, e);
        }
        return varMi ? KayitSonucu.Onarildi : KayitSonucu.Olusturuldu;
    }

    /// <summary>Görev silinirken zamanlayıcı kaydını da kaldırır.</summary>
    public void Kaldir(Guid gorev) => Sil(ZamanlayiciIsimleri.GorevAdi(gorev, _kullaniciSid));

    /// <summary>Tüm görevleri zamanlayıcı kayıtlarıyla uyumlaştırır.
    /// Duraklatılan görevler devre dışı kaydedilir; sahipsiz kayıtlar silinir,
    /// zamanlayıcı arızaları raporlanır ve geri kalanı işlenir.</summary>
    public UyumSonucu Uyumla(
        IEnumerable<EsitlemeGorevi> gorevler,
        IReadOnlySet<Guid>? duraklatilan = null)
    {
        var olusturuldu = new List<Guid>();
        var onarildi = new List<Guid>();
        var kaldirildi = new List<Guid>();
        var degismeyen = new List<Guid>();
        var hatalar = new List<(Guid? gorev, string kod)>();
        var tanidiklar = new HashSet<Guid>();

        foreach (var gorev in gorevler)
        {
            if (!ZamanlayiciXml.ZamanliMi(gorev))
            {
                continue;
            }
            // The id is added before Kaydet, so a task whose save fails is still known and its
            // entry is not deleted as orphaned.
            tanidiklar.Add(gorev.Id);
            try
            {
                // A null paused set saves every task enabled. Untimed tasks were skipped, so only
                // Olusturuldu, Onarildi or Degismedi can come back, and default takes Degismedi.
                var sonuc = Kaydet(gorev, etkin: duraklatilan is null || !duraklatilan.Contains(gorev.Id));
                switch (sonuc)
                {
                    case KayitSonucu.Olusturuldu: olusturuldu.Add(gorev.Id); break;
                    case KayitSonucu.Onarildi: onarildi.Add(gorev.Id); break;
                    default: degismeyen.Add(gorev.Id); break;
                }
            }
            catch (ZamanlayiciHatasi e) { hatalar.Add((gorev.Id, e.Kod)); }
        }

        var yabanciKayit = 0;
        IReadOnlyList<string> adlar;
        // A listing failure is recorded with a null task id, and the orphan pass then runs over an
        // empty list, so the first-pass results are still returned.
        try { adlar = _sistem.Listele(); }
        catch (Exception) { hatalar.Add((null, ZamanlayiciKodlari.OkumaBasarisiz)); adlar = Array.Empty<string>(); }

        foreach (var ad in adlar)
        {
            Guid? ait;
            try { ait = ZamanlayiciIsimleri.Ayristir(ad, _kullaniciSid); }
            catch (ZamanlayiciHatasi e) { hatalar.Add((null, e.Kod)); continue; }
            // A null parse result means the name is not one of this account's task entries; such
            // entries are only counted.
            if (ait is null)
            {
                yabanciKayit++;
                continue;
            }
            if (tanidiklar.Contains(ait.Value))
            {
                continue;
            }
            try
            {
                Sil(ad);
                kaldirildi.Add(ait.Value);
            }
            catch (ZamanlayiciHatasi e) { hatalar.Add((ait, e.Kod)); }
        }

        return new UyumSonucu(olusturuldu, onarildi, kaldirildi, degismeyen, hatalar, yabanciKayit);
    }

    /// <summary>Bu hesaba ait görev kayıtlarını siler, başkasınınkine dokunmaz;
    /// ardından klasörü silmeyi dener.</summary>
    public int HepsiniKaldir()
    {
        var sayac = 0;
        // Unlike Uyumla, failures from listing, parsing or deleting propagate here and stop the
        // loop.
        foreach (var ad in _sistem.Listele())
        {
            if (ZamanlayiciIsimleri.Ayristir(ad, _kullaniciSid) is null)
            {
                continue;
            }
            Sil(ad);
            sayac++;
        }
        // Any exception from the folder removal is ignored, so the count is returned either way.
        try { _sistem.KlasoruSil(); }
        catch (Exception) { }
        return sayac;
    }

    private bool Var(string ad) => Oku(ad, out _);

    private bool Oku(string ad, out string? xml)
    {
        try { xml = _sistem.XmlOku(ad); }
        catch (Exception e) when (e is not ZamanlayiciHatasi)
        {
            throw new ZamanlayiciHatasi(ZamanlayiciKodlari.OkumaBasarisiz, e);
        }
        return xml is not null;
    }

    private void Sil(string ad)
    {
        try { _sistem.Sil(ad); }
        catch (Exception e) when (e is not ZamanlayiciHatasi)
        {
            throw new ZamanlayiciHatasi(ZamanlayiciKodlari.SilmeBasarisiz, e);
        }
    }

    /// <summary>
    /// Entries match when their Ozetle results are equal ordinally, even if the raw text differs;
    /// null stored XML counts as different.
    /// </summary>
    private static bool Ayni(string? kayitli, string beklenen)
    {
        if (kayitli is null)
        {
            return false;
        }
        try
        {
            return string.Equals(ZamanlayiciXml.Ozetle(kayitli), ZamanlayiciXml.Ozetle(beklenen),
                                 StringComparison.Ordinal);
        }
        catch (XmlException)
        {
            // Bozuk/elle düzenlenmiş XML → farklı say, onar.
            return false;
        }
    }
}
