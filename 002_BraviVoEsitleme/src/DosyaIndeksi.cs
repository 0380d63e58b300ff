/*
 * Turns a root's raw scan records into a filtered index keyed by case-insensitive path key.
 * Olustur walks records in ordinal path order, so a folder is seen before its contents. It drops
 * the version area and its own temporary files, records invalid names, and applies the exclude,
 * database-extension, include and size filters. It then removes both sides of any key collision
 * and groups the kept keys by their i/ı/I/İ-folded form, so SupheliIkizler can list near-twins of
 * a path.
 */
using System.Text.RegularExpressions;

namespace BraviVo.Esitleme;

/// <summary>Taramada bulunan bir kayıt; Yol kök içinde '/' ile yazılır.</summary>
public sealed record DosyaKaydi(string Yol, long Boyut, DateTimeOffset SonYazma, DosyaOzellikleri Ozellikler, bool KlasorMu)
{
    /// <summary>
    /// The key is the NFC form uppercased, so "a/Ilk.txt" and "A/ILK.TXT" share one key.
    /// </summary>
    public string Anahtar => AdAnahtari.Siki(Yol);
    public bool BuluttaMi => (Ozellikler & DosyaOzellikleri.SadeceBulutta) != 0;
    /// <summary>Bağlantı ya da şifreli kayıt olduğu gibi bırakılır.</summary>
    public bool Dokunulmaz => (Ozellikler & (DosyaOzellikleri.BaglantiNoktasi | DosyaOzellikleri.Sifreli)) != 0;
}

/// <summary>Plana alınmayan kayıt; Taraf, kaydın bulunduğu yandır.</summary>
public sealed record AtlananOge(string Yol, string Kod, Taraf? Taraf = null, bool Ertelendi = false);

/// <summary>Görevin dosya süzgeci. Kalıplarda * ve ? geçer; '/' içermeyen kalıp ada, içeren kalıp yola uyar.</summary>
public sealed record Suzgec
{
    /// <summary>
    /// Setting Haric replaces this list rather than adding to it.
    /// </summary>
    public static IReadOnlyList<string> VarsayilanHaric { get; } = ["~$*", "*.tmp", "Thumbs.db", "desktop.ini"];
    public static Suzgec Varsayilan { get; } = new();

    /// <summary>Varsayılan olarak dışarıda tutulan veritabanı dosyalarının uzantıları.</summary>
    public static IReadOnlyList<string> VeritabaniUzantilari { get; } =
        [".mdf", ".ldf", ".ndf", ".mdb", ".accdb", ".pst", ".ost", ".fdb", ".gdb"];

    public IReadOnlyList<string> Haric { get; init; } = VarsayilanHaric;
    /// <summary>Boş değilse yalnız bu kalıplara uyan dosyalar alınır.</summary>
    public IReadOnlyList<string> Dahil { get; init; } = [];
    /// <summary>Bayt; bundan büyük dosyalar alınmaz.</summary>
    public long? EnBuyukBoyut { get; init; }
    public bool VeritabaniDosyalariniHaricTut { get; init; } = true;

    internal static bool Uyar(IEnumerable<string> kaliplar, string yol)
        => kaliplar.Any(k => Regex.IsMatch(k.Contains('/') || k.Contains('\\') ? yol : AdAnahtari.Son(yol),
            "^" + Regex.Escape(k.Replace('\\', '/').Trim('/')).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline));
}

