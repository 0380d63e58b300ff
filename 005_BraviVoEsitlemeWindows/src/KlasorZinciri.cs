using Microsoft.Win32.SafeHandles;

namespace BraviVo.Esitleme.Windows;

/// <summary>
/// Bir kökün ve içinde gezilen klasörlerin tutamaç zinciri. Her klasör silme paylaşımı verilmeden
/// açık tutulur: açıkken yeri değiştirilemez, bağlantıyla takas edilemez. Her halka bağlantı
/// olmamalı ve bir üst halkanın doğrudan içinde çözülmelidir.
/// </summary>
public sealed class KlasorZinciri : IDisposable
{
    private const uint ShareReadWrite = 3;
    private const int ErrorDirectory = 267, ErrorAlreadyExists = 183;

    private readonly SafeFileHandle _kok;
    private readonly Dictionary<string, (SafeFileHandle Tutamac, string Son)> _halkalar = new(StringComparer.Ordinal);
    private readonly string _kokSon;

    private KlasorZinciri(string kok, string genisKok, SafeFileHandle tutamac, string son)
    {
        Kok = kok; GenisKok = genisKok; _kok = tutamac; _kokSon = son;
    }

    /// <summary>Normal biçimli kök.</summary>
    public string Kok { get; }

    /// <summary>Kökün <c>\\?\</c> biçimi.</summary>
    public string GenisKok { get; }

    /// <summary>Kökün bağları çözülmüş gerçek yolu, normal biçimde.</summary>
    public string KokSonYol => DuzYol(_kokSon);

    public static KlasorZinciri Ac(string kok)
    {
        var normal = GuvenliYol.KokDogrula(kok).Normal ?? throw new EsitlemeHatasi(EsitKodlari.YolGecersiz);
        var genis = UzunYol.Kok(normal);
        var (h, son) = HalkaAc(genis);
        return new KlasorZinciri(normal, genis, h, son);
    }

    public string Genis(string goreli) => UzunYol.Birlestir(GenisKok, goreli);

    /// <summary>Göreli klasörün gerçek yolunu (GetFinalPathNameByHandle biçimi) döndürür; istenirse eksik
    /// halkaları oluşturur. Bağlantı ya da üstünün dışına çözülen halka reddedilir.</summary>
    public string Klasor(string goreli, bool olustur)
    {
        lock (_halkalar)
        {
            string ust = _kokSon, yol = "";
            foreach (var ad in goreli.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                yol = yol.Length == 0 ? ad : yol + "/" + ad;
                var anahtar = AdAnahtari.Siki(yol);
                if (!_halkalar.TryGetValue(anahtar, out var halka))
                {
                    var genis = Genis(yol);
                    if (olustur && !Yerel.CreateDirectoryW(genis, nint.Zero))
                    {
                        int hata = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
                        if (hata != ErrorAlreadyExists) throw DosyaIslemHatasi.Win32den(hata);
                    }
                    var (h, son) = HalkaAc(genis);
                    if (!Tutamac.DogrudanIcinde(ust, son)) { h.Dispose(); throw new DosyaIslemHatasi(EsitKodlari.BaglantiAtlandi, 0); }
                    _halkalar[anahtar] = halka = (h, son);
                }
                ust = halka.Son;
            }
            return ust;
        }
    }

    /// <summary>Göreli klasörün ve altındaki halkaların tutamaçlarını bırakır (silme ya da taşımadan önce).</summary>
    public void Birak(string goreli)
    {
        var anahtar = AdAnahtari.Siki(goreli);
        lock (_halkalar)
        {
            foreach (var k in _halkalar.Keys.Where(k => k == anahtar || k.StartsWith(anahtar + "/", StringComparison.Ordinal)).ToList())
            {
                _halkalar[k].Tutamac.Dispose();
                _halkalar.Remove(k);
            }
        }
    }

    public void Dispose()
    {
        lock (_halkalar)
        {
            foreach (var h in _halkalar.Values) h.Tutamac.Dispose();
            _halkalar.Clear();
        }
        _kok.Dispose();
    }

    /// <summary>Klasörü bağlantıyı izlemeden açar; bağlantı ya da dosya ise reddeder.</summary>
    private static (SafeFileHandle, string) HalkaAc(string genis)
    {
        var h = Tutamac.Ac(genis, Tutamac.ErisimOzellik, ShareReadWrite, true, true);
        try
        {
            var b = Tutamac.Bilgi(h);
            if (b.Baglanti) throw new DosyaIslemHatasi(EsitKodlari.BaglantiAtlandi, 0);
            if (!b.Klasor) throw DosyaIslemHatasi.Win32den(ErrorDirectory);
            return (h, Tutamac.SonYol(h));
        }
        catch { h.Dispose(); throw; }
    }

    /// <summary><c>\\?\C:\a</c> → <c>C:\a</c>, <c>\\?\UNC\s\p</c> → <c>\\s\p</c>.</summary>
    internal static string DuzYol(string son) =>
        son.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? @"\\" + son[8..]
        : son.StartsWith(@"\\?\", StringComparison.Ordinal) ? son[4..] : son;
}
