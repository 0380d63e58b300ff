/*
 * Status values for loading the baseline and single documents, the phases a run passes through,
 * and the reasons a stored approval is missing or no longer matches.
 */
namespace BraviVo.Esitleme.Depo;

public enum TabanDurumu
{
    Yok,
    Tamam,
    YedektenKurtarildi,
    Bozuk,
    /// <summary>Belge bu sürümden yenidir; eski sürüm dokunmaz.</summary>
    DahaYeniSurum
}

public enum BelgeDurumu
{
    Yok,
    Tamam,
    YedektenKurtarildi,
    BozukSifirlandi,
    DahaYeniSurum
}

public enum CalismaEvresi
{
    Sirada,
    Basliyor,
    Tarama,
    Planlama,
    Uygulama,
    Dogrulama,
    Bitiyor,
    Bitti
}

public enum OnayEksikligi
{
    Yok,
    OnayYok,
    MetinSurumuDegisti,
    HizmetDegisti,
    HedefDegisti
}
