/*
 * Maps a validated data root to the fixed layout of the esitleme folder. That layout holds the
 * top-level ayarlar, gorevler and gecmis files plus the durum, raporlar and kilit subfolders.
 * Per-task files and folders are named by the id's 32-character N form, and EsitlemeDeposu relies
 * on this when it parses names during cleanup. Paths are computed on each access; only Hazirla
 * touches the disk.
 */
namespace BraviVo.Esitleme.Depo;

/// <summary>Veri kökü altındaki <c>esitleme</c> klasörünün ve içindeki dosyaların yolları.</summary>
public sealed class EsitlemeKlasoru
{
    public const string KlasorAdi = "esitleme";

    public EsitlemeKlasoru(string pusulaVeriKoku)
    {
        // Only fully qualified roots are accepted, so a relative path can never resolve against
        // the current directory.
        if (string.IsNullOrWhiteSpace(pusulaVeriKoku) || !Path.IsPathFullyQualified(pusulaVeriKoku))
            throw new DepoHatasi("ESIT_DEPO_KOK_GECERSIZ");
        // GetFullPath normalises segments such as ".." before the esitleme folder name is
        // appended.
        Kok = Path.Combine(Path.GetFullPath(pusulaVeriKoku), KlasorAdi);
    }

    public string Kok { get; }
    public string Ayarlar => Path.Combine(Kok, "ayarlar.json");
    public string Gorevler => Path.Combine(Kok, "gorevler.json");
    public string Gecmis => Path.Combine(Kok, "gecmis.jsonl");
    public string DurumKlasoru => Path.Combine(Kok, "durum");
    public string RaporlarKlasoru => Path.Combine(Kok, "raporlar");
    public string KilitKlasoru => Path.Combine(Kok, "kilit");
    public string SurumAlanlari => Path.Combine(DurumKlasoru, "surum-alanlari.json");

    /// <summary>Görev ve çift kimliklerinin dosya adlarında kullanılan biçimi.</summary>
    public static string Kisa(Guid id) => id.ToString("N");

    /// <summary>
    /// All three task state files share the durum folder and differ only by extension: .taban,
    /// .plan and .json.
    /// </summary>
    public string Taban(Guid gorevId) => Path.Combine(DurumKlasoru, Kisa(gorevId) + ".taban");
    public string Onizleme(Guid gorevId) => Path.Combine(DurumKlasoru, Kisa(gorevId) + ".plan");
    public string Ilerleme(Guid gorevId) => Path.Combine(DurumKlasoru, Kisa(gorevId) + ".json");

    /// <summary>Taban dosyasına ait günlük dosyasının yolu.</summary>
    public string TabanGunluk(Guid gorevId) => Taban(gorevId) + ".gunluk";

    /// <summary>Taban dosyasının yedeğinin yolu.</summary>
    public string TabanYedek(Guid gorevId) => this.Taban(gorevId) + ".bak";

    public string RaporKlasoru(Guid gorevId) => Path.Combine(RaporlarKlasoru, Kisa(gorevId));
    /// <summary>
    /// Lock names become "&lt;ad&gt;.kilit", e.g. "gorev-&lt;32 hex&gt;.kilit", which is the
    /// pattern TumVeriyiSil enumerates.
    /// </summary>
    public string Kilit(string ad) => Path.Combine(KilitKlasoru, ad + ".kilit");

    /// <summary>Bir göreve ait kilit dosyasının yolu.</summary>
    public string GorevKilidi(Guid gorevId) => Kilit("gorev-" + Kisa(gorevId));

    /// <summary>Kök, durum, raporlar ve kilit klasörlerini oluşturur.</summary>
    public void Hazirla()
    {
        // CreateDirectory succeeds on existing folders, so repeated calls to Hazirla are harmless.
        Directory.CreateDirectory(Kok);
        Directory.CreateDirectory(DurumKlasoru);
        Directory.CreateDirectory(RaporlarKlasoru);
        Directory.CreateDirectory(KilitKlasoru);
    }
}
