using System.Diagnostics;
using BraviVo.Esitleme.Windows;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// İşçinin girişi: argümanlar, özellik kapısı, arka plan önceliği, koşu ve zamanlı koşunun hatasını
/// Pusula'ya bildirme. Dönen değer sürecin çıkış kodudur (CikisKodlari).
/// </summary>
public static class IsciGirisi
{
    public static int Calistir(string[] args, IsciOrtami ortam)
    {
        if (!Argumanlar.TryParse(args, out var a, out var kod)) return CikisKodlari.Kodtan(kod);
        // Eşitleme bu sürümde kapalıysa hiçbir dosyaya ve depoya dokunulmaz.
        if (!ortam.OzellikAcik) return CikisKodlari.Kapali;

        var gunluk = new IsciGunlugu(ortam.GunlukKlasoru, a!.GorevId, ortam.Saat);
        if (ortam.ArkaPlanOnceligi)
        {
            try { using var p = Process.GetCurrentProcess(); p.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or PlatformNotSupportedException) { }
        }

        int cikis;
        try { cikis = new CalismaMotoru(ortam, gunluk).Calistir(a); }
        catch (Exception e)
        {
            gunluk.Hata("beklenmedik", IsciGunlugu.Tanim(e));
            cikis = CikisKodlari.Kodtan("ESIT_BEKLENMEDIK");
        }

        // Zamanlı koşunun hatası Pusula açılarak bildirilir; durdurulan koşu bildirilmez.
        if (EsitlemeHataBildirimi.Bildirilmeli(a.Zamanli, cikis, cikis == CikisKodlari.Durduruldu)
            && !EsitlemeHataBildirimi.Bildir(ortam.PusulaYolu(), a.GorevId, ortam.Baslatici))
            gunluk.Uyari("bildirilemedi", $"cikis={cikis}");
        return cikis;
    }
}
