/*
 * Declares how a cloud root was detected, plus two interfaces: one starts a process from an
 * executable path and arguments, the other covers the folder and file operations that sync
 * execution calls.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace BraviVo.Esitleme.Windows;

/// <summary>Bulut kökünün nasıl algılandığı.</summary>
public enum BulutAlgilamaYolu { Yok, BulutDosyalariApi, BilinenKlasor, BirimEtiketi }

/// <summary>Süreç başlatan katman.</summary>
public interface ISurecBaslatici
{
    void Baslat(string exeYolu, IReadOnlyList<string> argumanlar);
}

/// <summary>Eşitleme yürütmesinin kullandığı dosya işlemleri.</summary>
public interface IYurutmeDosyaSistemi
{
    void KlasorOlustur(string kok, string yol);
    /// <summary>
    /// Copy and update both return a long, and every path is given relative to a separate root
    /// argument.
    /// </summary>
    long Kopyala(string kaynakKok, string kaynakYol, string hedefKok, string hedefYol, KopyaSecenekleri secenek);
    long Guncelle(string kaynakKok, string kaynakYol, string hedefKok, string hedefYol,
                  string eskiHedefYol, string surumYolu, KopyaSecenekleri secenek);
    void SurumeTasi(string kok, string yol, string surumYolu);
    void Tasi(string kok, string eskiYol, string yeniYol);
    bool KlasorSilBosSa(string kok, string yol);
}
