/*
 * Builds a deterministic synchronisation plan from two file indexes and a baseline (Taban) that
 * records the previously synced state. Planla checks the retention option and then hands
 * everything to a fresh Hesap, whose counters and lists fill up during one Calistir call. Calistir
 * walks the ordinal-sorted union of file keys, drops keys under unreadable or link folders, skips
 * name clashes, and sends each remaining key to the one-way or two-way decision logic, which
 * appends actions, skips and identical items. Baseline entries missing from both sides are then
 * queued for removal, folders are handled, and Sonuc sorts the actions and builds the warnings and
 * the summary.
 */
using System.Globalization;

namespace BraviVo.Esitleme;

/// <summary>Plan üretiminin genel tipleri.</summary>
public static class Planlayici
{
    /// <summary>
    /// İki indeks + taban + seçeneklerden <see cref="EsitlemePlani"/> üretir.
    /// Aynı girdi → aynı çıktı (eylem sırası girdinin sırasından bağımsız: kayıtlar
    /// göreli anahtara göre sıralanır, klasörler sıralanır, tabandaki silme
    /// adayları sıralanır). Sürüm saklama süresi geçersizse → <see cref="EsitlemeHatasi"/>.
    /// </summary>
    public static EsitlemePlani Planla(
        DosyaIndeksi sol,
        DosyaIndeksi sag,
        Taban taban,
        PlanSecenekleri secenekler,
        DateTimeOffset simdi)
    {
        // The retention days must lie in 1..EnUzunSaklamaGun inclusive. The check runs before any
        // planning, so an invalid option throws and no partial plan is produced.
        if (secenekler.SurumSaklamaGun is < 1 or > Depo.EsitlemeAyarlari.EnUzunSaklamaGun)
            throw new EsitlemeHatasi("ESIT_SURUM_SURESI_GECERSIZ");

        return new Hesap(sol, sag, taban, secenekler, simdi).Calistir();
    }

    /// <summary>Kolaylık: iki kökü tarayıp <see cref="Planla"/> çağırır.</summary>
    public static EsitlemePlani Planla(
        IDosyaSistemi fs,
        string solKok,
        string sagKok,
        Taban taban,
        PlanSecenekleri secenekler,
        DateTimeOffset simdi,
        Suzgec? suzgec = null,
        CancellationToken iptal = default)
    {
        suzgec ??= Suzgec.Varsayilan;
        // Each root is scanned with its own error code, so a missing left root and a missing right
        // root are reported differently. Both scans are capped at Tarayici.EnCokKayit records.
        DosyaIndeksi sol = Tarayici.Tara(fs, solKok, suzgec,
            "ESIT_KAYNAK_YOK", iptal, Tarayici.EnCokKayit, null);
        DosyaIndeksi sag = Tarayici.Tara(fs, sagKok, suzgec,
            "ESIT_HEDEF_YOK", iptal, Tarayici.EnCokKayit, null);
        // The retention check lives in the index overload, so here it runs only after both scans
        // have finished.
        return Planla(sol, sag, taban, secenekler, simdi);
    }

    /// <summary>Bir kaydın karar masasındaki dokunulmaz/erteleme kalemleri.</summary>
    private readonly record struct Engel(string Kod, bool Ertelendi);

    /// <summary>
    /// Holds all mutable state for one planning run. Decision methods append to the lists and
    /// counters below, and Sonuc reads them once at the end.
    /// </summary>
    private sealed class Hesap
    {
        private readonly DosyaIndeksi _sol, _sag;
        private readonly Taban _taban;
        private readonly PlanSecenekleri _s;
        private readonly DateTimeOffset _simdi;

        /// <summary>
        /// Sonuc uses this counter as the last sort key, so actions with equal phase, depth and key
        /// keep the order in which they were added.
        /// </summary>
        private int _sira;       // eşit anahtarlı eylemlerde ekleme sırası
        /// <summary>
        /// Counts keys that exist on both sides and pass the clash checks.
        /// </summary>
        private int _ikiTarafta;
        /// <summary>
        /// Incremented by Tek for change/delete conflicts and by Cakis for content conflicts.
        /// </summary>
        private int _cakisma;
        /// <summary>
        /// Counts right-only files left alone in one-way modes other than Yansit. Sonuc turns a
        /// non-zero count in Guncelle mode into a warning.
        /// </summary>
        private int _fazlalik;
        /// <summary>
        /// Incremented each time KopyaEngeli returns the ask-about-cloud code. Cakis may call
        /// KopyaEngeli twice for one key.
        /// </summary>
        private int _bulutSorusu;

        private readonly List<(EsitlemeEylemi E, int Sira)> _eylemler = [];
        private readonly List<AtlananOge> _atlananlar = [];
        private readonly List<AyniOge> _ayniler = [];
        /// <summary>
        /// Baseline keys to drop because the file is gone from both sides.
        /// </summary>
        private readonly List<string> _tabanSil = [];
        /// <summary>
        /// Paths to sync once they are closed. Duplicates are possible and are removed in Sonuc.
        /// </summary>
        private readonly List<string> _kapaninca = [];
        private readonly HashSet<string> _kullanilanAdlar = new(StringComparer.Ordinal); // iki tarafın dosya anahtarları + üretilen çakışma adları
        private readonly List<string> _okunamayan = [];   // erişilemeyen klasörlerin sıkılaştırılmış anahtarı (""=kök); alt ağacı atla
        private readonly HashSet<string> _baglantilar = new(StringComparer.Ordinal);   // dosya bağlantısı klasörleri (→ alt ağacı atla)

