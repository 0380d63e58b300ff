using BraviVo.Core;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Esitleme.Windows;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// İşçinin davranışını belirleyen ayarlar tek yerde.
/// <see cref="Ortamdan"/> bunları ortam değişkenlerinden kurar;
/// değişken verilmezse varsayılanlar geçerli olur.
/// </summary>
public sealed record IsciOrtami
{
    /// <summary>
    /// Veri kökünü geçersiz kılan ortam değişkeni.
    /// </summary>
    public const string VeriKokuDegiskeni = "BRAVIVO_ESITLEME_VERI";

    /// <summary>
    /// Kuyruk bekleme süresi (saniye).
    /// </summary>
    public const string KuyrukSaniyeDegiskeni = "BRAVIVO_ESITLEME_KUYRUK_SN";

    /// <summary>Görev, öğe ve olay adlarına eklenen sonek.</summary>
    public const string AdEkiDegiskeni = "BRAVIVO_ESITLEME_AD_EKI";

    /// <summary>
    /// <see cref="VeriKoku"/> ortam değişkeninden mi geliyor?
    /// </summary>
    public bool VeriKokuOzel { get; init; }

    public required string VeriKoku { get; init; }
    public string AdEki { get; init; } = "";
    public Func<DateTimeOffset> Saat { get; init; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// Kuyrukta beklenecek en uzun süre.
    /// </summary>
    public TimeSpan KuyrukBekleme { get; init; } = TimeSpan.FromHours(4);

    public IReadOnlyList<TimeSpan> TekrarBeklemeleri { get; init; } =
        [TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(9)];

    public int EnCokArdisikAgHatasi { get; init; } = 20;
    public TimeSpan DurmaTolerans { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Oturum kapanışında durmadan önce tanınan tolerans.
    /// </summary>
    public TimeSpan OturumKapanisToleransi { get; init; } = TimeSpan.FromSeconds(3);

    public bool ArkaPlanOnceligi { get; init; } = true;
    public bool UyanikTut { get; init; } = true;

    /// <summary>
    /// Korunan kökler; verilmezse veri kökünden türetilir.
    /// </summary>
    public KorunanKokler? Korunan { get; init; }

    public bool OzellikAcik { get; init; } = SyncFeature.OpenInThisBuild;

    public Func<WindowsDosyaSistemi, IYurutmeDosyaSistemi>? YurutmeSarici { get; init; }

    public ISurecBaslatici Baslatici { get; init; } = new SurecBaslatici();

    /// <summary>
    /// Kurulum klasöründeki pusula dosyasının yolu.
    /// </summary>
    public Func<string?> PusulaYolu { get; init; } = static () =>
    {
        var ikili = Environment.ProcessPath;
        return ikili == null ? null
            : EsitlemeHataBildirimi.PusulaYolu(EsitlemeHataBildirimi.KurulumKlasoru(ikili));
    };

    public string GunlukKlasoru => Path.Combine(VeriKoku, "logs");

    public static IsciOrtami Ortamdan()
    {
        var veriKoku = Environment.GetEnvironmentVariable(VeriKokuDegiskeni);
        // Only a non-blank, fully qualified path is accepted; relative paths would depend on the
        // working directory.
        var gecerliVeriKoku = !string.IsNullOrWhiteSpace(veriKoku)
                            && Path.IsPathFullyQualified(veriKoku);
        veriKoku = gecerliVeriKoku ? veriKoku : AppIdentity.DataRoot;

        // Ayrıştırılamayan ya da aralık dışındaki değerde varsayılan kalır.
        var kuyruk = TimeSpan.FromHours(4);
        // NumberStyles.None rejects signs, spaces and separators, so "+60" or " 60" keep the
        // 4-hour default.
        if (int.TryParse(
                Environment.GetEnvironmentVariable(KuyrukSaniyeDegiskeni),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var sn)
            && sn is >= 1 and <= 86_400)
        {
            kuyruk = TimeSpan.FromSeconds(sn);
        }

        return new()
        {
            VeriKoku = veriKoku!,
            VeriKokuOzel = gecerliVeriKoku,
            KuyrukBekleme = kuyruk,
            AdEki = gecerliVeriKoku ? (Environment.GetEnvironmentVariable(AdEkiDegiskeni) ?? "") : "",
        };
    }

    /// <summary>
    /// Korunacak kökler; veri deposunun klasörü de eklenir.
    /// </summary>
    public KorunanKokler KorunanKokler()
    {
        // A custom data root is passed so the protected-root list follows it; with the default
        // root null is passed.
        var korunan = Korunan ?? WindowsKorunanKokler.Olustur(
            VeriKokuOzel ? VeriKoku : null);
        // The sync data folder itself is always added, whether or not Korunan was supplied.
        return new KorunanKokler(korunan.Yollar.Append(new EsitlemeKlasoru(VeriKoku).Kok), korunan.YalnizKendisi);
    }

    /// <summary>Veri deposunu açar.</summary>
    public EsitlemeDeposu DepoAc()
    {
        return new(VeriKoku, Saat, KorunanKokler(), TabanDeposu.VarsayilanNoktaDosyaSayisi);
    }
}
