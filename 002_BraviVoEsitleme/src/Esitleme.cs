/*
 * Shared enums for synchronisation: sides, modes, conflict rules, schedules, templates, cloud-file
 * decisions, file attribute flags, and action outcomes and kinds, plus the asynchronous
 * content-comparison contract.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVo.Esitleme;

public enum Taraf
{
    Sol,
    Sag
}

public enum EsitlemeKipi
{
    Guncelle,
    Yansit,
    IkiYonlu
}

public enum CakismaKurali
{
    IkiKopyayiSakla,
    YeniOlanKazanir
}

public enum ZamanlamaTuru
{
    Elle,
    Gunluk,
    SecilenGunler,
    SaatteBir,
    CanliIzleme
}

public enum GorevSablonu
{
    Ozel,
    YedekAl
}

public enum BulutDosyaKarari
{
    Sor,
    IndirVeKopyala,
    Atla
}

/// <summary>
/// Each value is a distinct bit so values combine; Gizli | Sistem is 6.
/// </summary>
[Flags]
public enum DosyaOzellikleri
{
    Yok = 0,
    SaltOkunur = 1,
    Gizli = 2,
    Sistem = 4,
    Arsiv = 8,
    BaglantiNoktasi = 16,
    Sifreli = 32,
    SadeceBulutta = 64
}

public enum EylemDurumu
{
    Tamam,
    Ertelendi,
    Hata
}

public enum EylemTuru
{
    Kopyala,
    Guncelle,
    Sil,
    AdDegistir,
    KlasorOlustur,
    KlasorSil
}

public enum IcerikSonucu
{
    Esit,
    Farkli,
    Okunamadi
}

public interface IIcerikKarsilastirici
{
    /// <summary>
    /// Okunamadi is separate from Farkli, so a read failure is not treated as a difference.
    /// </summary>
    Task<IcerikSonucu> KarsilastirAsync(string solYol, string sagYol, CancellationToken iptal);
}
