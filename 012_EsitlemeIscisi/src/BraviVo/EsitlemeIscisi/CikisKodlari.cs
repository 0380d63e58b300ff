namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// İşçinin döndüğü çıkış kodları.
/// </summary>
public static class CikisKodlari
{
    /// <summary>
    /// Values are part of the contract with whatever reads the process exit code; renumbering one
    /// changes how callers classify a run.
    /// </summary>
    public const int Tamam = 0;
    public const int Gecici = 1;
    public const int Kalici = 2;
    public const int Durduruldu = 3;
    public const int Calisiyor = 4;
    public const int Kismi = 5;
    public const int Kapali = 6;

    /// <summary>
    /// Eşitleme hata kodunu işçinin çıkış koduna çevirir.
    /// Boş kod başarıdır; tanınmayan kodlar kalıcı hata sayılır.
    /// </summary>
    public static int Kodtan(string? kod) => kod switch
    {
        null => Tamam,
        "" => Tamam,
        "ESIT_IPTAL" => Durduruldu,
        "ESIT_GOREV_CALISIYOR" => Calisiyor,
        "ESIT_AG_YOK" => Gecici,
        "ESIT_KAYNAK_YOK" => Gecici,
        "ESIT_HEDEF_YOK" => Gecici,
        "ESIT_KUYRUK_ZAMAN_ASIMI" => Gecici,
        "ESIT_DEPO_KILITLI" => Gecici,
        _ => Kalici,
    };
}
