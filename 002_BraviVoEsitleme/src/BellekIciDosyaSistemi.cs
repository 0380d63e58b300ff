/*
 * Keeps each root in memory as a flat dictionary from a path key to a node holding the path as
 * written, a folder flag, bytes, a timestamp and attributes. Seeding methods (KokEkle, DosyaEkle,
 * KlasorEkle, ErisimEngelle) return the instance for chaining and write nothing to Gunluk. The
 * operations KlasorOlustur, Kopyala, Tasi, BosDosyaOlustur, KlasorSilBosSa and KlasorAgaciSil
 * first pass through HataEnjekte and then log to Gunluk when they act. Adding any path first
 * creates its missing parent folders, and deletion by prefix removes a node together with
 * everything under it.
 */
namespace BraviVo.Esitleme;

/// <summary>Belirlenimli bellek-içi dosya sistemi; inceleme ve birim testleri için.</summary>
public sealed class BellekIciDosyaSistemi : IDosyaSistemi
{
    /// <summary>
    /// Klasor is fixed at construction, while the other members are mutable so that Tasi,
    /// ZamanAyarla and IcerikAyarla can change a node in place.
    /// </summary>
    private sealed class Dugum
    {
        public Dugum(string yol, bool klasor, byte[] icerik, DateTimeOffset zaman, DosyaOzellikleri ozellik)
        { Yol = yol; Klasor = klasor; Icerik = icerik; Zaman = zaman; Ozellik = ozellik; }
        public string Yol { get; set; }
        public bool Klasor { get; }
        public byte[] Icerik { get; set; }
        public DateTimeOffset Zaman { get; set; }
        public DosyaOzellikleri Ozellik { get; set; }
    }

    /// <summary>
    /// Both the outer and inner dictionaries compare ordinally, so any case folding comes only from
    /// the keys built by KokAnahtar and Anahtar.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, Dugum>> _kokler
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Chooses between AdAnahtari.Siki and AdAnahtari.Normalize for path keys, which decides
    /// whether two spellings land on one node.
    /// </summary>
    public bool DuyarsizHarf { get; init; } = true;
    /// <summary>
    /// Timestamp given to folders made by KlasorEkle or Ebeveynler and to files made by
    /// BosDosyaOlustur, so repeated runs give identical results.
    /// </summary>
    public DateTimeOffset Simdi { get; set; } = new(2026, 10, 28, 10, 0, 0, TimeSpan.Zero);
    public List<string> Gunluk { get; } = [];
    /// <summary>
    /// Receives the operation name and path, and returning true makes that operation throw
    /// IOException before any change or log entry.
    /// </summary>
    public Func<string, string, bool>? HataEnjekte { get; set; }

    /// <summary>
    /// Backslashes and trailing separators are normalised first, so "C:/x/" and "C:\x" give the
    /// same root key; roots always use Siki, whatever DuyarsizHarf says.
    /// </summary>
    private string KokAnahtar(string kok)
        => AdAnahtari.Siki(kok.Replace('/', '\\').TrimEnd('\\'));
    private string Anahtar(string yol)
        => DuyarsizHarf ? AdAnahtari.Siki(yol) : AdAnahtari.Normalize(yol);

    /// <summary>
    /// With olustur false an unknown root throws DirectoryNotFoundException, so the query methods
    /// below throw rather than return empty results.
    /// </summary>
    private Dictionary<string, Dugum> Kok(string kok, bool olustur = false)
    {
        var anahtar = KokAnahtar(kok);
        if (_kokler.TryGetValue(anahtar, out var d)) return d;
        if (!olustur) throw new DirectoryNotFoundException("root");
        return _kokler[anahtar] = new Dictionary<string, Dugum>(StringComparer.Ordinal);
    }

    private void Enjekte(string islem, string yol)
    {
        if (HataEnjekte?.Invoke(islem, yol) == true)
            throw new IOException("injected " + islem);
    }

    public BellekIciDosyaSistemi KokEkle(string kok)
    {
        Kok(kok, true);
        return this;
    }

    public BellekIciDosyaSistemi DosyaEkle(string kok, string yol, string icerik, DateTimeOffset zaman, DosyaOzellikleri ozellik = DosyaOzellikleri.Yok)
        => DosyaEkle(kok, yol, System.Text.Encoding.UTF8.GetBytes(icerik), zaman, ozellik);

    /// <summary>
    /// Overwrites any node already at the key, including a folder, and stores the caller's array
    /// itself, so later changes to that array show through.
    /// </summary>
    public BellekIciDosyaSistemi DosyaEkle(string kok, string yol, byte[] icerik, DateTimeOffset zaman, DosyaOzellikleri ozellik = DosyaOzellikleri.Yok)
    {
        var d = Kok(kok, true);
        yol = yol.Replace('\\', '/');
        Ebeveynler(d, yol);
        d[Anahtar(yol)] = new Dugum(yol, false, icerik, zaman, ozellik);
        return this;
    }

