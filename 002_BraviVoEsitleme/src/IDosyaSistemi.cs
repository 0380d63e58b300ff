/*
 * Abstracts the file operations the sync needs. Each operation takes a root plus a path under it,
 * so an implementation can be swapped.
 */
namespace BraviVo.Esitleme;

public interface IDosyaSistemi
{
    bool KlasorVarMi(string kok);

    IEnumerable<DosyaKaydi> Numaralandir(string kok);
    /// <summary>
    /// By default this returns the same entries as Numaralandir.
    /// </summary>
    IEnumerable<DosyaKaydi> SurumAlaniOgeleri(string kok) => Numaralandir(kok);
    /// <summary>
    /// By default no path is reported as inaccessible, and Tarayici passes this list into the
    /// index.
    /// </summary>
    IReadOnlyList<string> Erisilemeyenler(string kok) => Array.Empty<string>();

    void KlasorOlustur(string kok, string yol);
    void Kopyala(string kaynakKok, string kaynakYol, string hedefKok, string hedefYol);
    void Tasi(string kok, string eskiYol, string yeniYol);
    void BosDosyaOlustur(string kok, string yol);
    bool KlasorSilBosSa(string kok, string yol);
    void KlasorAgaciSil(string kok, string yol);
}
