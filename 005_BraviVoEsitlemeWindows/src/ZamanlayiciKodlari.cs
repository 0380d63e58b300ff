/*
 * Holds the string error codes for scheduler failures and declares the interface through which
 * scheduler entries are listed, read, saved and deleted by name.
 */
using Microsoft.Win32;
using System.Collections.Generic;

namespace BraviVo.Esitleme.Windows;

/// <summary>Zamanlayıcı hata kodları.</summary>
public static class ZamanlayiciKodlari
{
    public const string IsciYoluGecersiz = "ESIT_ZAMAN_ISCI_YOLU";
    public const string IsciKurulumDisinda = "ESIT_ZAMAN_ISCI_DISARIDA";
    public const string ArgumanSablonuGecersiz = "ESIT_ZAMAN_ARGUMAN_SABLONU";
    public const string KullaniciGecersiz = "ESIT_ZAMAN_KULLANICI";
    public const string ZamanlamaYok = "ESIT_ZAMAN_ZAMANLAMA_YOK";
    public const string ZamanlamaGecersiz = "ESIT_ZAMAN_ZAMANLAMA_GECERSIZ";
    /// <summary>
    /// ZamanlayiciYonetici uses KayitBasarisiz, SilmeBasarisiz and OkumaBasarisiz when a save,
    /// delete or read call on IZamanlayiciSistemi throws.
    /// </summary>
    public const string KayitBasarisiz = "ESIT_ZAMAN_KAYIT_BASARISIZ";
    public const string SilmeBasarisiz = "ESIT_ZAMAN_SILME_BASARISIZ";
    public const string OkumaBasarisiz = "ESIT_ZAMAN_OKUMA_BASARISIZ";
}

/// <summary>Zamanlayıcı sistemine erişim.</summary>
public interface IZamanlayiciSistemi
{
    IReadOnlyList<string> Listele();
    /// <summary>
    /// ZamanlayiciYonetici treats a null result as meaning that no entry exists under the name.
    /// </summary>
    string? XmlOku(string ad);
    void Kaydet(string ad, string xml);
    void Sil(string ad);
    void KlasoruSil();
}