/// <summary>Bir kökün süzülmüş taraması: dosya ve klasörler anahtarlarıyla.</summary>
public sealed class DosyaIndeksi
{
    /// <summary>
    /// Only files with this exact name are dropped, silently and without being counted as filtered.
    /// </summary>
    private static readonly Regex GeciciAd = new(@"^\.pusula-[0-9a-f]{8}\.tmp$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Maps each folded key to every kept key that folds to it.
    /// </summary>
    private readonly Dictionary<string, List<string>> _ikizler = new(StringComparer.Ordinal);

    private DosyaIndeksi() { }

    public IReadOnlyDictionary<string, DosyaKaydi> Dosyalar { get; private init; } = new Dictionary<string, DosyaKaydi>();
    public IReadOnlyDictionary<string, DosyaKaydi> Klasorler { get; private init; } = new Dictionary<string, DosyaKaydi>();
    public IReadOnlyList<AtlananOge> Atlananlar { get; private init; } = [];
    /// <summary>Bağlantı (junction/sembolik) klasörlerin anahtarları; alt ağaçları planlanmaz.</summary>
    public IReadOnlyList<string> BaglantiKlasorleri { get; private init; } = [];
    /// <summary>Okunamayan klasörler; "" kökün kendisidir.</summary>
    public IReadOnlyList<string> ErisilemeyenKlasorler { get; private init; } = [];
    public int SuzgeclenenSayisi { get; private init; }
    public bool VeritabaniDosyasiHaric { get; private init; }

    public static DosyaIndeksi Olustur(IReadOnlyList<DosyaKaydi> kayitlar, Suzgec suzgec, IReadOnlyList<string> erisilemeyenler)
    {
        var atlanan = new List<AtlananOge>();
        var dislanan = new List<string>();   // alt ağacı dışarıda kalan klasör anahtarları
        var secilen = new Dictionary<string, DosyaKaydi>(StringComparer.Ordinal);
        // Keys that a second record tried to claim.
        var cakisan = new HashSet<string>(StringComparer.Ordinal);
        int suzulen = 0;
        bool veritabani = false;
        // The version area's name is keyed the same way as the records so the prefix test below
        // compares like with like.
        string alan = AdAnahtari.Siki(SurumSaklama.AlanAdi);

        // Üst klasörler önce gelsin diye yol sırasıyla.
        foreach (var k in kayitlar.OrderBy(k => k.Yol, StringComparer.Ordinal))
        {
            string anahtar = k.Anahtar;
            // The version area and everything under it are skipped without a row or a count.
            if (anahtar == alan || anahtar.StartsWith(alan + "/", StringComparison.Ordinal)) continue;
            // This works because a parent's path is a prefix of its child's and so sorts earlier;
            // an excluded or invalid folder is therefore always recorded before its contents are
            // reached.
            if (dislanan.Any(d => anahtar.StartsWith(d + "/", StringComparison.Ordinal))) continue;
            // One invalid segment skips the record, and for a folder its whole subtree.
            if (!k.Yol.Split('/').All(GuvenliYol.AdGecerli))
            {
                atlanan.Add(new AtlananOge(k.Yol, EsitKodlari.GecersizAd));
                if (k.KlasorMu) dislanan.Add(anahtar);
                continue;
            }
            if (!k.KlasorMu && GeciciAd.IsMatch(AdAnahtari.Son(k.Yol))) continue;
            // The exclude list applies to files and folders. An excluded folder takes its subtree
            // with it.
            if (Suzgec.Uyar(suzgec.Haric, k.Yol))
            {
                suzulen++;
                if (k.KlasorMu) dislanan.Add(anahtar);
                continue;
            }
            if (!k.KlasorMu)
            {
                // The extension comparison ignores case. Folders never reach the database, include
                // or size filters, so they stay even when Dahil is set.
                if (suzgec.VeritabaniDosyalariniHaricTut
                    && Suzgec.VeritabaniUzantilari.Contains(Path.GetExtension(k.Yol), StringComparer.OrdinalIgnoreCase))
                {
                    suzulen++; veritabani = true; continue;
                }
                // A file equal to EnBuyukBoyut is kept; only larger ones are filtered.
                if ((suzgec.Dahil.Count > 0 && !Suzgec.Uyar(suzgec.Dahil, k.Yol))
                    || (suzgec.EnBuyukBoyut is long enBuyuk && k.Boyut > enBuyuk))
                {
                    suzulen++; continue;
                }
            }
            // Harf ayıran dosya sisteminde aynı anahtarlı iki kayıt: ikisi de atlanır.
            if (!secilen.TryAdd(anahtar, k)) cakisan.Add(anahtar);
        }

        // Every raw record with the colliding key, including the first one kept, becomes an
        // AdCakismasi skip, and the key leaves the selection.
        foreach (var anahtar in cakisan)
        {
            atlanan.AddRange(kayitlar.Where(k => k.Anahtar == anahtar)
                .Select(k => new AtlananOge(k.Yol, EsitKodlari.AdCakismasi)));
            secilen.Remove(anahtar);
        }

        // Keys stay unique in both dictionaries because they come from secilen. Link folders are
        // taken from the kept folders that carry the reparse-point flag.
        var indeks = new DosyaIndeksi
        {
            Dosyalar = secilen.Values.Where(k => !k.KlasorMu).ToDictionary(k => k.Anahtar, StringComparer.Ordinal),
            Klasorler = secilen.Values.Where(k => k.KlasorMu).ToDictionary(k => k.Anahtar, StringComparer.Ordinal),
            Atlananlar = atlanan,
            BaglantiKlasorleri = secilen.Values
                .Where(k => k.KlasorMu && (k.Ozellikler & DosyaOzellikleri.BaglantiNoktasi) != 0)
                .Select(k => k.Anahtar).ToList(),
            ErisilemeyenKlasorler = erisilemeyenler,
            SuzgeclenenSayisi = suzulen,
            VeritabaniDosyasiHaric = veritabani,
        };
        // Groups kept keys by folded form. For example, "A/İL.TXT" and "A/IL.TXT" both fold to
        // "A/IL.TXT" and share one list.
        foreach (var anahtar in secilen.Keys)
        {
            string ikiz = AdAnahtari.IKatlanmis(anahtar);
            if (!indeks._ikizler.TryGetValue(ikiz, out var liste)) indeks._ikizler[ikiz] = liste = [];
            liste.Add(anahtar);
        }
        return indeks;
    }

    /// <summary>Bu dizinde, verilen yoldan yalnız i/ı/I/İ farkıyla ayrışan kayıtların yolları.</summary>
    public IEnumerable<string> SupheliIkizler(string yol)
    {
        // The path is keyed the same way as indexed records before folding.
        string anahtar = AdAnahtari.Siki(yol);
        if (!_ikizler.TryGetValue(AdAnahtari.IKatlanmis(anahtar), out var liste)) return [];
        // The path's own key is left out, and each other key is mapped back to its original path
        // from files or else folders.
        return liste.Where(a => a != anahtar)
            .Select(a => Dosyalar.TryGetValue(a, out var d) ? d.Yol : Klasorler[a].Yol);
    }
}