        public Hesap(DosyaIndeksi sol, DosyaIndeksi sag, Taban taban, PlanSecenekleri s,
            DateTimeOffset simdi)
        {
            _sol = sol;
            _sag = sag;
            // A null baseline is treated as empty, which makes Ilk true.
            _taban = taban ?? Taban.Bos;
            _s = s;
            _simdi = simdi;
        }

        /// <summary>
        /// A run counts as first when the baseline has no entries. This changes one-way reason
        /// codes and sets IlkCalisma on the plan.
        /// </summary>
        private bool Ilk => _taban.Sayi == 0;

        public EsitlemePlani Calistir()
        {
            // Keys that appear on both sides are added twice, which has no effect on a set.
            foreach (string anahtar in _sol.Dosyalar.Keys.Concat(_sag.Dosyalar.Keys))
                _kullanilanAdlar.Add(anahtar); // çakışma adları için: iki tarafta gerçekten var olan adlarla çarpışma da önlensin

            // Okunamayan klasör ağaçları — hiç kopyalama/silme/ad düzeltme/klasör oluşturma/silme.
            OkunamayanlariTopla();

            // Processing keys in ordinal order makes the _sira values, and so the final plan,
            // independent of dictionary order. Because the key comes from the union, l and r are
            // never both null.
            foreach (string key in _sol.Dosyalar.Keys.Union(_sag.Dosyalar.Keys).OrderBy(k => k, StringComparer.Ordinal).ToList())
            {
                _sol.Dosyalar.TryGetValue(key, out DosyaKaydi? l);
                _sag.Dosyalar.TryGetValue(key, out DosyaKaydi? r);

                // Okunamayan klasör veya dosya bağlantısı altındaysa tüm plandan çıkar
                // (kök "" → tüm taban muhafaza).
                if (OkunamayanAltinda(key) || BaglantiAltinda(key)) continue;

                // Ad çakışması: karşı tarafta aynı adlı klasör ya da üst yolda dosya varsa atla.
                if (l != null && (_sag.Klasorler.ContainsKey(key) || UstuDosya(key, _sag)))
                {
                    // Example: left has file "a/b.txt" while right has a folder "a/b", or a file
                    // "a". The left file is skipped and neither side is touched.
                    Atla(l.Yol, "ESIT_AD_CAKISMASI", Taraf.Sol);
                    continue;
                }

                if (r != null && (_sol.Klasorler.ContainsKey(key) || UstuDosya(key, _sol)))
                {
                    Atla(r.Yol, "ESIT_AD_CAKISMASI", Taraf.Sag);
                    continue;
                }

                // Counted only after the clash checks pass, so clashing keys are not included in
                // IkiTarafta.
                if (l != null && r != null) _ikiTarafta++;

                // Every kip other than IkiYonlu takes the one-way path, where the left side is
                // always the source.
                if (_s.Kip == EsitlemeKipi.IkiYonlu) IkiYonluDosya(key, l, r);
                else TekYonluDosya(key, l, r);
            }

            // Silme adayı tabandakiler: iki taraftan da kalkmış olanlar tabandan gider.
            // Okunamayan/bağlantı altındakiler tabanda kalır.
            foreach (TabanKaydi t in _taban.Kayitlar)
            {
                // A key deleted on only one side stays in the baseline here, because Tek still
                // needs it. Keys under excluded subtrees also stay, so their history survives an
                // unreadable run.
                if (!_sol.Dosyalar.ContainsKey(t.Anahtar) && !_sag.Dosyalar.ContainsKey(t.Anahtar)
                    && !OkunamayanAltinda(t.Anahtar) && !BaglantiAltinda(t.Anahtar))
                    _tabanSil.Add(t.Anahtar);
            }

            // Folders are handled after files. Klasorler relies on the excluded-subtree data
            // gathered at the start.
            Klasorler();

            return Sonuc();
        }

        private void OkunamayanlariTopla()
        {
            // Dosya bağlantısı klasörlerinin tamamı: alt ağacına dokunmadan atla.
            _baglantilar.UnionWith(_sol.BaglantiKlasorleri);
            _baglantilar.UnionWith(_sag.BaglantiKlasorleri);
            // Each unreadable folder is recorded as a skip for its side, with the root shown as
            // "/". Its normalised key is stored only once, even when both sides report it.
            foreach ((DosyaIndeksi idx, Taraf taraf) in new[] {
                (_sol, Taraf.Sol), (_sag, Taraf.Sag) })
            {
                foreach (string yol in idx.ErisilemeyenKlasorler)
                {
                    // The root stays as "", which OkunamayanAltinda treats as matching every key.
                    // Other paths are normalised with AdAnahtari.Siki so they compare like file
                    // keys.
                    string key = yol.Length == 0 ? "" : AdAnahtari.Siki(yol);
                    if (!_okunamayan.Contains(key, StringComparer.Ordinal)) _okunamayan.Add(key);
                    Atla(yol.Length == 0 ? "/" : yol, "ESIT_KLASOR_OKUNAMADI", taraf);
                }
            }
        }

