/*
 * Defines the store's stable error codes, their Turkish user messages, and exception types that
 * each carry one code. The code is also the exception message, so no path or object name enters
 * it.
 */
namespace BraviVo.Esitleme.Depo;

/// <summary>Depo hata kodları ve kullanıcıya gösterilen açıklamaları.</summary>
public static class DepoKodlari
{
    public const string Kilitli = "ESIT_DEPO_KILITLI";
    public const string Bozuk = "ESIT_DEPO_BOZUK";
    public const string SurumYeni = "ESIT_DEPO_SURUM_YENI";
    public const string GorevYok = "ESIT_DEPO_GOREV_YOK";
    public const string GorevGecersiz = "ESIT_DEPO_GOREV_GECERSIZ";
    public const string AyarGecersiz = "ESIT_DEPO_AYAR_GECERSIZ";
    public const string RaporAdiGecersiz = "ESIT_DEPO_RAPOR_ADI_GECERSIZ";
    public const string KokGecersiz = "ESIT_DEPO_KOK_GECERSIZ";

    /// <summary>
    /// Known store codes map to their own message; any other code is handed to
    /// EsitKodlari.Aciklama.
    /// </summary>
    public static string Aciklama(string kod) => kod switch
    {
        Kilitli => "Eşitleme kayıtları şu anda başka bir işlem tarafından kullanılıyor.",
        Bozuk => "Eşitleme kaydı bozuktu; bozuk dosya ayrı tutuldu.",
        SurumYeni => "Eşitleme kayıtları daha yeni bir Pusula sürümüyle yazılmış; değiştirilmedi.",
        GorevYok => "Görev bulunamadı.",
        GorevGecersiz => "Görev tanımı geçerli değil.",
        AyarGecersiz => "Eşitleme ayarı geçerli değil.",
        RaporAdiGecersiz => "Rapor adı geçerli değil.",
        KokGecersiz => "Eşitleme veri klasörü geçerli değil.",
        _ => EsitKodlari.Aciklama(kod),
    };
}

/// <summary>Depo hataları taşıma-güvenli EN kodu alır — yol, mesaj veya nesne adı değil.</summary>
public class DepoHatasi : Exception
{
    public DepoHatasi(string kod) : base(kod) => Kod = kod;
    public string Kod { get; }
}

/// <summary>
/// Thrown by DepoKilidi.Al when the lock cannot be taken within the wait time.
/// </summary>
public sealed class DepoKilitliHatasi : DepoHatasi
{
    public DepoKilitliHatasi() : base(DepoKodlari.Kilitli) { }
}

public sealed class DepoSurumuYeniHatasi : DepoHatasi
{
    public DepoSurumuYeniHatasi() : base(DepoKodlari.SurumYeni) { }
}

/// <summary>Işlev sınırında dogrulanan girdi geçersizliği.</summary>
public sealed class DepoGecersizHatasi : DepoHatasi
{
    /// <summary>
    /// Kod is the general category and Kodlar the individual findings; AyarDeposu passes the list
    /// from EsitlemeAyarlari.Dogrula, which then holds only the settings-invalid code.
    /// </summary>
    public DepoGecersizHatasi(string kod, IReadOnlyList<string> kodlar) : base(kod) => Kodlar = kodlar;
    public IReadOnlyList<string> Kodlar { get; }
}