    public BellekIciDosyaSistemi KlasorEkle(string kok, string yol, DosyaOzellikleri ozellik = DosyaOzellikleri.Yok)
    {
        var d = Kok(kok, true);
        yol = yol.Replace('\\', '/');
        Ebeveynler(d, yol);
        var anahtar = Anahtar(yol);
        // An existing node keeps its spelling, timestamp and kind, and only its attributes change,
        // so a file here stays a file.
        if (!d.TryGetValue(anahtar, out var eski)) d[anahtar] = new Dugum(yol, true, [], Simdi, ozellik);
        else eski.Ozellik = ozellik;
        return this;
    }

    public bool Var(string kok, string yol) => Kok(kok, false).ContainsKey(Anahtar(yol));
    /// <summary>
    /// Returns null both for a missing path and for a folder.
    /// </summary>
    public string? Icerik(string kok, string yol) => Kok(kok, false).TryGetValue(Anahtar(yol), out var n) && !n.Klasor ? System.Text.Encoding.UTF8.GetString(n.Icerik) : null;
    public DateTimeOffset? Zaman(string kok, string yol) => Kok(kok, false).TryGetValue(Anahtar(yol), out var n) ? n.Zaman : null;
    /// <summary>
    /// These two setters use the indexer, so a missing path throws KeyNotFoundException.
    /// </summary>
    public void ZamanAyarla(string kok, string yol, DateTimeOffset zaman) => Kok(kok, false)[Anahtar(yol)].Zaman = zaman;
    public void IcerikAyarla(string kok, string yol, string icerik) => Kok(kok, false)[Anahtar(yol)].Icerik = System.Text.Encoding.UTF8.GetBytes(icerik);
    public string? Yazim(string kok, string yol) => Kok(kok, false).TryGetValue(Anahtar(yol), out var n) ? n.Yol : null;
    /// <summary>
    /// Sorted ordinally on the stored spelling, not on the key.
    /// </summary>
    public IReadOnlyList<string> Dosyalar(string kok) => [.. Kok(kok, false).Values.Where(n => !n.Klasor).Select(n => n.Yol).OrderBy(p => p, StringComparer.Ordinal)];
    public IReadOnlyList<string> Klasorler(string kok) => [.. Kok(kok, false).Values.Where(n => n.Klasor).Select(n => n.Yol).OrderBy(p => p, StringComparer.Ordinal)];
    public void DisaridanSil(string kok, string yol)
    {
        var d = Kok(kok, false);
        var anahtar = Anahtar(yol);
        // Matches the node and its descendants by key prefix plus "/", and copies the keys with
        // ToList because removing while enumerating Keys would throw; a missing path removes
        // nothing.
        foreach (var k in d.Keys.Where(k => k == anahtar || k.StartsWith(anahtar + "/", StringComparison.Ordinal)).ToList()) d.Remove(k);
    }

    /// <summary>
    /// For "a/b/c.txt" this adds folders "a" and "a/b" when absent; the last segment is left to the
    /// caller, and existing nodes are not touched.
    /// </summary>
    private void Ebeveynler(Dictionary<string, Dugum> d, string yol)
    {
        var parcalar = yol.Split('/');
        for (var i = 1; i < parcalar.Length; i++)
        {
            var e = string.Join('/', parcalar.Take(i));
            var a = Anahtar(e);
            if (!d.ContainsKey(a)) d[a] = new Dugum(e, true, [], Simdi, DosyaOzellikleri.Yok);
        }
    }

    public bool KlasorVarMi(string kok) => _kokler.ContainsKey(KokAnahtar(kok));

    /// <summary>
    /// Blocked path prefixes per root key, stored with '/' separators and no leading or trailing
    /// slash.
    /// </summary>
    private readonly Dictionary<string, List<string>> _engelli = new(StringComparer.Ordinal);
    public BellekIciDosyaSistemi ErisimEngelle(string kok, string yol)
    {
        var anahtar = KokAnahtar(kok);
        if (!_engelli.TryGetValue(anahtar, out var liste)) _engelli[anahtar] = liste = [];
        liste.Add(yol.Replace('\\', '/').Trim('/'));
        return this;
    }
    public IReadOnlyList<string> Erisilemeyenler(string kok)
        => _engelli.TryGetValue(KokAnahtar(kok), out var liste) ? [.. liste] : [];

