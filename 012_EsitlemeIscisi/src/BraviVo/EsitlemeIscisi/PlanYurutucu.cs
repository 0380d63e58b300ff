/*
 * Executes a sync plan's actions in order and reports each outcome both through the callback and
 * in the returned list. Each action goes through Tekrarla, which retries transient failures using
 * the environment's list of waits, and then through Yap, which maps the action type onto the
 * file-system interface. Copy progress flows through Aktarim into the byte callback and the
 * optional rate limiter. Siniflandir turns errors into sync codes, which decide whether an action
 * is postponed, fails or stops the whole run. Two tokens are used: YeniDosyaDur stops before the
 * next action, and Zorla aborts the copy in progress.
 */
using BraviVo.Esitleme;
using BraviVo.Esitleme.Windows;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// Planın eylemlerini sırayla uygular. Geçici hatalar (açık dosya, ağ, kopyalanırken değişen kaynak)
/// ortamın bekleme dizisiyle yinelenir; üst üste çok sayıda ağ hatası ya da dolu disk koşuyu
/// ESIT_AG_YOK / ESIT_DISK_DOLU ile keser. Durma isteğinde yeni eyleme başlanmaz.
/// </summary>
public sealed class PlanYurutucu(IYurutmeDosyaSistemi fs, IsciOrtami ortam, Durdurma durdurma, HizSiniri? hiz,
    Action<long> bayt, Action<EylemSonucu> sonuc)
{
    /// <summary>
    /// Win32 error numbers treated as network failures. Both DosyaIslemHatasi.Win32 and the low 16
    /// bits of a Win32-facility HResult are matched against this set.
    /// </summary>
    private static readonly HashSet<int> AgHatalari = [51, 53, 59, 64, 67, 121, 1222, 1231, 1232, 2250];

    /// <param name="basladi">Her eyleme başlamadan önce çağrılır.</param>
    public IReadOnlyList<EylemSonucu> Uygula(string sol, string sag, EsitlemePlani plan, Action<EsitlemeEylemi>? basladi)
    {
        var sonuclar = new List<EylemSonucu>(plan.Eylemler.Count);
        int ardisikAg = 0;
        foreach (var e in plan.Eylemler)
        {
            // Checked before each action, so a soft stop lets the current action finish and then
            // returns the results gathered so far.
            if (durdurma.YeniDosyaDur.IsCancellationRequested) break;
            basladi?.Invoke(e);
            EylemSonucu s;
            // A cancellation during a forced stop ends the loop without recording this action. A
            // cancellation without Zorla set matches neither catch and propagates out of Uygula.
            try
            {
                // When the target side is Sol, the right root is the source and the left root is
                // the target; otherwise the roles are reversed.
                Tekrarla(e, e.Hedef == Taraf.Sol ? sag : sol, e.Hedef == Taraf.Sol ? sol : sag);
                ardisikAg = 0;
                s = new EylemSonucu(e, EylemDurumu.Tamam);
            }
            catch (OperationCanceledException) when (durdurma.Zorla.IsCancellationRequested) { break; }
            catch (Exception x) when (x is not OperationCanceledException)
            {
                var kod = Siniflandir(x).Kod;
                if (kod == EsitKodlari.DiskDolu) throw new EsitlemeHatasi(kod);
                // Only consecutive network failures count. With a limit of 3, three AgYok results
                // in a row throw; a success or a different error code in between resets the
                // counter.
                if (kod == EsitKodlari.AgYok && ++ardisikAg >= ortam.EnCokArdisikAgHatasi) throw new EsitlemeHatasi(kod);
                if (kod != EsitKodlari.AgYok) ardisikAg = 0;
                // Open files and sources that changed during the copy are marked Ertelendi; every
                // other code marks the action as Hata with that code.
                s = new EylemSonucu(e, kod is EsitKodlari.DosyaAcik or EsitKodlari.YeniDegisti ? EylemDurumu.Ertelendi : EylemDurumu.Hata, kod);
            }
            sonuclar.Add(s);
            sonuc(s);
        }
        return sonuclar;
    }

    /// <summary>Geçici hatada bekleme dizisi bitene ya da durma istenene dek yeniden dener.</summary>
    private void Tekrarla(EsitlemeEylemi e, string kaynakKok, string hedefKok)
    {
        // With a wait list of n entries, an action is tried at most n+1 times. The final failure,
        // or any non-transient one, escapes to Uygula.
        for (int deneme = 0; ; deneme++)
        {
            try { Yap(e, kaynakKok, hedefKok); return; }
            catch (Exception x) when (x is not OperationCanceledException && deneme < ortam.TekrarBeklemeleri.Count
                && Siniflandir(x).Kod is EsitKodlari.DosyaAcik or EsitKodlari.AgYok or EsitKodlari.YeniDegisti)
            {
                // Waits on the soft-stop handle, so a stop request cuts the wait short and
                // rethrows the last error instead of trying again.
                if (durdurma.YeniDosyaDur.WaitHandle.WaitOne(ortam.TekrarBeklemeleri[deneme])) throw;
            }
        }
    }

    private void Yap(EsitlemeEylemi e, string kaynakKok, string hedefKok)
    {
        // A fresh Aktarim is created on every attempt. Progress and cancellation use the
        // forced-stop token, so both the rate limiter's wait and the copy itself abort only on a
        // forced stop.
        var secenek = new KopyaSecenekleri { BulutIndir = e.BulutIndir, Ilerleme = new Aktarim(artis => { bayt(artis); hiz?.Bekle(artis, durdurma.Zorla); }), Iptal = durdurma.Zorla };
        // Falls back to the source-relative path when the action gives no separate target path.
        var hedefYol = e.HedefYol ?? e.Yol;
        switch (e.Tur)
        {
            case EylemTuru.Kopyala: fs.Kopyala(kaynakKok, e.Yol, hedefKok, hedefYol, secenek); break;
            case EylemTuru.Guncelle:
                // Guncelle and Sil both dereference SurumYolu, so these action types need it to be
                // non-null.
                fs.Guncelle(kaynakKok, e.Yol, hedefKok, hedefYol, e.EskiHedefYol ?? hedefYol, e.SurumYolu!, secenek); break;
            case EylemTuru.Sil: fs.SurumeTasi(hedefKok, e.Yol, e.SurumYolu!); break;
            case EylemTuru.AdDegistir: fs.Tasi(hedefKok, e.Yol, hedefYol); break;
            case EylemTuru.KlasorOlustur: fs.KlasorOlustur(hedefKok, hedefYol); break;
            case EylemTuru.KlasorSil: fs.KlasorSilBosSa(hedefKok, e.Yol); break;
        }
    }

    /// <summary>Hatayı eşitleme koduna çevirir; ağ hataları Win32 numarasından tanınır.</summary>
    public static EsitlemeHatasi Siniflandir(Exception e) => e switch
    {
        EsitlemeHatasi x => x,
        DosyaIslemHatasi d when AgHatalari.Contains(d.Win32) => new(EsitKodlari.AgYok),
        DosyaIslemHatasi d => new(d.Kod),
        OperationCanceledException => new(EsitKodlari.Iptal),
        UnauthorizedAccessException => new(EsitKodlari.ErisimYok),
        IOException io when (io.HResult & 0xFFFF0000) == 0x80070000 && AgHatalari.Contains(io.HResult & 0xFFFF) => new(EsitKodlari.AgYok),
        IOException io when (io.HResult & 0xFFFF0000) == 0x80070000 => new(DosyaIslemHatasi.Win32den(io.HResult & 0xFFFF).Kod),
        IOException => new(EsitKodlari.ErisimYok),
        _ => new(EsitKodlari.Beklenmedik),
    };

    /// <summary>CopyFileEx dosya içi toplamı bildirir; farkı ilerlemeye ve hız sınırına aktarır.</summary>
    private sealed class Aktarim(Action<long> artis) : IProgress<long>
    {
        private long _son;

        public void Report(long aktarilan)
        {
            // The totals arrive per file and are cumulative. For example, reports of 100 and then
            // 250 pass on 100 and then 150. A smaller total passes nothing and only moves the
            // baseline.
            long fark = aktarilan - _son;
            _son = aktarilan;
            if (fark > 0) artis(fark);
        }
    }
}
