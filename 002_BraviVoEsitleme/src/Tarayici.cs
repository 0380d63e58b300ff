/*
 * Enumerates a root into a DosyaIndeksi. It fails with the caller's code if the root is missing,
 * and with its own code once the entry cap is passed.
 */
namespace BraviVo.Esitleme;

public static class Tarayici
{
    public const int EnCokKayit = 1_500_000;

    public const int NabizAraligi = 4096;

    public static DosyaIndeksi Tara(IDosyaSistemi fs, string kok, Suzgec suzgec,
        string yokKodu, CancellationToken iptal = default, int enCok = EnCokKayit, Action? nabiz = null)
    {
        if (!fs.KlasorVarMi(kok))
            throw new EsitlemeHatasi(yokKodu);
        var kayitlar = new List<DosyaKaydi>();
        foreach (var kayit in fs.Numaralandir(kok))
        {
            // Cancellation is checked once per entry and throws OperationCanceledException.
            iptal.ThrowIfCancellationRequested();

            // The check runs before Add, so with a cap of 1,500,000 the 1,500,001st entry throws.
            if (kayitlar.Count >= enCok)
                throw new EsitlemeHatasi("ESIT_COK_BUYUK");
            kayitlar.Add(kayit);
            // The pulse fires at 4096, 8192 and so on.
            if (kayitlar.Count % NabizAraligi == 0)
                nabiz?.Invoke();
        }
        return DosyaIndeksi.Olustur(kayitlar, suzgec, fs.Erisilemeyenler(kok));
    }
}