    public IEnumerable<DosyaKaydi> Numaralandir(string kok)
    {
        // Blocked prefixes go through Anahtar so they match node keys under the same case rule.
        var engellenenler = _engelli.TryGetValue(KokAnahtar(kok), out var e)
            ? e.Select(Anahtar).ToList()
            : [];
        // The snapshot lets callers change the dictionary while this iterator is still yielding.
        foreach (var n in Kok(kok, false).Values.OrderBy(n => n.Yol, StringComparer.Ordinal).ToList())
        {
            var anahtar = Anahtar(n.Yol);
            // An empty prefix hides the whole root; otherwise only descendants are skipped, so
            // blocking "a" still lists "a" but drops "a/b".
            if (engellenenler.Any(b => b.Length == 0 || anahtar.StartsWith(b + "/", StringComparison.Ordinal)))
                continue;
            yield return new DosyaKaydi(n.Yol, n.Klasor ? 0 : n.Icerik.Length, n.Zaman, n.Ozellik, n.Klasor);
        }
    }

    public void KlasorOlustur(string kok, string yol)
    {
        Enjekte("klasor-olustur", yol);
        Gunluk.Add("klasor-olustur " + kok + " " + yol);
        KlasorEkle(kok, yol);
    }

    public void Kopyala(string kaynakKok, string kaynakYol, string hedefKok, string hedefYol)
    {
        Enjekte("kopyala", kaynakYol);
        // Source must be an existing file, while a missing destination root is created; an
        // existing destination throws instead of overwriting.
        if (!Kok(kaynakKok, false).TryGetValue(Anahtar(kaynakYol), out var kaynak) || kaynak.Klasor)
            throw new FileNotFoundException("source");
        var hedefDizin = Kok(hedefKok, true);
        var hedefAnahtar = Anahtar(hedefYol);
        if (hedefDizin.ContainsKey(hedefAnahtar))
            throw new IOException("destination exists");
        Gunluk.Add($"kopyala {kaynakKok} {kaynakYol} -> {hedefKok} {hedefYol}");
        Ebeveynler(hedefDizin, hedefYol);
        // Bytes are cloned so the copies change independently; the timestamp is kept, and of the
        // attributes only SaltOkunur, Gizli and Arsiv survive.
        hedefDizin[hedefAnahtar] = new Dugum(hedefYol, false, (byte[])kaynak.Icerik.Clone(), kaynak.Zaman, kaynak.Ozellik & (DosyaOzellikleri.SaltOkunur | DosyaOzellikleri.Gizli | DosyaOzellikleri.Arsiv));
    }

    public void Tasi(string kok, string eskiYol, string yeniYol)
    {
        Enjekte("tasi", eskiYol);
        var d = Kok(kok, false);
        var eskiAnahtar = Anahtar(eskiYol);
        if (!d.TryGetValue(eskiAnahtar, out var kaynak) || kaynak.Klasor) throw new FileNotFoundException("move source");
        var yeniAnahtar = Anahtar(yeniYol);
        // When both paths give the same key, as with a case-only rename under folded keys, the
        // existence check is skipped and the node is renamed in place.
        if (yeniAnahtar != eskiAnahtar && d.ContainsKey(yeniAnahtar)) throw new IOException("destination exists");
        Gunluk.Add($"tasi {kok} {eskiYol} -> {yeniYol}");
        d.Remove(eskiAnahtar);
        Ebeveynler(d, yeniYol);
        kaynak.Yol = yeniYol;
        // The same node object moves, so its timestamp and attributes stay unchanged.
        d[yeniAnahtar] = kaynak;
    }

    public void BosDosyaOlustur(string kok, string yol)
    {
        Enjekte("bos-dosya", yol);
        // An existing file or folder at the path makes this a silent no-op with no log entry.
        var d = Kok(kok, false); if (d.ContainsKey(Anahtar(yol))) return;
        Gunluk.Add("bos-dosya " + kok + " " + yol);
        Ebeveynler(d, yol); d[Anahtar(yol)] = new Dugum(yol, false, [], Simdi, DosyaOzellikleri.Yok);
    }

    public bool KlasorSilBosSa(string kok, string yol)
    {
        Enjekte("klasor-sil", yol);
        var d = Kok(kok, false); var anahtar = Anahtar(yol);
        if (!d.TryGetValue(anahtar, out var n) || !n.Klasor) return false;
        // Any descendant key means the folder is not empty, so it returns false and leaves the
        // folder alone.
        if (d.Keys.Any(k => k.StartsWith(anahtar + "/", StringComparison.Ordinal))) return false;
        Gunluk.Add("klasor-sil " + kok + " " + yol); d.Remove(anahtar); return true;
    }

    public void KlasorAgaciSil(string kok, string yol)
    {
        Enjekte("agac-sil", yol);
        // Logged before deletion, so the entry appears even when nothing existed at the path.
        Gunluk.Add("agac-sil " + kok + " " + yol);
        DisaridanSil(kok, yol);
    }
}
