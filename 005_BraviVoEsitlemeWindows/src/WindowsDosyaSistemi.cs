/*
 * Provides the sync engine's Win32 file-system operations. Each root is opened once into a cached
 * KlasorZinciri, and relative paths are normalized. After most opens and renames, the handle's
 * final path is checked to lie directly inside the expected parent. Numaralandir walks a root and
 * fills per-root lists of unreadable folders and temp-file candidates, which Erisilemeyenler and
 * EskiGeciciDosyalariSil read afterwards, so those only see results once a scan has run. Copies
 * are written to a randomly named .pusula-*.tmp file beside the target and then renamed to the
 * target through the still-open handle. Updates first move the old item into the version area. One
 * lock guards the shared dictionaries.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace BraviVo.Esitleme.Windows;

/// <summary>IDosyaSistemi'nin Win32 uygulamasi. Tum goreli yollar GoreliDogrula'dan gecer;
/// baglanti uzerinden ust klasorun disina cikan islemler reddedilir.</summary>
public sealed class WindowsDosyaSistemi : IDosyaSistemi, IYurutmeDosyaSistemi, IDisposable
{
    /// <summary>
    /// Clock used by GeriYukle to build the version path for an item it displaces; replaceable at
    /// initialization.
    /// </summary>
    public Func<DateTimeOffset> Saat { get; init; } = new(() => DateTimeOffset.UtcNow);
    /// <summary>
    /// Progress callback: AgacSil invokes it once per item it visits, and AcikDosyalar invokes it
    /// every 256 paths.
    /// </summary>
    public Action? Nabiz { get; init; }
    /// <summary>
    /// Safety margin of 64 MiB (67,108,864 bytes) that YerDenetle requires on top of the requested
    /// size.
    /// </summary>
    public const long YerPayi = 64L * 1024 * 1024;

    private const uint GenericRead = 0x8000_0000, GenericWrite = 0x4000_0000, Delete = 0x0001_0000,
        Synchronize = 0x0010_0000, ReadAttributes = 0x80, WriteAttributes = 0x100, ListDirectory = 0x1;
    private const uint ShareNone = 0, ShareRead = 1, ShareReadWrite = 3, ShareAll = 7;
    /// <summary>
    /// CreateNew fails when the name already exists, and FileFlagOpenReparsePoint opens a link
    /// itself instead of its target.
    /// </summary>
    private const uint CreateNew = 1, FileFlagOpenReparsePoint = 0x0020_0000, CopyFileFailIfExists = 1;
    private const uint FileAttributeReadonly = 0x1, FileAttributeHidden = 0x2, FileAttributeSystem = 0x4,
        FileAttributeDirectory = 0x10, FileAttributeArchive = 0x20, FileAttributeNormal = 0x80,
        FileAttributeReparsePoint = 0x400, FileAttributeOffline = 0x1000, FileAttributeEncrypted = 0x4000,
        FileAttributeRecallOnOpen = 0x4_0000, FileAttributeRecallOnDataAccess = 0x40_0000;
    /// <summary>
    /// FindExInfoBasic skips short-name lookup; FindExLargeFetch asks for a larger directory
    /// buffer.
    /// </summary>
    private const int FindExInfoBasic = 1, FindExLargeFetch = 2;
    private const int ErrorFileNotFound = 2, ErrorAccessDenied = 5, ErrorNoMoreFiles = 18,
        ErrorFileExists = 80, ErrorDirNotEmpty = 145, ErrorAlreadyExists = 183, ErrorRequestAborted = 1235;
    /// <summary>
    /// Name of the version folder inside each root; it is reported by scans but never descended
    /// into.
    /// </summary>
    private const string SurumAlani = "_Pusula sürümleri";

    /// <summary>
    /// One opened chain per root, keyed by AdAnahtari.Siki of the normalized root, so differently
    /// spelled roots with the same key share a chain.
    /// </summary>
    private readonly Dictionary<string, KlasorZinciri> _zincirler = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-root relative folders that could not be listed during the latest Numaralandir.
    /// </summary>
    private readonly Dictionary<string, List<string>> _erisilemeyen = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-root temp-file candidates with their scan-time write times, consumed by
    /// EskiGeciciDosyalariSil.
    /// </summary>
    private readonly Dictionary<string, List<(string Yol, DateTimeOffset Yaz)>> _geciciAdaylar = new(StringComparer.Ordinal);
    /// <summary>
    /// Matches exactly the names GeciciyeKopyala produces: 4 random bytes give 8 lowercase hex
    /// digits, e.g. ".pusula-0a1b2c3d.tmp".
    /// </summary>
    private static readonly Regex GeciciAdi = new(@"^\.pusula-[0-9a-f]{8}\.tmp$", RegexOptions.CultureInvariant);
    private readonly object _kilit = new();

    public KlasorZinciri Zincir(string kok)
    {
        // An invalid root throws ESIT_YOL_GECERSIZ before the lock is taken.
        var anahtar = AdAnahtari.Siki(GuvenliYol.KokDogrula(kok).Normal ?? throw new EsitlemeHatasi("ESIT_YOL_GECERSIZ"));
        lock (_kilit)
        {
            // The lookup and KlasorZinciri.Ac both run under the lock, so concurrent callers for
            // one root get the same chain, but a slow open blocks every other caller.
            if (_zincirler.TryGetValue(anahtar, out var z)) return z;
            return _zincirler[anahtar] = KlasorZinciri.Ac(kok);
        }
    }

    public string? GercekYol(string kok)
    {
        // KlasorVarMi reports most failures as false, so a missing root yields null here.
        if (!KlasorVarMi(kok)) return null; // bulunamayan = null
        return Zincir(kok).KokSonYol;
    }

    /// <summary>Klasorun dogrudan acilarak son gezinti yolu; cozulemezse null.</summary>
    public static string? GercekYolunuBul(string kok)
    {
        try
        {
            // Opens the folder with only synchronize and attribute rights and full sharing, just
            // to read its final path.
            using var t = Tutamac.Ac(UzunYol.Kok(kok!), Synchronize | ReadAttributes, ShareAll, true, false);
            return Tutamac.SonYol(t);
        }
        catch (Exception e) when (e is DosyaIslemHatasi or EsitlemeHatasi)
        {
            return null;
        }
    }
    public IReadOnlyList<string> Erisilemeyenler(string kok)
    {
        // Returns a copy, so later additions by a running scan are not seen by the caller; an
        // unknown root gives an empty list.
        lock (_kilit) return _erisilemeyen.TryGetValue(
            AdAnahtari.Siki(GuvenliYol.KokDogrula(kok).Normal ?? ""), out var l) ? [.. l] : [];
    }

    public bool KlasorVarMi(string kok)
    {
        try { Zincir(kok); return true; }
        // Baglanti atlandiysa sessizce "yok" denmez; ust katmana hata olarak bildirilir.
        catch (DosyaIslemHatasi o) when (o.Kod == "ESIT_BAGLANTI_ATLANDI") { throw new EsitlemeHatasi("ESIT_BAGLANTI_ATLANDI"); }
        catch (DosyaIslemHatasi) { return false; }
        catch (EsitlemeHatasi) { return false; }
    }

    /// <summary>Koku derinlemesine tarar. Acilamayan klasorler Erisilemeyenler'e, gecici dosya
    /// adaylari EskiGeciciDosyalariSil'e kaydedilir; baglantilar ve surum alani gezilmez.</summary>
    public IEnumerable<DosyaKaydi> Numaralandir(string kok)
    {
        // This is an iterator, so Zincir and everything below run at the first MoveNext, not when
        // the method is called.
        var z = Zincir(kok);
        var eri = new List<string>(); var adaylar = new List<(string Yol, DateTimeOffset Yaz)>();
        // Fresh lists replace the previous scan's lists up front; they fill only as the caller
        // enumerates, so an abandoned enumeration leaves partial results.
        lock (_kilit) { _erisilemeyen[AdAnahtari.Siki(z.Kok)] = eri; _geciciAdaylar[AdAnahtari.Siki(z.Kok)] = adaylar; }
        // Depth-first walk with an explicit stack instead of recursion; the empty string stands
        // for the root.
        var yiginlar = new Stack<string>(); yiginlar.Push("");
        while (yiginlar.Count > 0)
        {
            var ust = yiginlar.Pop(); // "" = klasorun kendisi
            // For ust "a/b" the pattern is z.Genis("a/b") + "\*"; for the root the trailing
            // backslash is trimmed first to avoid a double separator.
            var arama = (ust.Length == 0 ? z.GenisKok.TrimEnd('\\') : z.Genis(ust)) + @"\*";
            using var h = Yerel.FindFirstFileExW(arama, FindExInfoBasic, out var d, 0, nint.Zero, FindExLargeFetch);
            // An empty or vanished folder is not an access problem; any other error records the
            // folder as unreadable and moves on.
            if (h.IsInvalid) { int g = System.Runtime.InteropServices.Marshal.GetLastPInvokeError(); if (g is ErrorFileNotFound or ErrorNoMoreFiles) continue; lock (_kilit) eri.Add(ust); continue; }
            do
            {
                // Inside do-while, continue jumps to the loop condition, so FindNextFileW still
                // advances past "." and "..".
                var ad = d.FileName; if (ad is "." or "..") continue;
                // Relative paths use '/' separators, e.g. "a/b" + "c.txt" gives "a/b/c.txt".
                var yol = ust.Length == 0 ? ad : ust + "/" + ad;
                bool klasor = (d.FileAttributes & FileAttributeDirectory) != 0;
                var ozellik = Cevir(d.FileAttributes, d.Reserved0, klasor);
                // Size is joined from the two halves: high 1 and low 5 give 4,294,967,301 bytes.
                ulong boyut = klasor ? 0 : ((ulong)d.FileSizeHigh << 32) | d.FileSizeLow;
                var tarama = TaramaZamani(d.LastWriteTime.Deger);
                // Only regular (non-link) files whose name matches the temp pattern become cleanup
                // candidates.
                if (!klasor && (ozellik & DosyaOzellikleri.BaglantiNoktasi) == 0 && GeciciAdi.IsMatch(ad))
                    adaylar.Add((yol, tarama));
                yield return new DosyaKaydi(yol, (long)boyut, tarama, ozellik, klasor);
                // The record is yielded before the child is pushed; links, names GuvenliYol
                // rejects and the version folder are listed but not entered.
                if (klasor && (ozellik & DosyaOzellikleri.BaglantiNoktasi) == 0 && GuvenliYol.AdGecerli(ad) && !SurumAlaniMi(ad)) yiginlar.Push(yol);
            } while (Yerel.FindNextFileW(h, out d));
            // Normal son ERROR_NO_MORE_FILES ile biter; baska bir hata klasoru erisilemez sayar.
            int son = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            // FindNextFileW ends normally with ERROR_NO_MORE_FILES, so any other last error marks
            // the folder as only partly read.
            if (son != ErrorNoMoreFiles) lock (_kilit) eri.Add(ust);
        }
    }

    private static bool SurumAlaniMi(string ad) =>
        string.Equals(AdAnahtari.Siki(ad), AdAnahtari.Siki(SurumAlani), StringComparison.Ordinal);

    /// <summary>Kok-ici surum alanini ve, alan dokunulabilir bir klasorse, dogrudan ogelerini listeler.</summary>
    public IEnumerable<DosyaKaydi> SurumAlaniOgeleri(string kok)
    {
        // Searching the area path without a wildcard returns the area's own entry, which is
        // yielded first.
        var z = Zincir(kok);
        var surumler = z.Genis(SurumAlani);
        using (var kendi = Yerel.FindFirstFileExW(surumler, FindExInfoBasic, out var k, 0, nint.Zero, 0))
        {
            if (kendi.IsInvalid) yield break;
            var alan = Kayit(SurumAlani, k);
            yield return alan;
            // Children are listed only when the area is a folder and not marked untouchable.
            if (alan.Dokunulmaz || !alan.KlasorMu) yield break;
        }
        // Only direct children are listed; nested folders are not walked.
        using var al = Yerel.FindFirstFileExW(surumler + @"\*", FindExInfoBasic, out var d, 0, nint.Zero, FindExLargeFetch);
        if (al.IsInvalid) yield break;
        do
        {
            if (d.FileName is "." or "..") continue;
            yield return Kayit(SurumAlani + "/" + d.FileName, d);
        } while (Yerel.FindNextFileW(al, out d));
    }

    /// <summary>
    /// Builds a record the same way as Numaralandir, for the version-area listing.
    /// </summary>
    private static DosyaKaydi Kayit(string yol, Yerel.Win32FindData data)
    {
        bool klasor = (data.FileAttributes & FileAttributeDirectory) != 0;
        return new DosyaKaydi(yol,
            klasor ? 0 : ((long)data.FileSizeHigh << 32) | data.FileSizeLow,
            TaramaZamani(data.LastWriteTime.Deger),
            Cevir(data.FileAttributes, data.Reserved0, klasor), klasor);
    }

    // DateTimeOffset.FromFileTime'in tasmadan kabul ettigi en buyuk deger (9999-12-31).
    private const long EnBuyukDosyaZamani = 2_650_466_015_999_999_999;

    /// <summary>
    /// Clamps so FromFileTime cannot throw: a negative value such as -5 becomes 0, i.e. 1601-01-01
    /// UTC.
    /// </summary>
    internal static DateTimeOffset TaramaZamani(long dosyaZamani) =>
        DateTimeOffset.FromFileTime(Math.Clamp(dosyaZamani, 0, EnBuyukDosyaZamani)).ToUniversalTime();

    /// <summary>
    /// The tag argument is the reparse tag from the find data; the encrypted and cloud-only flags
    /// are set only for files.
    /// </summary>
    internal static DosyaOzellikleri Cevir(uint attrs, uint tag, bool klasor)
    {
        var o = DosyaOzellikleri.Yok;
        if ((attrs & FileAttributeReadonly) != 0) o |= DosyaOzellikleri.SaltOkunur;
        if ((attrs & FileAttributeHidden) != 0) o |= DosyaOzellikleri.Gizli;
        if ((attrs & FileAttributeSystem) != 0) o |= DosyaOzellikleri.Sistem;
        if ((attrs & FileAttributeArchive) != 0) o |= DosyaOzellikleri.Arsiv;
        if ((attrs & FileAttributeEncrypted) != 0 && !klasor) o |= DosyaOzellikleri.Sifreli;
        // Izlenebilir etiketli olmayan her reparse noktasi baglanti sayilir.
        if ((attrs & FileAttributeReparsePoint) != 0 && !Yerel.IzlenebilirEtiket(tag)) o |= DosyaOzellikleri.BaglantiNoktasi;
        // Offline or recall-on-open/recall-on-data-access attributes mark a file whose data is not
        // local.
        if ((attrs & (FileAttributeOffline | FileAttributeRecallOnOpen | FileAttributeRecallOnDataAccess)) != 0
            && !klasor)
            o |= DosyaOzellikleri.SadeceBulutta;
        return o;
    }

    public void KlasorOlustur(string kok, string yol)
    {
        Zincir(kok).Klasor(Normal(yol), true);
    }

    public void Kopyala(string kaynakKok, string kaynakYol, string hedefKok, string hedefYol) =>
        Kopyala(kaynakKok, kaynakYol, hedefKok, hedefYol, KopyaSecenekleri.Varsayilan);

    /// <summary>
    /// Copies into a temp file next to the target, then renames it into place; returns the source
    /// size read before the copy.
    /// </summary>
    public long Kopyala(string kaynakKok, string kaynakYol, string hedefKok, string hedefYol, KopyaSecenekleri secenek)
    {
        hedefYol = Normal(hedefYol);
        var dst = Zincir(hedefKok);
        var (tmp, boyut) = GeciciyeKopyala(kaynakKok, kaynakYol, dst, hedefYol, secenek);
        // The temp handle is disposed after placement whether it succeeded or failed; Yerlestir
        // deletes the temp on failure.
        using (tmp) Yerlestir(dst, tmp, hedefYol);
        return boyut;
    }

    public long Guncelle(string kaynakKok, string kaynakYol, string hedefKok, string hedefYol,
        string eskiHedefYol, string surumYolu, KopyaSecenekleri secenek)
    {
        hedefYol = Normal(hedefYol);
        var dst = Zincir(hedefKok);
        var (tmp, boyut) = GeciciyeKopyala(kaynakKok, kaynakYol, dst, hedefYol, secenek);
        using (tmp)
        {
            // The new content is fully copied before the old target is moved to the version area;
            // if that move fails, the temp is deleted and the error rethrown.
            try { SurumeTasi(hedefKok, eskiHedefYol, surumYolu); }
            catch { GeciciSil(tmp); throw; }
            Yerlestir(dst, tmp, hedefYol);
        }
        return boyut;
    }

    public void Tasi(string kok, string eskiYol, string yeniYol)
    {
        eskiYol = Normal(eskiYol);
        yeniYol = Normal(yeniYol);
        var z = Zincir(kok);
        // No sharing and Delete access keep the item from changing while it is renamed; cloud and
        // encrypted files are allowed, links are not.
        using var h = DosyaAc(z, eskiYol, Delete | Synchronize | ReadAttributes, ShareNone, true, true, false);
        var yeniUst = z.Klasor(UzunYol.Ust(yeniYol), true);
        Tutamac.YenidenAdlandir(h, z.Genis(yeniYol));
        // The check runs after the rename, so a rename that lands outside the new parent is
        // reported, not undone.
        if (!Tutamac.DogrudanIcinde(yeniUst, Tutamac.SonYol(h))) throw new DosyaIslemHatasi("ESIT_BAGLANTI_ATLANDI", 0);
    }

    public void BosDosyaOlustur(string kok, string yol)
    {
        yol = Normal(yol);
        var z = Zincir(kok);
        var ust = z.Klasor(UzunYol.Ust(yol), true);
        // CreateNew with FileFlagOpenReparsePoint fails on an existing name instead of opening or
        // following it.
        using var net = Yerel.CreateFileW(z.Genis(yol),
            GenericWrite | Synchronize | ReadAttributes, ShareRead,
            nint.Zero, CreateNew, FileFlagOpenReparsePoint, nint.Zero);
        if (net.IsInvalid)
        {
            int h = System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
            // Any existing item counts as success; its type is not checked.
            if (h is ErrorFileExists or ErrorAlreadyExists) return; // zaten var
            throw DosyaIslemHatasi.Win32den(h);
        }
        // Confirms the created file really lies directly inside the parent that was opened.
        if (!Tutamac.DogrudanIcinde(ust, Tutamac.SonYol(net))) throw new DosyaIslemHatasi("ESIT_BAGLANTI_ATLANDI", 0);
    }

    public bool KlasorSilBosSa(string kok, string yol)
    {
        yol = Normal(yol);
        var z = Zincir(kok);
        var ust = z.Klasor(UzunYol.Ust(yol), false);
        z.Birak(yol);
        SafeFileHandle net;
        try { net = Tutamac.Ac(z.Genis(yol), Delete | Synchronize | ReadAttributes, ShareReadWrite, true, true); }
        catch (DosyaIslemHatasi o) when (o.Win32 is 2 or 3) { return false; } // bu arada silinmis
        using (net)
        {
            var b = Tutamac.Bilgi(net);
            // A non-folder, a link, or an item outside the parent is left alone and reported as
            // not deleted.
            if (!b.Klasor || b.Baglanti || !Tutamac.DogrudanIcinde(ust, Tutamac.SonYol(net))) return false;
            if (Tutamac.Kaldir(net, out int h)) return true;
            if (h == ErrorDirNotEmpty) return false; // bos degil
            throw DosyaIslemHatasi.Win32den(h);
        }
    }

    /// <summary>Surum alanindaki tek bir surum klasorunu, isaret dosyasi varsa, icerigiyle birlikte
    /// siler. Yol tam olarak "surum alani/surum klasoru" olmalidir; baglantilarin icine girilmez.</summary>
    public void KlasorAgaciSil(string kok, string yol)
    {
        yol = Normal(yol);
        var parca = yol.Split('/');
        // E.g. "_Pusula sürümleri/<name>" passes only when the first part matches ignoring case
        // and CalismaKlasoruMu accepts the second; deeper or shallower paths are refused.
        if (parca.Length != 2 || !string.Equals(parca[0], SurumAlani, StringComparison.OrdinalIgnoreCase)
            || !SurumSaklama.CalismaKlasoruMu(parca[1], out _))
            throw new DosyaIslemHatasi("ESIT_SURUM_AD_UYMUYOR", 0);
        var z = Zincir(kok);
        var ust = z.Klasor(parca[0], false);
        // Isaret dosyasi yoksa surum alani bizim degildir; hicbir sey silinmez.
        try { using var i = DosyaAc(z, SurumSaklama.IsaretYolu, Synchronize | ReadAttributes, ShareAll, false, false, false); }
        catch (DosyaIslemHatasi) { throw new DosyaIslemHatasi("ESIT_SURUM_ISARETSIZ", 0); }
        z.Birak(yol);
        // The version folder's final path is the parent that the first AgacSil level is checked
        // against.
        AgacSil(z.Genis(yol), ust, Nabiz);
    }

    /// <summary>
    /// Recursive delete: each item is checked against its parent's final path, and its own final
    /// path becomes the parent for its children.
    /// </summary>
    private static void AgacSil(string genis, string ustSon, Action? nabiz)
    {
        // Her oge icin bir nabiz.
        nabiz?.Invoke();
        SafeFileHandle el;
        try { el = Tutamac.Ac(genis, Delete | Synchronize | WriteAttributes | ReadAttributes | ListDirectory, ShareReadWrite, true, true); }
        // Bu arada silinmis oge atlanir.
        catch (DosyaIslemHatasi o) when (o.Win32 is 2 or 3) { return; }
        using (el)
        {
            var b = Tutamac.Bilgi(el); var son = Tutamac.SonYol(el);
            // Ust klasorun disina cikan ogeye dokunulmaz.
            if (!Tutamac.DogrudanIcinde(ustSon, son)) throw new DosyaIslemHatasi("ESIT_BAGLANTI_ATLANDI", 0);
            // Baglantilarin icine girilmez; yalniz baglantinin kendisi kaldirilir.
            if (b.Klasor && !b.Baglanti)
            {
                // Names are collected before any child is deleted, so deletions do not disturb the
                // running FindFirst/FindNext listing.
                var adlar = new List<string>();
                using var h = Yerel.FindFirstFileExW(genis + @"\*", FindExInfoBasic, out var d, 0, nint.Zero, 0);
                if (!h.IsInvalid) do
                {
                    var ad = d.FileName;
                    if (ad == "." || ad == "..") continue;
                    adlar.Add(d.FileName);
                } while (Yerel.FindNextFileW(h, out d));
                foreach (var ad in adlar) AgacSil(genis + @"\" + ad, son, nabiz);
            }
            // Read-only is cleared while hidden, system and archive are kept, because a read-only
            // item cannot be removed.
            if ((b.Ozellik & FileAttributeReadonly) != 0) Tutamac.ZamanVeOzellik(el, 0, 0, b.Ozellik & (FileAttributeHidden | FileAttributeSystem | FileAttributeArchive));
            // Folders are removed after their children, so a folder still holding an undeletable
            // child fails here.
            if (!Tutamac.Kaldir(el, out int kod)) throw DosyaIslemHatasi.Win32den(kod);
        }
    }

    /// <summary>Son taramada bulunan, verilen yastan eski .pusula-*.tmp gecici dosyalarini siler;
    /// baglantilara ve ust klasorun disina cikan ogelere dokunulmaz.</summary>
    public int EskiGeciciDosyalariSil(string kok, TimeSpan yas, DateTimeOffset simdi)
    {
        var z = Zincir(kok);
        List<(string Yol, DateTimeOffset Yaz)> adaylar;
        // Copies the candidates from the latest scan under the lock; with no scan yet, nothing is
        // deleted.
        lock (_kilit) adaylar = _geciciAdaylar.TryGetValue(AdAnahtari.Siki(z.Kok), out var a) ? [.. a] : [];
        int silinen = 0;
        foreach (var (yol, yaz) in adaylar)
            if (simdi - yaz >= yas)
            {
                try
                {
                    string ust = z.Klasor(UzunYol.Ust(yol), false);
                    // ShareNone fails if any other handle is open, and the catch below then skips
                    // the file.
                    using var h = Tutamac.Ac(z.Genis(yol), Delete | Synchronize | WriteAttributes | ReadAttributes, ShareNone, false, true);
                    var b = Tutamac.Bilgi(h);
                    // Folders, reparse points and items outside their parent are skipped without
                    // counting.
                    if (b.Klasor || (b.Ozellik & FileAttributeReparsePoint) != 0 || !Tutamac.DogrudanIcinde(ust, Tutamac.SonYol(h))) continue;
                    GeciciSil(h);
                    silinen++;
                }
                catch (DosyaIslemHatasi) { /* kilitli ya da kaybolmus: siradakine gec */ }
            }
        return silinen;
    }

    /// <summary>Surum alaninin isaret dosyasini olusturur ve ogeyi surum yoluna tasir.</summary>
    public void SurumeTasi(string kok, string yol, string surumYolu)
    {
        // Creating the marker is idempotent because an existing marker counts as success.
        BosDosyaOlustur(kok, SurumSaklama.IsaretYolu);
        Tasi(kok, yol, surumYolu);
    }
    public void GeriYukle(string kok, string surumYolu, string hedefYol)
    {
        hedefYol = Normal(hedefYol);
        var z = Zincir(kok);
        // Hedefte bir dosya varsa once o surume tasinir.
        try { using var mevcut = DosyaAc(z, hedefYol, Synchronize | ReadAttributes, ShareAll, true, true, true); SurumeTasi(kok, hedefYol, SurumSaklama.SurumYolu(Saat(), hedefYol)); } catch (DosyaIslemHatasi o) when (o is { Win32: 2 or 3 }) { }
        Tasi(kok, surumYolu, hedefYol);
    }

    /// <summary>Baska bir surecte acik olan dosyalari bulur.</summary>
    public IReadOnlyList<string> AcikDosyalar(string kok, IEnumerable<string> yollar)
    {
        // k counts the paths checked so the progress callback can be throttled.
        var z = Zincir(kok); var a = new List<string>(); int k = 0;
        foreach (var y in yollar)
        {
            if (++k % 256 == 0) Nabiz?.Invoke();
            // Only failures carrying the ESIT_DOSYA_ACIK code are reported; other open errors are
            // ignored.
            try { using var _ = DosyaAc(z, Normal(y), GenericRead | Synchronize, ShareRead, false, false, false); }
            catch (DosyaIslemHatasi h) when (h.Kod == "ESIT_DOSYA_ACIK") { a.Add(y); }
            catch (DosyaIslemHatasi) { }
        }
        return a;
    }

    public long BosYer(string kok)
    {
        // Trimming and re-adding the backslash guarantees exactly one trailing separator on the
        // root.
        if (!Yerel.GetDiskFreeSpaceExW(Zincir(kok).GenisKok.TrimEnd('\\') + @"\", out ulong bosBayt, out _, out _)) throw DosyaIslemHatasi.Son();
        // Clamps the unsigned byte count into a long.
        return bosBayt <= long.MaxValue ? (long)bosBayt : long.MaxValue;
    }
    /// <summary>
    /// E.g. a 100 MiB request needs at least 164 MiB free.
    /// </summary>
    public void YerDenetle(string kok, long gerekenBayt) { if (BosYer(kok) < gerekenBayt + YerPayi) throw new EsitlemeHatasi("ESIT_DISK_DOLU"); }

    private (SafeFileHandle Dosya, long Boyut) GeciciyeKopyala(string kaynakKok, string kaynakYol,
        KlasorZinciri dst, string hedefYol, KopyaSecenekleri s)
    {
        // Cancellation is checked before any handle is opened.
        s.Iptal.ThrowIfCancellationRequested();
        var src = Zincir(kaynakKok);
        // ShareRead lets others only read the source during the copy; cloud-only sources are
        // allowed only when BulutIndir is set.
        using var kaynak = DosyaAc(src, Normal(kaynakYol), GenericRead | Synchronize, ShareRead, s.BulutIndir, false, false);
        // Snapshot taken before copying, compared again afterwards to detect concurrent edits.
        var on = Tutamac.Bilgi(kaynak);
        var ustYol = UzunYol.Ust(hedefYol);
        var ust = dst.Klasor(ustYol, true);
        // Temp name sits beside the target, e.g. target "a/b.txt" gives "a/.pusula-0a1b2c3d.tmp".
        var tmp = (ustYol.Length == 0 ? "" : ustYol + "/") + ".pusula-" + System.Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4)) + ".tmp";
        var tmpGenis = dst.Genis(tmp);
        int iptal = 0;
        // Reports bytes transferred and returns 1 (PROGRESS_CANCEL) once cancellation is
        // requested, otherwise 0 to continue.
        Yerel.CopyProgressRoutine r = (_, transferred, _, _, _, _, _, _, _) =>
        { s.Ilerleme?.Report(transferred); return s.Iptal.IsCancellationRequested ? 1u : 0u; };
        bool basari = Yerel.CopyFileExW(src.Genis(Normal(kaynakYol)), tmpGenis, r, nint.Zero, ref iptal, CopyFileFailIfExists);
        // The error is read right after the native call, before any other call can overwrite it.
        int hata = basari ? 0 : System.Runtime.InteropServices.Marshal.GetLastPInvokeError();
        // Keeps the delegate reachable until CopyFileExW has returned, since native code calls it.
        GC.KeepAlive(r);
        if (!basari)
        {
            GeciciSil(dst, tmp, ust);
            // An aborted copy or a set token becomes OperationCanceledException rather than a file
            // error.
            if (hata == ErrorRequestAborted || s.Iptal.IsCancellationRequested)
                throw new OperationCanceledException(s.Iptal);
            throw DosyaIslemHatasi.Win32den(hata);
        }
        SafeFileHandle? net = null;
        try
        {
            // This exclusive handle is returned and later used by Yerlestir to rename the temp
            // into place.
            net = DosyaAc(dst, tmp, Delete | Synchronize | WriteAttributes | ReadAttributes, ShareNone, true, true, false);
            var son = Tutamac.Bilgi(kaynak); var gecici = Tutamac.Bilgi(net);
            // A source whose size or write time moved during the copy is refused as changed.
            if (son.Boyut != on.Boyut || son.SonYazma != on.SonYazma) throw new DosyaIslemHatasi("ESIT_YENI_DEGISTI", 0);
            if (gecici.Boyut != on.Boyut) throw new DosyaIslemHatasi("ESIT_ERISIM_YOK", 0);
            // Only read-only, hidden and archive are copied over, together with the source's
            // creation and write times.
            uint a = on.Ozellik & (FileAttributeReadonly | FileAttributeHidden | FileAttributeArchive);
            Tutamac.ZamanVeOzellik(net, on.OlusmaZamani, on.SonYazma, a);
            return (net, on.Boyut);
        }
        catch { if (net is not null) { GeciciSil(net); net.Dispose(); } else GeciciSil(dst, tmp, ust); throw; }
    }

    private static void Yerlestir(KlasorZinciri dst, SafeFileHandle tmp, string hedefYol)
    {
        // Final path of the target's parent, used to verify where the rename landed.
        var ustSon = dst.Klasor(UzunYol.Ust(hedefYol), false);
        try
        {
            Tutamac.YenidenAdlandir(tmp, dst.Genis(hedefYol)); // dosya nesnesini acik tutamacla yerinde tasir
            if (!Tutamac.DogrudanIcinde(ustSon, Tutamac.SonYol(tmp))) throw new DosyaIslemHatasi("ESIT_BAGLANTI_ATLANDI", 0);
        }
        catch { GeciciSil(tmp); throw; }
    }

    /// <summary>
    /// Best-effort delete: errors are swallowed and the result of Kaldir is ignored.
    /// </summary>
    private static void GeciciSil(SafeFileHandle h)
    {
        try
        {
            var b = Tutamac.Bilgi(h);
            // Salt-okunur dosya silinemeyecegi icin once nitelik temizlenir.
            if ((b.Ozellik & FileAttributeReadonly) != 0) Tutamac.ZamanVeOzellik(h, 0, 0, FileAttributeNormal);
            Tutamac.Kaldir(h, out _);
        }
        catch (DosyaIslemHatasi) { }
    }

    /// <summary>Gecici dosyayi yoluyla acip siler; klasor, baglanti ya da ust klasorun disina
    /// cikan ogeye dokunulmaz.</summary>
    private static void GeciciSil(KlasorZinciri z, string tmp, string ustSon)
    {
        try
        {
            // ShareNone means a temp held open elsewhere is left in place.
            using var h = Tutamac.Ac(z.Genis(tmp), Delete | Synchronize | WriteAttributes | ReadAttributes, ShareNone, false, true);
            var b = Tutamac.Bilgi(h);
            if (b.Klasor || (b.Ozellik & FileAttributeReparsePoint) != 0 || !Tutamac.DogrudanIcinde(ustSon, Tutamac.SonYol(h))) return;
            GeciciSil(h);
        }
        catch (DosyaIslemHatasi) { }
    }

    /// <summary>Dosyayi once nitelik erisimiyle acip denetler (klasor, baglanti, sifreli, bulut,
    /// ust klasor disi), sonra istenen erisimle yeniden acar ve ayni dosya oldugunu dogrular.</summary>
    internal static SafeFileHandle DosyaAc(KlasorZinciri z, string yol, uint erisim, uint paylasim,
        bool bulutIzin, bool sifreliIzin, bool baglantiIzin)
    {
        // Opens in two phases: a probe handle checks type, link, encryption, cloud and placement,
        // then the requested access is opened.
        var ust = z.Klasor(UzunYol.Ust(yol), false);
        var genis = z.Genis(yol);
        SafeFileHandle? on = Tutamac.Ac(genis, Synchronize | ReadAttributes, ShareAll, false, true);
        try
        {
            var b = Tutamac.Bilgi(on);
            if (b.Klasor) throw new DosyaIslemHatasi("ESIT_ERISIM_YOK", ErrorAccessDenied);
            if (b.Baglanti && !baglantiIzin) throw new DosyaIslemHatasi("ESIT_BAGLANTI_ATLANDI", 0);
            if (b.Sifreli && !sifreliIzin) throw new DosyaIslemHatasi("ESIT_SIFRELI_ATLANDI", 0);
            if (b.Bulutta && !bulutIzin) throw new DosyaIslemHatasi("ESIT_BULUTTA_ATLANDI", 0);
            if (!Tutamac.DogrudanIcinde(ust, Tutamac.SonYol(on))) throw new DosyaIslemHatasi("ESIT_BAGLANTI_ATLANDI", 0);
            // If the request equals the probe's rights, the probe itself is returned; nulling on
            // keeps finally from disposing it.
            if (erisim == (Synchronize | ReadAttributes) && paylasim == ShareAll)
            { var sonuc = on; on = null; return sonuc; }
            var net = Tutamac.Ac(genis, erisim, paylasim, false, (b.Ozellik & FileAttributeReparsePoint) == 0);
            try
            {
                // Comparing file identities catches the name being swapped for another object
                // between the two opens.
                if (!Tutamac.AyniDosya(b.Kimlik, Tutamac.Bilgi(net).Kimlik)) throw new DosyaIslemHatasi("ESIT_BAGLANTI_ATLANDI", 0);
                return net;
            }
            catch { net.Dispose(); throw; }
        }
        finally { on?.Dispose(); }
    }

    /// <summary>
    /// Every relative path goes through GuvenliYol.GoreliDogrula; a rejected path throws with its
    /// validation code.
    /// </summary>
    private static string Normal(string yol)
    {
        var g = GuvenliYol.GoreliDogrula(yol);
        if (!g.Gecerli) throw new DosyaIslemHatasi(g.Kod!, 0);
        return g.Normal!;
    }

    /// <summary>
    /// Disposes every cached chain and empties the cache under the lock.
    /// </summary>
    public void Dispose() { lock (_kilit) { foreach (var z in _zincirler.Values) z.Dispose(); _zincirler.Clear(); } }
}