        /// <summary>Okunamayan klasör ağacı altında mı? (anahtar sıkı; ordinal).</summary>
        private bool OkunamayanAltinda(string anahtar)
        {
            // The match needs the whole key or the key plus "/". With root "a", "a/x" matches but
            // "ab/x" does not.
            foreach (string kok in _okunamayan)
                if (kok.Length == 0 || anahtar == kok
                    || anahtar.StartsWith(kok + "/", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Path'in topladığımız bir dosya-bağlantısı klasörünün içinde mi?</summary>
        private bool BaglantiAltinda(string anahtar)
        {
            if (_baglantilar.Count == 0) return false;
            // Walks each proper ancestor of the key by cutting at every '/'. For "a/b/c.txt" it
            // tests "a" and then "a/b", never the key itself.
            for (int i = anahtar.IndexOf('/'); i >= 0; i = anahtar.IndexOf('/', i + 1))
                if (_baglantilar.Contains(anahtar.Substring(0, i))) return true;
            return false;
        }

        /// <summary>Path'in üst bileşenlerinden biri <paramref name="indeks"/> içindeki bir <b>dosya</b> ise (klasör-dosya çakışması).</summary>
        private static bool UstuDosya(string anahtar, DosyaIndeksi indeks)
        {
            // Uses the same ancestor walk, but looks the prefixes up among the other index's
            // files. A hit means a path component is a file on that side.
            for (int i = anahtar.IndexOf('/'); i >= 0; i = anahtar.IndexOf('/', i + 1))
                if (indeks.Dosyalar.ContainsKey(anahtar[..i])) return true;
            return false;
        }

        // Yaz saati kayması: fark 3600 sn ± tolerans ise eşit sayılır.
        private bool SaatFarki(DateTimeOffset a, DateTimeOffset b)
        {
            // When the option is enabled, a difference of exactly one hour plus or minus the
            // tolerance counts as a clock shift. With a 2 s tolerance, 3601 s gives |3601-3600| =
            // 1, so it counts; 3605 s does not.
            if (!_s.SaatFarkiniKabulEt) return false;
            double fark = Math.Abs((a - b).TotalSeconds);
            return Math.Abs(fark - 3600) <= _s.ZamanToleransi.TotalSeconds;
        }

        /// <summary>Yazma zamanı/boyut aynılığı: boyut aynı ve saat farkı ≤ tolerans, ya da boyut aynı + saat farkı kuralı.</summary>
        private bool Ayni(DosyaKaydi a, DosyaKaydi b, out bool saatFarki)
        {
            saatFarki = false;
            // The sizes must match before any time comparison is made.
            if (a.Boyut != b.Boyut) return false;
            if (Math.Abs((a.SonYazma - b.SonYazma).TotalSeconds) <= _s.ZamanToleransi.TotalSeconds) return true;
            // The out flag records that equality came only from the one-hour rule, and AyniKaydet
            // keeps this in the identical-items list.
            if (SaatFarki(a.SonYazma, b.SonYazma)) { saatFarki = true; return true; }
            return false;
        }

        /// <summary>Dosya tabana göre: aynı boyut + (±tolerans yazma | ±1 saat yazma) farkı.</summary>
        private bool TabanaEsit(DosyaKaydi e, TabanKaydi t)
        {
            // Uses the same rule as Ayni but reports no clock-shift flag.
            if (e.Boyut != t.Boyut) return false;
            return Math.Abs((e.SonYazma - t.SonYazma).TotalSeconds) <= _s.ZamanToleransi.TotalSeconds
                || SaatFarki(e.SonYazma, t.SonYazma);
        }

        private void Atla(string yol, string kod, Taraf? taraf, bool ertelendi = false)
            => _atlananlar.Add(new AtlananOge(yol, kod, taraf, ertelendi));

        private void Ekle(EsitlemeEylemi e) => _eylemler.Add((e, _sira++));

        private void AyniKaydet(DosyaKaydi gecerli, bool saatFarki)
            => _ayniler.Add(new AyniOge(gecerli.Yol, gecerli.Boyut, gecerli.SonYazma, saatFarki));

        /// <summary>
        /// Kaydın özelliğine göre atlama kodu: dosya bağlantısı (sembolik/junction) ya da
        /// şifreli kayıt olduğu gibi bırakılır.
        /// Null = normal klasör/dosya, eylem üretilebilir.
        /// </summary>
        private static string? Dokunulmaz(DosyaKaydi e)
        {
            // The link flag is tested first, so a record that is both a link and encrypted reports
            // the link code.
            if ((e.Ozellikler & DosyaOzellikleri.BaglantiNoktasi) != 0) return "ESIT_BAGLANTI_ATLANDI";
            if ((e.Ozellikler & DosyaOzellikleri.Sifreli) != 0) return "ESIT_SIFRELI_ATLANDI";
            return null;
        }

        /// <summary>Kopyalamayı/güncellemeyi engelleyen durum: hedef bulutta, kaynak bulutta (Sor/Atla), dosya açık ya da yeni değişmiş.</summary>
        private Engel? KopyaEngeli(DosyaKaydi k, Taraf kt, DosyaKaydi? h, Taraf ht)
        {
            // The order decides which single code is reported. A cloud target blocks whatever the
            // Bulut setting is. A cloud source blocks only under Sor or Atla; with any other
            // setting it passes, and the action gets BulutIndir.
            if (h is not null && h.BuluttaMi)
            {
                return new Engel("ESIT_BULUTTA_ATLANDI", false);
            }

            if (k.BuluttaMi && _s.Bulut == BulutDosyaKarari.Sor)
            {
                _bulutSorusu++;
                return new Engel("ESIT_BULUTTA_SORULACAK", false);
            }
            if (k.BuluttaMi && _s.Bulut == BulutDosyaKarari.Atla)
            {
                return new Engel("ESIT_BULUTTA_ATLANDI", false);
            }
            // Each record is looked up in its own side's open set. A hit defers the action and,
            // when enabled, queues the source path to be synced on close.
            if (Acik(kt).Contains(k.Anahtar) || (h is not null && Acik(ht).Contains(h.Anahtar)))
            {
                Kapaninca(k.Yol);
                return new Engel("ESIT_DOSYA_ACIK", true);
            }
            // Only the source's recent modification is checked, not the target's.
            if (Yeni(k))
            {
                return new Engel("ESIT_YENI_DEGISTI", true);
            }
            return null;
        }

        /// <summary>Silmeyi engelleyen durumlar: dosya bulutta ya da açık.</summary>
        private Engel? SilEngeli(DosyaKaydi h, Taraf ht)
        {
            // A cloud file is never planned for deletion. An open file is deferred instead of
            // skipped.
            if (h.BuluttaMi) return new Engel("ESIT_BULUTTA_ATLANDI", false);
            if (Acik(ht).Contains(h.Anahtar))
            {
                Kapaninca(h.Yol);
                return new Engel("ESIT_DOSYA_ACIK", true);
            }
            return null;
        }

        private IReadOnlySet<string> Acik(Taraf t) => t == Taraf.Sol ? _s.AcikSol : _s.AcikSag;

        private DosyaIndeksi Indeks(Taraf t) => t == Taraf.Sol ? _sol : _sag;

        private bool Yeni(DosyaKaydi e)
        {
            // A write time in the future gives a negative difference and is not treated as new.
            // With a 5 min wait, a file written 2 min ago is new, while one written 10 min ago is
            // not.
            TimeSpan fark = _simdi - e.SonYazma;
            return fark >= TimeSpan.Zero & fark < _s.YeniDegisenBekleme;
        }

        private void Kapaninca(string yol)
        {
            // When the option is off, the open-file code is still reported but nothing is queued.
            if (_s.KapaninceEsitle) _kapaninca.Add(yol);
        }

        /// <summary>
        /// Turns a non-null Engel into a skip entry that carries its code and deferred flag, and
        /// tells the caller through the out value to stop.
        /// </summary>
        private void EngelVarsa(Engel? e, string yol, Taraf taraf, out bool var)
        {
            var = false;
            if (e is null) return;
            Atla(yol, e.Value.Kod, taraf, e.Value.Ertelendi);
            var = true;
        }

        private bool Supheli(DosyaKaydi e, DosyaIndeksi diger, Taraf taraf)
        {
            // When the other index returns any SupheliIkizler entries for this path, the record is
            // skipped with a name-suspicion code and no action is planned.
            if (!diger.SupheliIkizler(e.Yol).Any()) return false;
            Atla(e.Yol, "ESIT_AD_SUPHELI", taraf);
            return true;
        }

        // ---- eylemler ---------------------------------------------------

        private void Kopyala(DosyaKaydi k, Taraf kaynak, string? neden = null, bool cakismaAdimi = false)
        {
            // The target is always the side opposite the source, and the same relative path is
            // used on both sides.
            Ekle(new EsitlemeEylemi
            {
                Tur = EylemTuru.Kopyala, Hedef = kaynak == Taraf.Sol ? Taraf.Sag : Taraf.Sol,
                Yol = k.Yol, HedefYol = k.Yol, Boyut = k.Boyut, SonYazma = k.SonYazma,
                Neden = neden, BulutIndir = k.BuluttaMi, CakismaAdimi = cakismaAdimi
            });
        }

        private void Guncelle(DosyaKaydi k, Taraf kaynak, DosyaKaydi h, string? neden = null, bool cakismaAdimi = false)
        {
            // EskiHedefYol keeps the target's current path, which may differ from the source's in
            // letter case. SurumYolu is derived from _simdi and that target path for the replaced
            // copy.
            Ekle(new EsitlemeEylemi
            {
                Tur = EylemTuru.Guncelle, Hedef = kaynak == Taraf.Sol ? Taraf.Sag : Taraf.Sol,
                Yol = k.Yol, HedefYol = k.Yol, EskiHedefYol = h.Yol,
                SurumYolu = SurumSaklama.SurumYolu(_simdi, h.Yol),
                Boyut = k.Boyut, SonYazma = k.SonYazma,
                Neden = neden, BulutIndir = k.BuluttaMi, CakismaAdimi = cakismaAdimi
            });
        }

        private void Sil(DosyaKaydi h, Taraf taraf, string? neden = null)
        {
            // Hedef is the side the file is deleted from. A version path is computed just as for
            // updates.
            Ekle(new EsitlemeEylemi
            {
                Tur = EylemTuru.Sil, Hedef = taraf, Yol = h.Yol,
                SurumYolu = SurumSaklama.SurumYolu(_simdi, h.Yol),
                Boyut = h.Boyut, SonYazma = h.SonYazma, Neden = neden
            });
        }

        private void AdDuzelt(DosyaKaydi eski, string yeniYol, Taraf taraf)
        {
            // The rename runs on the given side only. Its size and time are the existing file's.
            Ekle(new EsitlemeEylemi
            {
                Tur = EylemTuru.AdDegistir, Hedef = taraf, Yol = eski.Yol, HedefYol = yeniYol,
                Boyut = eski.Boyut, SonYazma = eski.SonYazma
            });
        }

        // ---- tek yönlü --------------------------------------------------

        private void TekYonluDosya(string key, DosyaKaydi? k, DosyaKaydi? h)
        {
            // In Yansit mode the right side must end up equal to the left, so right-only files are
            // deleted. The other one-way kips never delete.
            bool yansitma = _s.Kip == EsitlemeKipi.Yansit;

            // Dokunulmaz kayıtlar, dosya var mı yok mu kararından önce atlanır.
            if (k is not null && Dokunulmaz(k) is { } nk)
            {
                // A protected file on either side ends the decision for the key, before existence
                // or content is compared.
                Atla(k.Yol, nk, Taraf.Sol);
                return;
            }
            if (h is not null && Dokunulmaz(h) is { } nh)
            {
                Atla(h.Yol, nh, Taraf.Sag);
                return;
            }

            // Left-only: the file is copied to the right unless a name suspicion or a copy block
            // stops it.
            if (k != null && h == null)
            {
                if (Supheli(k, _sag, Taraf.Sol)) return;
                EngelVarsa(KopyaEngeli(k, Taraf.Sol, null, Taraf.Sag), k.Yol, Taraf.Sol, out bool ek1);
                if (ek1) return;
                Kopyala(k, Taraf.Sol);
                return;
            }
            if (k == null && h != null)
            {
                // Right-only: outside mirror mode the file is only counted as excess.
                if (!yansitma) { _fazlalik++; return; }
                if (Supheli(h, _sol, Taraf.Sag)) return;
                EngelVarsa(SilEngeli(h, Taraf.Sag), h.Yol, Taraf.Sag, out bool es2);
                if (es2) return;
                Sil(h, Taraf.Sag);
                return;
            }

            // From here both records exist, because the union key guarantees one and the two
            // branches above handled the single-side cases.
            bool saat;
            if (Ayni(k!, h!, out saat))
            {
                AyniVeAd(k!, h!, Taraf.Sag, saat);
                return;
            }

            TabanKaydi? t = _taban.Bul(key);
            string? neden = null;

            // Without mirroring, the baseline decides who changed. Both sides can equal the
            // baseline even when Ayni failed: with a 2 s tolerance, baseline 10 s, left 8 s and
            // right 12 s differ by 4 s but are each within 2 s of it. With no baseline entry, the
            // reason is the first-run code or the both-changed code.
            if (!yansitma && t != null)
            {
                // İkisi de tabana eşit → aynı; yalnızca hedef değişmişse atla;
                // ikisi de değişmişse uyarıyla üzerine yaz.
                bool hedefTabanaEsit = TabanaEsit(h!, t);
                bool kaynakTabanaEsit = TabanaEsit(k!, t);
                if (hedefTabanaEsit && kaynakTabanaEsit) { AyniVeAd(k!, h!, Taraf.Sag, false); return; }
                // Only the target changed since the last run, so the target's edits are kept and
                // nothing is copied.
                if (kaynakTabanaEsit) { Atla(h!.Yol, "ESIT_HEDEFTE_DEGISMIS", Taraf.Sag); return; }
                // When only the source changed, the reason stays null and a plain update follows.
                if (!hedefTabanaEsit) neden = "ESIT_IKI_TARAFA_DEGISMIS";
            }
            else if (!yansitma)
                neden = Ilk ? "ESIT_ILK_CALISMA" : "ESIT_IKI_TARAFA_DEGISMIS";
            else if (t != null && !TabanaEsit(h!, t))
                neden = "ESIT_HEDEFTE_DEGISMIS";

            // In mirror mode the source always wins. A reason is attached only when a baseline
            // exists and the target differs from it.
            EngelVarsa(KopyaEngeli(k!, Taraf.Sol, h, Taraf.Sag), k!.Yol, Taraf.Sol, out bool eg1);
            if (eg1) return;
            Guncelle(k!, Taraf.Sol, h!, neden);
        }

        /// <summary>Aynı içerik; yalnızca büyük-küçük harf farkı varsa hedefteki ad düzeltilir.</summary>
        private void AyniVeAd(DosyaKaydi k, DosyaKaydi h, Taraf hedef, bool saatFarki)
        {
            // The identical item is recorded first, so a rename that is later suppressed still
            // counts as identical.
            AyniKaydet(k, saatFarki);
            if (!AdAnahtari.BuyukKucukFarkiVar(k.Yol, h.Yol)) return;
            // A cloud or open target keeps its old letter case, and no skip entry is written for
            // it.
            if (h.BuluttaMi || Acik(hedef).Contains(h.Anahtar)) return;
            AdDuzelt(h, k.Yol, hedef);
        }

        // ---- iki yönlü --------------------------------------------------

        private void IkiYonluDosya(string key, DosyaKaydi? l, DosyaKaydi? r)
        {
            // Dokunulmaz kayıtlar en başta atlanır; karşı nüsha da olduğu gibi kalır.
            if (l is not null && Dokunulmaz(l) is { } nl)
            {
                // A protected record on either side leaves both copies as they are for this key.
                Atla(l.Yol, nl, Taraf.Sol); return;
            }
            if (r is not null && Dokunulmaz(r) is { } nr)
            {
                Atla(r.Yol, nr, Taraf.Sag); return;
            }

            TabanKaydi? t = _taban.Bul(key);

            // A file present on only one side is handed to Tek, which uses the baseline to tell a
            // new file from a deletion.
            if (l != null && r == null) { Tek(l, Taraf.Sol, _sag, t); return; }
            if (l == null && r != null) { Tek(r, Taraf.Sag, _sol, t); return; }

            bool saat;
            // For equal content, the letter case follows the baseline. With baseline "Rapor.txt",
            // left "Rapor.txt" and right "rapor.txt", the right side renamed it, so the left file
            // becomes "rapor.txt". In every other case the left name is copied to the right.
            if (Ayni(l!, r!, out saat))
            {
                // Tabandaki ad soldakiyle aynı, sağdakiyle farklıysa ad sağda değişmiştir;
                // sağdaki ad sola taşınır. Aksi hâlde soldaki ad sağa taşınır.
                bool tabanSolAdinda = t != null && string.Equals(t.Yol, l!.Yol, StringComparison.Ordinal);
                bool tabanSagAdinda = t != null && string.Equals(t.Yol, r!.Yol, StringComparison.Ordinal);
                if (tabanSolAdinda && !tabanSagAdinda) AyniVeAd(r!, l!, Taraf.Sol, saat);
                else AyniVeAd(l!, r!, Taraf.Sag, saat);
                return;
            }

            // Differing content with no baseline entry gives no way to tell which side changed.
            if (t == null)
            {
                // Taban yok ve içerik farklı → çakışma.
                Cakis(l!, r!);
                return;
            }

            // ek/er tell whether the left or right file still matches the baseline.
            bool ek = TabanaEsit(l!, t), er = TabanaEsit(r!, t);
            if (ek && er) { AyniVeAd(l!, r!, Taraf.Sag, false); return; }
            // Only the right changed, so its content goes to the left. The next line is the mirror
            // case, and the final Cakis covers both sides having changed.
            if (ek) { Yay(r!, Taraf.Sag, l!, Taraf.Sol); return; }
            if (er) { Yay(l!, Taraf.Sol, r!, Taraf.Sag); return; }
            Cakis(l!, r!);
        }

        private void Tek(DosyaKaydi e, Taraf taraf, DosyaIndeksi diger, TabanKaydi? t)
        {
            // With no baseline entry the file is new and is copied over. If it still equals the
            // baseline, the other side deleted it, so it is deleted here. If it changed, the
            // deletion and the edit conflict, and the changed file is copied back as a conflict
            // step.
            Taraf obur = taraf == Taraf.Sol ? Taraf.Sag : Taraf.Sol;
            // The suspicion check comes before any baseline-based decision.
            if (Supheli(e, diger, taraf)) return;
            if (t == null)
            {
                EngelVarsa(KopyaEngeli(e, taraf, null, obur), e.Yol, taraf, out bool etk);
                if (etk) return;
                Kopyala(e, taraf);
                return;
            }
            if (TabanaEsit(e, t))
            {
                EngelVarsa(SilEngeli(e, taraf), e.Yol, taraf, out bool es);
                if (es) return;
                Sil(e, taraf);
                return;
            }
            EngelVarsa(KopyaEngeli(e, taraf, null, obur), e.Yol, taraf, out bool ek);
            if (ek) return;
            Kopyala(e, taraf, "ESIT_CAKISMA_DEGISIM_SILME", cakismaAdimi: true);
            // The conflict is counted only after the copy is added, so a blocked copy adds no
            // conflict.
            _cakisma++;
        }

        /// <summary>Hedef taban ile aynı, kaynak değişmiş → kaynağın içeriği hedefe yayılır.</summary>
        private void Yay(DosyaKaydi k, Taraf kt, DosyaKaydi h, Taraf ht)
        {
            // The target equals the baseline and the source changed, so a normal update with no
            // reason code is planned.
            EngelVarsa(KopyaEngeli(k, kt, h, ht), k.Yol, kt, out bool ev);
            if (ev) return;
            Guncelle(k, kt, h, neden: null);
        }

        /// <summary>Bulut kuralı/açıklık iki tarafa da denetlenir; engelli kayıtlar çakışma akışına giremez.</summary>
        private void Cakis(DosyaKaydi l, DosyaKaydi r)
        {
            // Left-as-source is checked first, then right-as-source. Whichever block is found, the
            // skip is recorded against the left path and side.
            Engel? e = KopyaEngeli(l, Taraf.Sol, r, Taraf.Sag) ?? KopyaEngeli(r, Taraf.Sag, l, Taraf.Sol);
            if (e is { } cakEngel) { Atla(l.Yol, cakEngel.Kod, Taraf.Sol, cakEngel.Ertelendi); return; }

            // Times within the tolerance count as a tie, and the left wins the tie. With a 2 s
            // tolerance, left 100 s and right 101 s gives the left as winner; left 90 s and right
            // 100 s gives the right.
            double fark = (l.SonYazma - r.SonYazma).TotalSeconds;
            bool zamanYakin = Math.Abs(fark) <= _s.ZamanToleransi.TotalSeconds;
            bool solYeni = zamanYakin || fark > 0;

            DosyaKaydi yeni = solYeni ? l : r;
            DosyaKaydi eski = solYeni ? r : l;
            Taraf ytaraf = solYeni ? Taraf.Sol : Taraf.Sag;
            Taraf etaraf = solYeni ? Taraf.Sag : Taraf.Sol;

            _cakisma++;

            // Newer-wins applies only to a clear time difference. Ties always go on to the
            // keep-both steps.
            if (_s.Cakisma == CakismaKurali.YeniOlanKazanir && !zamanYakin)
            {
                Guncelle(yeni, ytaraf, eski, "ESIT_CAKISMA_YENI_KAZANDI", cakismaAdimi: true);
                return;
            }

            // Eski nüsha çakışma adıyla korunur; ad kaybedenin yazma zamanını taşır ve
            // kullanılmış adlarla çarpışmaz.
            string cakAdi = CakismaAdi(eski.Yol, etaraf, eski.SonYazma);
            // Reserving the generated name stops a later conflict in the same run from picking the
            // same name.
            _kullanilanAdlar.Add(AdAnahtari.Siki(cakAdi));
            // There are three steps: the older file is renamed on its own side, the newer file is
            // copied to that side under the original path, and the renamed older file is copied to
            // the newer side. Both sides then hold both versions.
            Ekle(new EsitlemeEylemi
            {
                Tur = EylemTuru.AdDegistir, Hedef = etaraf, Yol = eski.Yol, HedefYol = cakAdi,
                Boyut = eski.Boyut, SonYazma = eski.SonYazma,
                Neden = "ESIT_CAKISMA", CakismaAdimi = true
            });
            Ekle(new EsitlemeEylemi
            {
                Tur = EylemTuru.Kopyala, Hedef = etaraf, Yol = yeni.Yol, HedefYol = yeni.Yol,
                Boyut = yeni.Boyut, SonYazma = yeni.SonYazma,
                Neden = "ESIT_CAKISMA", CakismaAdimi = true, BulutIndir = yeni.BuluttaMi
            });
            Ekle(new EsitlemeEylemi
            {
                Tur = EylemTuru.Kopyala, Hedef = ytaraf, Yol = cakAdi, HedefYol = cakAdi,
                Boyut = eski.Boyut, SonYazma = eski.SonYazma,
                Neden = "ESIT_CAKISMA", CakismaAdimi = true, BulutIndir = eski.BuluttaMi
            });
        }

        /// <summary>
        /// "ad (çakışma {taraf} {yyyyMMdd-HHmmss}).uzantı" — zaman UTC olarak yazılır;
        /// ad kullanılmışsa "-2", "-3", … eki ile boş ad bulunana dek denenir.
        /// </summary>
        private string CakismaAdi(string yol, Taraf taraf, DateTimeOffset zaman)
        {
            // Only a dot after the first character starts the extension. "docs/rapor.v2.txt" on
            // the left becomes "docs/rapor.v2 (çakışma sol <stamp>).txt", while ".env" is kept
            // whole as the stem.
            string ust = AdAnahtari.Ust(yol);
            string ad = AdAnahtari.Son(yol);
            int nokta = ad.LastIndexOf('.');
            string kok = nokta > 0 ? ad[..nokta] : ad;
            string uzanti = nokta > 0 ? ad[nokta..] : "";
            string etiket = taraf == Taraf.Sol ? "sol" : "sağ";
            // The stamp is written in UTC with the invariant culture, so it does not depend on the
            // local time zone or culture.
            string zamanDamgasi = zaman.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);

            // The first attempt has no suffix, and later ones add "-2", "-3" inside the
            // parentheses. The used-name set is finite, so the loop ends.
            for (int n = 1; ; n++)
            {
                string sayiEki = n == 1 ? "" : "-" + n.ToString(CultureInfo.InvariantCulture);
                string t = $"{kok} (çakışma {etiket} {zamanDamgasi}{sayiEki}){uzanti}";

                string yeni = ust.Length == 0 ? t : ust + "/" + t;
                // Names are compared by their normalised key, so a name differing only in the way
                // Siki normalises counts as taken.
                if (!_kullanilanAdlar.Contains(AdAnahtari.Siki(yeni))) return yeni;
            }
        }

        // ---- klasörler --------------------------------------------------

        private void Klasorler()
        {
            // Folders are processed in ordinal key order, just as files are.
            foreach (string key in _sol.Klasorler.Keys.Union(_sag.Klasorler.Keys).OrderBy(k => k, StringComparer.Ordinal))
            {
                _sol.Klasorler.TryGetValue(key, out DosyaKaydi? l);
                _sag.Klasorler.TryGetValue(key, out DosyaKaydi? r);

                // Okunamayan klasör veya dosya bağlantısı altındaysa
                // planın dışında kalır (bkz. Calistir).
                if (OkunamayanAltinda(key) || BaglantiAltinda(key)) continue;

                // Klasör/dosya ad çakışması denetlensin (bkz. Calistir).
                if (l != null && (_sag.Dosyalar.ContainsKey(key) || UstuDosya(key, _sag)))
                {
                    // A folder clashes when the other side has a file with the same key or a file
                    // as one of its ancestors.
                    Atla(l.Yol, "ESIT_AD_CAKISMASI", Taraf.Sol);
                    continue;
                }
                if (r != null && (_sol.Dosyalar.ContainsKey(key) || UstuDosya(key, _sol)))
                {
                    Atla(r.Yol, "ESIT_AD_CAKISMASI", Taraf.Sag);
                    continue;
                }

                // Protected folders are skipped before any create or delete is considered.
                if (l != null && Dokunulmaz(l) is { } k) { Atla(l.Yol, k, Taraf.Sol); continue; }
                if (r != null && Dokunulmaz(r) is { } kr) { Atla(r.Yol, kr, Taraf.Sag); continue; }

                // A left-only folder is created on the right in every kip. A right-only folder is
                // created on the left in two-way mode, deleted in mirror mode, and left alone
                // otherwise.
                if (l != null && r == null && !Supheli(l, _sag, Taraf.Sol)) Ekle(new EsitlemeEylemi { Tur = EylemTuru.KlasorOlustur, Hedef = Taraf.Sag, Yol = l.Yol, HedefYol = l.Yol });
                else if (l == null && r != null && !Supheli(r, _sol, Taraf.Sag))
                {
                    if (_s.Kip == EsitlemeKipi.IkiYonlu) Ekle(new EsitlemeEylemi { Tur = EylemTuru.KlasorOlustur, Hedef = Taraf.Sol, Yol = r.Yol, HedefYol = r.Yol });
                    else if (_s.Kip == EsitlemeKipi.Yansit) Ekle(new EsitlemeEylemi { Tur = EylemTuru.KlasorSil, Hedef = Taraf.Sag, Yol = r.Yol });
                }
            }
        }

        // ---- plan -------------------------------------------------------

        private EsitlemePlani Sonuc()
        {
            // Actions are sorted by phase. Within phase 3, more slashes sort first: "a/b/c" (-2)
            // comes before "a" (0). Ties are then broken by the normalised path and finally by
            // insertion order.
            List<EsitlemeEylemi> plan = _eylemler
                .OrderBy(a => a.E.Faz)
                .ThenBy(a => a.E.Faz == 3 ? -a.E.Yol.Count(c => c == '/') : 0)
                .ThenBy(a => AdAnahtari.Siki(a.E.Yol), StringComparer.Ordinal)
                // Eşit anahtarlarda ekleme sırası korunur; plan girdinin sırasından bağımsızdır.
                .ThenBy(a => a.Sira)
                .Select(a => a.E).ToList();

            // Skips reported by the scanners are tagged with their side and placed before the
            // planner's own skips.
            List<AtlananOge> atlananlar = _sol.Atlananlar
                .Select(a => a with { Taraf = Taraf.Sol })
                .Concat(_sag.Atlananlar.Select(a => a with { Taraf = Taraf.Sag }))
                .Concat(_atlananlar).ToList();

            // Warnings are codes only. A warning about an empty side is left out whenever an
            // unreadable folder exists, since missing files may simply be unreadable.
            var uyarilar = new List<string>();
            if (_okunamayan.Count > 0) uyarilar.Add("ESIT_KLASOR_OKUNAMADI");
            if (_taban is { Saglam: false }) uyarilar.Add("ESIT_TABAN_YOK");
            if (_sol.VeritabaniDosyasiHaric || _sag.VeritabaniDosyasiHaric) uyarilar.Add("ESIT_VERITABANI_HARIC");
            // Boş taraf uyarıları okunamayan klasör varken üretilmez.
            if (_okunamayan.Count == 0)
            {
                // Yansıt: kaynak boş, hedefte ya da tabanda kayıt var.
                if (_s.Kip == EsitlemeKipi.Yansit && _sol.Dosyalar.Count == 0 && (_sag.Dosyalar.Count > 0 || _taban.Sayi > 0)) uyarilar.Add("ESIT_KAYNAK_BOS");
                // İki yönlü: taban varken bir taraf boş.
                if (_s.Kip == EsitlemeKipi.IkiYonlu && _taban.Sayi > 0)
                {
                    // In two-way mode with a baseline, a side that is empty while the other has
                    // files is flagged.
                    if (_sol.Dosyalar.Count == 0 && _sag.Dosyalar.Count > 0) uyarilar.Add("ESIT_KAYNAK_BOS");
                    if (_sag.Dosyalar.Count == 0 && _sol.Dosyalar.Count > 0) uyarilar.Add("ESIT_HEDEF_BOS");
                }
            }
            // Excess target files are reported only in Guncelle mode.
            if (_s.Kip == EsitlemeKipi.Guncelle && _fazlalik > 0) uyarilar.Add("ESIT_HEDEFTE_FAZLALIK");

            // Conflict steps are left out of the copy, update and rename counts and show up under
            // Cakisma instead, but they are included in KopyalanacakBayt. OkunamayanKlasor adds up
            // the raw per-side lists without removing duplicates.
            var ozet = new PlanOzeti
            {
                Kopyalanan = plan.Count(e => e.Tur == EylemTuru.Kopyala && !e.CakismaAdimi),
                Guncellenen = plan.Count(e => e.Tur == EylemTuru.Guncelle && !e.CakismaAdimi),
                Silinen = plan.Count(e => e.Tur == EylemTuru.Sil),
                AdDegisen = plan.Count(e => e.Tur == EylemTuru.AdDegistir && !e.CakismaAdimi),
                Cakisma = _cakisma,
                Ayni = _ayniler.Count,
                Atlanan = atlananlar.Count(a => !a.Ertelendi),
                Ertelenen = atlananlar.Count(a => a.Ertelendi),
                KlasorOlusturulan = plan.Count(e => e.Tur == EylemTuru.KlasorOlustur),
                KlasorSilinen = plan.Count(e => e.Tur == EylemTuru.KlasorSil),
                IkiTarafta = _ikiTarafta,
                HedefteFazlalik = _fazlalik,
                BulutSorusuBekleyen = _bulutSorusu,
                Suzgeclenen = _sol.SuzgeclenenSayisi + _sag.SuzgeclenenSayisi,
                OkunamayanKlasor = _sol.ErisilemeyenKlasorler.Count + _sag.ErisilemeyenKlasorler.Count,
                KopyalanacakBayt = plan
                    .Where(e => e.Tur is EylemTuru.Kopyala or EylemTuru.Guncelle)
                    .Sum(e => e.Boyut)
            };

            // Identical items and baseline deletions are sorted by path here, so the plan does not
            // depend on the order in which they were found.
            return new EsitlemePlani
            {
                Kip = _s.Kip,
                Eylemler = plan,
                Atlananlar = atlananlar,
                Ayniler = _ayniler.OrderBy(a => a.Yol, StringComparer.Ordinal).ToList(),
                TabanSilinecek = _tabanSil.OrderBy(k => k, StringComparer.Ordinal).ToList(),
                Uyarilar = uyarilar,
                // Distinct: aynı yol birden çok kez eklenmiş olabilir.
                KapaninceEsitlenecek = _kapaninca.Distinct(StringComparer.Ordinal).OrderBy(k => k, StringComparer.Ordinal).ToList(),
                Ozet = ozet,
                IlkCalisma = Ilk
            };
        }
    }
}
