/*
 * Runs one synchronization job from start to finish and turns its outcome into a process exit
 * code. First it opens the store and waits in the queue. While it waits, the stop and cancel
 * handles are watched. Next it takes a per-job lock and checks the job, its settings and its
 * consents. Each folder pair is then scanned, planned, either previewed or applied, optionally
 * verified, and reported. One IlerlemeYazici carries phase and counter updates through every step.
 * The Durdurma instance is checked between pairs and inside scanning and applying. The first error
 * code seen decides the final result; if there is none, failed report items turn success into
 * partial success.
 */
using System.Diagnostics;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Esitleme.Windows;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// Bir görev koşusunun ortak hattıdır: kuyruk, görev denetimi, tarama, plan, uygulama, rapor, taban,
/// ilerleme ve günlük. İstek kaynağını bilmez, yalnız argümanları alır.
/// </summary>
public sealed class CalismaMotoru(IsciOrtami ortam, IsciGunlugu gunluk)
{
    /// <summary>
    /// Age limit passed to EskiGeciciDosyalariSil for each cleaned root, so only leftovers older
    /// than 24 hours are removed.
    /// </summary>
    private static readonly TimeSpan GeciciYasi = TimeSpan.FromHours(24);

    /// <summary>
    /// Returns the exit code. Every path after the queue wait goes through Bitir, except a
    /// rejection because the job is already running.
    /// </summary>
    public int Calistir(Argumanlar a)
    {
        IlerlemeYazici yazici;
        EsitlemeDeposu depo;
        // This fails before the progress writer exists, so no progress record is finalized here;
        // only the log line and the Kalici code remain.
        try { depo = ortam.DepoAc(); depo.Klasor.Hazirla(); }
        catch (Exception e) when (e is DepoHatasi or IOException or UnauthorizedAccessException or ArgumentException)
        { gunluk.Hata("depo-acilamadi", IsciGunlugu.Tanim(e)); return CikisKodlari.Kalici; }

        // Durma sinyali, dosya işinden önce kurulur: kuyrukta beklerken de zorla durdurma çalışsın.
        using var durdurma = new Durdurma(ortam, a.GorevId);
        durdurma.Baslat();
        // The queue is disposed when Calistir returns, whichever branch returns.
        using var kuyruk = new Kuyruk(a.GorevId, ortam.AdEki);
        // The first record is written in the Sirada phase with the process id and start time;
        // every later phase and counter change goes through this writer.
        yazici = new IlerlemeYazici(depo.Ilerleme, new IlerlemeKaydi
        {
            GorevId = a.GorevId, SurecNo = Environment.ProcessId, Evre = CalismaEvresi.Sirada,
            Zamanli = a.Zamanli, Onizleme = a.Onizle, Baslangic = ortam.Saat() });

        // Waits up to KuyrukBekleme. The callback writes the Sirada phase again, and signalling
        // either stop handle ends the wait early.
        var sonuc = kuyruk.Al(ortam.KuyrukBekleme, () => yazici.Evre(CalismaEvresi.Sirada),
            new WaitHandle[] { durdurma.DurOlayi, durdurma.IptalOlayi });
        switch (sonuc)
        {
            // Unlike the other two cases, this returns without Bitir, so this process does not
            // mark the progress record as finished.
            case KuyrukSonucu.GorevCalisiyor:
                gunluk.Uyari("reddedildi", "kod=ESIT_GOREV_CALISIYOR");
                return CikisKodlari.Calisiyor;
            case KuyrukSonucu.ZamanAsimi:
                gunluk.Uyari("kuyruk-zaman-asimi", "");
                return Bitir(yazici, "hata", "ESIT_KUYRUK_ZAMAN_ASIMI", null);
            case KuyrukSonucu.Durduruldu:
                gunluk.Bilgi("kuyrukta-durduruldu", "");
                return Bitir(yazici, "durduruldu", "ESIT_IPTAL", null);
        }

        // Kuyrukta beklerken aynı görev başka bir süreçte başlamış olabilir; aynı görev için çift koşu yok.
        using var gorevKilidi = DepoKilidi.Dene(depo.Klasor.GorevKilidi(a.GorevId), TimeSpan.Zero);
        // A zero timeout makes this a single attempt: a held lock ends the run at once with
        // ESIT_DEPO_KILITLI instead of waiting.
        if (gorevKilidi is null) return Bitir(yazici, "hata", "ESIT_DEPO_KILITLI", null);

        yazici.Evre(CalismaEvresi.Basliyor);
        gunluk.Bilgi("basladi", $"zamanli={(a.Zamanli ? 1 : 0)} onizle={(a.Onizle ? 1 : 0)} dogrula={(a.Dogrula ? 1 : 0)}");
        // Elapsed whole seconds go into the sn field of the closing log line.
        var saat = Stopwatch.StartNew();
        string? hata = null;
        var raporlar = new List<CalismaRaporu>();
        CalismaBildirimi? bildirim = null;
        try
        {
            // The report list belongs to this method, so reports from pairs that finished before
            // an exception still count toward hataliCift.
            hata = Yurut(a, depo, durdurma, yazici, raporlar);
            // In preview a pair that failed early still adds a row to raporlar, so the
            // notification is then built from reports rather than from the preview counters.
            if (raporlar.Count > 0) bildirim = CalismaBildirimi.Olustur(raporlar);
            else if (a.Onizle) bildirim = yazici.Simdiki.Bildirim; // planlanan çift yoksa bildirim yine boş çıkmaz
        }
        catch (EsitlemeHatasi e) { hata = e.Kod; }
        catch (DepoHatasi e) { hata = e.Kod; }
        catch (OperationCanceledException) { hata = "ESIT_IPTAL"; }
        catch (Exception e)
        {
            // Beklenmedik bir iş hatasında görev bu kodla kapanır; sınıfı günlüğe düşer.
            gunluk.Hata("beklenmedik", IsciGunlugu.Tanim(e));
            hata = "ESIT_BEKLENMEDIK";
        }

        // A stop that produced no error code still ends the job as cancelled.
        if (hata is null && durdurma.Istendi) hata = "ESIT_IPTAL";
        // Görev hatasız bitse de raporlardaki hatalı öğeler kısmi başarı olarak döner.
        int hataliCift = raporlar.Sum(r => r.Sayilar.Hata);
        // For example, with hata null and two failed items across the reports, the text is "tamam"
        // but the exit code is Kismi.
        var sonucMetni = hata switch { null => "tamam", "ESIT_IPTAL" => "durduruldu", _ => "hata" };
        int cikis = hata is null ? (hataliCift > 0 ? CikisKodlari.Kismi : CikisKodlari.Tamam)
            : CikisKodlari.Kodtan(hata);
        gunluk.Bilgi("bitti", $"sonuc={sonucMetni} kod={hata ?? "-"} cikis={cikis} kopya={bildirim?.Kopyalanan ?? 0} degisen={bildirim?.Degisen ?? 0} " +
                              $"silinen={bildirim?.Silinen ?? 0} hata={hataliCift} sn={(int)saat.Elapsed.TotalSeconds}" +
                              (bildirim?.Kirmizi == true ? " kirmizi=1" : ""));
        // The explicit cikis is passed because Bitir would otherwise derive the code from hata
        // alone and lose the partial-success distinction.
        return Bitir(yazici, sonucMetni, hata, bildirim, cikis);
    }

    /// <summary>
    /// Son durum hemen diske yazılır. İşlem kodu verilmişse o, verilmemişse hata kodundan çözülen kullanılır.
    /// </summary>
    private int Bitir(IlerlemeYazici yazici, string sonuc, string? kod, CalismaBildirimi? bildirim, int? cikis = null)
    {
        int kodu = cikis ?? CikisKodlari.Kodtan(kod);
        // Writes the Bitti phase, the result text, the code and the notification in one update.
        yazici.Guncelle(k => k with { Evre = CalismaEvresi.Bitti, Sonuc = sonuc, SonucKodu = kod, CikisKodu = kodu,
            Bildirim = bildirim }, evreyi: true);
        return kodu;
    }

    /// <summary>
    /// Returns the first error code met, or null. Pairs after a failed pair still run unless a stop
    /// was requested.
    /// </summary>
    private string? Yurut(Argumanlar a, EsitlemeDeposu depo, Durdurma durdurma, IlerlemeYazici yazici, List<CalismaRaporu> raporlar)
    {
        // Görev bütünlüğü ve şeması, kim tetiklerse tetiklesin burada aynı denetimden geçer.
        var okunan = depo.Gorevler.Listele().Gorevler.FirstOrDefault(g => g.Kayit.Gorev.Id == a.GorevId);
        // A job id that is not in the store ends the run before any file work.
        if (okunan is null) return "ESIT_GOREV_YOK";
        var kodlar = okunan.Kodlar.Concat(IsciDogrulama.Sema(okunan.Kayit)).ToList();
        // Only the first code decides. An approval requirement is reported as such; every other
        // validation code collapses into ESIT_DEPO_GOREV_GECERSIZ.
        if (kodlar.Count > 0) { gunluk.Uyari("gorev-gecersiz", "kod=" + kodlar[0]); return kodlar[0] == "ESIT_ONAY_GEREKLI" ? "ESIT_ONAY_GEREKLI" : "ESIT_DEPO_GOREV_GECERSIZ"; }
        var ayarlar = depo.Ayarlar.Oku().Ayarlar;
        // Until the disclosure is marked as read, no pair runs, and its text version is needed
        // later for the consent check.
        if (ayarlar.AydinlatmaOkundu is null) return "ESIT_ONAY_GEREKLI";
        var kayit = okunan.Kayit;
        var gorev = kayit.EtkinGorev(ayarlar);
        // The job value wins only when it differs from the default. A job left at the default
        // therefore follows the global setting, and the same holds for enAz.
        double oran = gorev.DegisimUyariOrani != DegisimHesabi.VarsayilanOran ? gorev.DegisimUyariOrani : ayarlar.DegisimUyariOrani;
        int enAz = gorev.DegisimUyariEnAz != DegisimHesabi.VarsayilanEnAz ? gorev.DegisimUyariEnAz : ayarlar.DegisimUyariEnAz;
        // No speed limit object is created when the setting is absent.
        HizSiniri? hiz = ayarlar.HizSiniriMBs is int v ? new HizSiniri(v) : null;

        // Protected roots are resolved to their real paths so that link-resolved pair roots can be
        // compared against them.
        var korunan = WindowsKorunanKokler.Gercekleriyle(ortam.KorunanKokler());
        // One file system instance serves every pair and is disposed after maintenance; its clock
        // and heartbeat come from the environment and the progress writer.
        using var fs = new WindowsDosyaSistemi { Saat = ortam.Saat, Nabiz = yazici.Nabiz };
        // When keep-awake is off this is null, and the using statement accepts null.
        using var uyanik = ortam.UyanikTut ? new UyanikTut() : null;

        yazici.Guncelle(k => k with { CiftSayisi = gorev.Ciftler.Count }, evreyi: true);

        // Çiftlerin gerçek yolları karşılaştırılır: aynı fiziksel kök bağ yoluyla iki çiftte yer alamaz.
        var cakisan = GorevDogrulayici.CiftlerCakisiyor(GercekCiftler(gorev, fs));
        // An overlap code stops the whole job before any pair is scanned.
        if (cakisan is not null) return cakisan;

        string? hata = null;
        var onizlemeler = new List<CiftOnizlemesi>();
        for (int i = 0; i < gorev.Ciftler.Count; i++)
        {
            // The stop is checked only between pairs; ??= keeps an earlier pair error over
            // ESIT_IPTAL.
            if (durdurma.Istendi) { hata ??= "ESIT_IPTAL"; break; }
            var cift = gorev.Ciftler[i];
            // Counters are reset for each pair, and CiftSirasi is 1-based for display.
            yazici.Guncelle(k => k with { CiftSirasi = i + 1, ToplamDosya = 0, BitenDosya = 0, ToplamBayt = 0L, BitenBayt = 0L }, evreyi: true);
            var baslangic = ortam.Saat();
            try
            {
                var rapor = Cift(a, depo, kayit, gorev, cift, ayarlar, oran, enAz, hiz, korunan, fs, durdurma,
                    yazici, onizlemeler, baslangic);
                // Cift returns null in preview, so preview pairs add no report.
                if (rapor is not null)
                {
                    if (rapor.Sayilar.Hata == 0 && rapor.Uyarilar.Count > 0)
                        gunluk.Bilgi("uyari", "kodlar=" + string.Join(',', rapor.Uyarilar));
                    raporlar.Add(rapor);
                    // Only the first pair error code is kept; later pairs' codes stay in their own
                    // reports.
                    if (rapor.HataKodu is { } c && hata is null) hata = c;
                }
            }
            catch (Exception e) when (e is EsitlemeHatasi or DepoHatasi or OperationCanceledException or IOException or UnauthorizedAccessException)
            {
                // Store and sync errors carry their own codes. Cancellation maps to ESIT_IPTAL,
                // and raw IO or access errors are classified by PlanYurutucu.Siniflandir.
                string kod = e switch { EsitlemeHatasi x => x.Kod, DepoHatasi x => x.Kod, OperationCanceledException => "ESIT_IPTAL",
                    _ => PlanYurutucu.Siniflandir(e).Kod };
                // İşletim hatasında sınıfın yanında ayrıntı da günlüğe düşer.
                gunluk.Uyari("cift-durdu", "kod=" + kod +
                    (e is EsitlemeHatasi or DepoHatasi or OperationCanceledException ? "" : " " + IsciGunlugu.Tanim(e)));
                // Çiftin işine hiç girilemese de raporda satırı bulunur.
                var bos = new CalismaRaporu { GorevId = gorev.Id, CiftId = cift.Id, Kip = cift.Kip,
                    Baslangic = baslangic, Bitis = ortam.Saat(), HataKodu = kod, Degisim = new DegisimUyarisi(false, 0, 0, 0) };
                // The empty report has zero counts, so it adds nothing to hataliCift; its HataKodu
                // is what marks the failure.
                raporlar.Add(bos);
                // Preview writes nothing to the report store, even for a failed pair.
                if (!a.Onizle) YazRapor(depo, bos);
                hata ??= kod;
            }
        }

        // Preview results are saved in one record for the whole job, and only when at least one
        // pair produced a plan.
        if (a.Onizle && onizlemeler.Count > 0)
            depo.Ilerleme.OnizlemeYaz(new OnizlemeKaydi(gorev.Id, ortam.Saat(), onizlemeler));

        // Sürüm temizliği ve depo bakımı yalnız gerçek koşuda, durdurulmadıysa yapılır.
        if (!durdurma.Istendi && !a.Onizle) Bakim(depo, fs);
        return hata;
    }

    /// <summary>Çiftlerin bağları çözülmüş gerçek köklerini toplar; çözülemeyen çift atlanır.</summary>
    private static List<(string Sol, string Sag)> GercekCiftler(EsitlemeGorevi gorev, WindowsDosyaSistemi fs)
    {
        var sonuc = new List<(string Sol, string Sag)>();
        foreach (var cift in gorev.Ciftler)
        {
            try
            {
                string? sol = fs.GercekYol(cift.Kaynak);
                // A root that cannot be resolved is left out of the overlap check; Cift rejects
                // that pair later in its own turn.
                if (sol is null) continue;
                string? sag = fs.GercekYol(cift.Hedef);
                if (sag is null) continue;
                // Kökler normalleştirilmiş halleriyle karşılaştırılır.
                string? normalSol = GuvenliYol.KokDogrula(sol).Normal;
                // Both sides must validate as roots before the pair is compared.
                if (normalSol is not { } a) continue;
                string? normalSag = GuvenliYol.KokDogrula(sag).Normal;
                if (normalSag is { } b) sonuc.Add((a, b));
            }
            catch (EsitlemeHatasi) { } // geçersiz çift kendi sırasında reddedilir
        }
        return sonuc;
    }

    private static void YazRapor(EsitlemeDeposu depo, CalismaRaporu rapor)
    {
        depo.Raporlar.Yaz(rapor); // satırlar diskte kalır
        depo.Raporlar.GecmiseEkle(rapor); // son raporlar geçmişe eklenir
    }

    private void Bakim(EsitlemeDeposu depo, WindowsDosyaSistemi fs)
    {
        try
        {
            // Version areas older than 12 hours are cleaned, and the deleted folder counts are
            // summed for the log.
            int silinen = depo.SurumAlanlari.TemizleHepsini(fs, TimeSpan.FromHours(12)).Sum(t => t.Silinen);
            if (silinen > 0) gunluk.Bilgi("surum-temizligi", $"silinen_klasor={silinen}");
            depo.BakimYap();
        }
        catch (Exception e) when (e is DepoHatasi or IOException or UnauthorizedAccessException)
        {
            // Maintenance failures are only logged; they never change the job's error code or exit
            // code.
            gunluk.Uyari("bakim", IsciGunlugu.Tanim(e));
        }
    }

    /// <summary>
    /// Handles one pair and returns its written report, or null in preview. Validation and consent
    /// failures are thrown as EsitlemeHatasi for Yurut to record.
    /// </summary>
    private CalismaRaporu? Cift(Argumanlar a, EsitlemeDeposu depo, GorevKaydi kayit, EsitlemeGorevi gorev, KlasorCifti cift,
        EsitlemeAyarlari ayar, double oran, int enAz, HizSiniri? hiz, KorunanKokler korunan, WindowsDosyaSistemi fs,
        Durdurma durdurma, IlerlemeYazici yazici, List<CiftOnizlemesi> onizlemeler, DateTimeOffset baslangic)
    {
        // The paths as written are validated against the protected roots first; their normalized
        // forms are used for everything after this.
        var denetim = GuvenliYol.CiftDogrula(cift.Kaynak, cift.Hedef, korunan);
        if (!denetim.Gecerli) throw new EsitlemeHatasi(denetim.Kod);
        var sol = denetim.KaynakNormal!;
        var sag = denetim.HedefNormal!;
        bool iki = cift.Kip == EsitlemeKipi.IkiYonlu;

        // Bağları çözülmüş gerçek yollar da aynı denetimden geçer.
        string? gercekSol = fs.GercekYol(sol), gercekSag = fs.GercekYol(sag);
        // The second check runs only when both sides resolve to real paths. An unresolved side is
        // left for scanning to report as a missing root.
        if (gercekSol is { } fsSol && gercekSag is { } fsSag)
        {
            var gercek = GuvenliYol.CiftDogrula(fsSol, fsSag, korunan);
            if (!gercek.Gecerli) throw new EsitlemeHatasi(gercek.Kod);
        }

        // Hedef her zaman, iki yönlü kipte kaynak da onaydan geçer; bulut klasöründe onay algılanan hizmete göre sorulur.
        foreach (var (yazilanYol, gercekYol) in iki ? new[] { (sag, gercekSag), (sol, gercekSol) } : new[] { (sag, gercekSag) })
        {
            // The target is always checked. The source is checked only in two-way mode and only if
            // it is detected as a cloud folder.
            var algi = BulutAlgilama.IkiYoldanAlgila(yazilanYol, gercekYol);
            if (yazilanYol == sag || algi.Bulutta)
            {
                // The detected service name is used, with "bulut" when none is known; a non-cloud
                // path passes null. Any missing consent stops the pair.
                if (kayit.OnayDurumu(cift.Id, ayar.AydinlatmaOkundu!.MetinSurumu, algi.Bulutta ? algi.Hizmet ?? "bulut" : null, yazilanYol)
                    != OnayEksikligi.Yok) throw new EsitlemeHatasi("ESIT_ONAY_GEREKLI");
            }
        }

        // The base is opened for this pair alone and disposed when Cift returns.
        using var taban = depo.Tabanlar.Ac(cift.Id, null);
        yazici.Evre(CalismaEvresi.Tarama);
        // A forced stop that arrived during the consent checks ends the pair before scanning
        // starts.
        durdurma.Zorla.ThrowIfCancellationRequested();
        var (solIndeks, sagIndeks) = Tara(fs, sol, sag, gorev.Suzgec, yazici, durdurma.Zorla);

        // Ara dosya yaşta temizlenir; taramaya giren tarafta tesadüfen geçici adı taşıyan dosyaya dokunulmaz.
        foreach (string yol in iki ? new[] { sol, sag } : new[] { sag })
            fs.EskiGeciciDosyalariSil(yol, GeciciYasi, ortam.Saat());

        yazici.Evre(CalismaEvresi.Planlama);
        var simdi = ortam.Saat();
        var secenek = PlanSecenekleri.Gorevden(gorev, cift.Kip);
        // The same simdi is used for both planning passes, so the second plan differs only in its
        // open-file data.
        var plan = Planlayici.Planla(solIndeks, sagIndeks, taban.Taban(), secenek, simdi);

        // Açık dosya yalnız denetim açıksa ve planda eylem varsa, yalnız aday yollarda yoklanır;
        // açık dosya bulunursa plan bu bilgiyle bir kez daha kurulur.
        if (gorev.AcikDosya.Denetle && !plan.BosMu)
        {
            // Only the paths that the plan would read, write or delete are probed, which keeps the
            // check bounded to the plan's actions.
            var acikSol = fs.AcikDosyalar(sol, AcikAdaylari(plan, Taraf.Sol));
            var acikSag = fs.AcikDosyalar(sag, AcikAdaylari(plan, Taraf.Sag));
            if (acikSol.Count + acikSag.Count > 0)
                plan = Planlayici.Planla(solIndeks, sagIndeks, taban.Taban(), secenek with
                    { AcikSol = PlanSecenekleri.Acik(acikSol), AcikSag = PlanSecenekleri.Acik(acikSag) }, simdi);
        }

        if (plan.Uyarilar.Contains("ESIT_TABAN_YOK")) gunluk.Bilgi("taban-yok", "");
        if (plan.Ozet.OkunamayanKlasor > 0) gunluk.Uyari("klasor-okunamadi", $"sayi={plan.Ozet.OkunamayanKlasor}");

        // Preview stops after planning, so no action, space check, base update or report happens.
        if (a.Onizle)
        {
            onizlemeler.Add(new CiftOnizlemesi(cift.Id, plan));
            var oz = plan.Ozet;
            var degisim = DegisimHesabi.Hesapla(oz, oran, enAz);
            // For example, Kopyalanan 3, Guncellenen 2, Cakisma 1 and Silinen 4 give ToplamDosya
            // 9, a changed count of 3 and a total of 10.
            yazici.Guncelle(k => k with
            {
                ToplamDosya = oz.Kopyalanan + oz.Guncellenen + oz.Silinen,
                Bildirim = new CalismaBildirimi(oz.Kopyalanan, oz.Guncellenen + oz.Cakisma, oz.Silinen,
                    oz.Kopyalanan + oz.Guncellenen + oz.Cakisma + oz.Silinen, degisim.Kirmizi, degisim.Oran, 0, oz.Ertelenen, null,
                    new BulutKullanimi(gorev.Bulut, 0, 0, oz.BulutSorusuBekleyen))
            }, evreyi: true);
            return null; // önizlemede eylem ve rapor yok
        }

        // For a scheduled run whose planned deletions reach enAz, an empty root warning aborts the
        // pair. With enAz 50 and 60 deletions, ESIT_HEDEF_BOS throws.
        if (a.Zamanli && plan.Ozet.Silinen >= enAz)
        {
            var bosKok = plan.Uyarilar.FirstOrDefault(k => k is "ESIT_KAYNAK_BOS" or "ESIT_HEDEF_BOS");
            if (bosKok is not null) throw new EsitlemeHatasi(bosKok);
        }

        // In verify-only mode nothing is written, so free space is not checked.
        if (!a.YalnizDogrula)
        {
            foreach (var (taraf, yol) in new[] { (Taraf.Sol, sol), (Taraf.Sag, sag) })
            {
                // Sums only the sizes of copies and updates landing on this side; deletions need
                // no space.
                long gerekli = plan.Eylemler.Where(e => e.Hedef == taraf && e.Tur is EylemTuru.Kopyala or EylemTuru.Guncelle).Sum(e => e.Boyut);
                if (gerekli > 0) fs.YerDenetle(yol, gerekli);
            }
        }

        yazici.Evre(CalismaEvresi.Uygulama);
        // The total counts only file actions, matching the callback below that advances
        // BitenDosya.
        int dosyaIsleri = plan.Eylemler.Count(e => e.Tur is EylemTuru.Kopyala or EylemTuru.Guncelle or EylemTuru.Sil);
        yazici.Guncelle(k => k with { ToplamDosya = dosyaIsleri, BitenDosya = 0, ToplamBayt = plan.Ozet.KopyalanacakBayt, BitenBayt = 0L }, evreyi: true);

        // Uygulanan her sonuç hem toplanır hem tabana işlenir.
        var yapilan = new List<EylemSonucu>(plan.Eylemler.Count);
        // An optional wrapper from the environment can replace the file system used for applying;
        // the callback runs once for each action result.
        var yurutucu = new PlanYurutucu(ortam.YurutmeSarici?.Invoke(fs) ?? (IYurutmeDosyaSistemi)fs, ortam, durdurma, hiz,
            yazici.Bayt,
            sonuc =>
            {
                yapilan.Add(sonuc);
                // Yalnız dosya eylemleri sayılır; diğer eylemler yalnız nabız atar.
                if (sonuc.Eylem.Tur is EylemTuru.Kopyala or EylemTuru.Guncelle or EylemTuru.Sil)
                    yazici.Guncelle(k => k with { BitenDosya = k.BitenDosya + 1 });
                else
                    yazici.Nabiz(); // sayaç ilerlemese de çalışma canlı görünsün
                // Updating the base per result means the results already applied stay recorded if
                // a run stops halfway.
                taban.Uygula(sonuc); // taban eylem sonucu kadar ilerler
            });

        string? durum = null;
        IReadOnlyList<EylemSonucu> sonuclar;
        // A disk-full or network error keeps the results collected so far instead of losing the
        // pair.
        try { sonuclar = a.YalnizDogrula ? Array.Empty<EylemSonucu>() : yurutucu.Uygula(sol, sag, plan, null); }
        catch (EsitlemeHatasi e) when (e.Kod is "ESIT_DISK_DOLU" or "ESIT_AG_YOK")
        {
            // Yarıda kalan işin sonuçları korunur; çift iptal değil bu hatayla kapanır.
            sonuclar = yapilan; durum = e.Kod;
        }
        if (!a.YalnizDogrula)
        {
            // The final base is computed from the plan and the results that actually ran, so
            // skipped actions are not recorded as done.
            taban.Tamamla(TabanGuncelleyici.Uygula(taban.Taban(), plan, sonuclar));
            // Sürüm alanı çift başına, görevin saklama gününe göre kaydedilir.
            depo.SurumAlanlari.Kaydet(gorev.Id, cift.Id, sag, gorev.SurumSaklamaGun);
            // The left area is registered under a derived id so that it does not share an entry
            // with the right area.
            if (iki) depo.SurumAlanlari.Kaydet(gorev.Id, SolAlanKimligi(cift.Id), sol, gorev.SurumSaklamaGun);
        }

        var bitis = ortam.Saat();
        var rapor = RaporOlusturucu.Olustur(gorev.Id, cift.Id, plan, sonuclar, baslangic, bitis, oran, enAz, gorev.Bulut);
        // A disk or network code takes precedence over a cancellation code.
        if (durum is not null) rapor = rapor with { HataKodu = durum };
        else if (durdurma.Istendi) rapor = rapor with { HataKodu = "ESIT_IPTAL" };

        // Verification runs when requested even in verify-only mode, but not after a stop or a
        // disk or network error.
        if (a.Dogrula && !durdurma.Istendi && durum is null)
            rapor = Dogrula(rapor, fs, sol, sag, gorev, cift, secenek, durdurma, yazici);

        YazRapor(depo, rapor);
        return rapor;
    }

    /// <summary>
    /// Açık dosya yoklamasının aday yolları: bu taraftan okunacak kaynaklar ile bu tarafta yazılacak ya da
    /// silinecek hedefler.
    /// </summary>
    private static IEnumerable<string> AcikAdaylari(EsitlemePlani plan, Taraf taraf)
    {
        foreach (var e in plan.Eylemler)
        {
            // Bu taraf kaynak olduğunda okunacak dosya.
            if ((e.Tur is EylemTuru.Kopyala or EylemTuru.Guncelle) && e.Kaynak == taraf) yield return e.Yol;
            // Past this point only actions whose target is this side are considered.
            if (e.Hedef != taraf) continue;
            // Hedefte eski adıyla duran dosya güncellenecekse o yol yoklanır.
            if (e.Tur == EylemTuru.Guncelle) yield return e.EskiHedefYol ?? e.Yol;
            else if (e.Tur is EylemTuru.Sil or EylemTuru.AdDegistir) yield return e.Yol;
        }
    }

    /// <summary>İki alanın geri alım deposu birbirine karışmasın diye sol alanın geri alım kimliği türetilir.</summary>
    private static Guid SolAlanKimligi(Guid ciftId)
    {
        // The derivation is fixed: the same pair always gets the same left id. For example, a last
        // byte of 0x12 becomes 0xED.
        var bayt = ciftId.ToByteArray();
        bayt[15] ^= 0xFF; // son bayt çevrilerek sağ alanın kimliğinden ayrılır
        return new Guid(bayt);
    }

    /// <summary>
    /// İki kök paralel taranır; biri hata verirse asıl neden sarılmadan yeniden fırlatılır.
    /// </summary>
    private static (DosyaIndeksi Sol, DosyaIndeksi Sag) Tara(WindowsDosyaSistemi fs, string sol, string sag, Suzgec suzgec,
        IlerlemeYazici yazici, CancellationToken iptal)
    {
        // Both scans share the cancellation token and the heartbeat; each side passes its own
        // missing-root code.
        var solGorev = System.Threading.Tasks.Task.Run(() => Tarayici.Tara(fs, sol, suzgec, "ESIT_KAYNAK_YOK", iptal, Tarayici.EnCokKayit, yazici.Nabiz), iptal);
        var sagGorev = System.Threading.Tasks.Task.Run(() => Tarayici.Tara(fs, sag, suzgec, "ESIT_HEDEF_YOK", iptal, Tarayici.EnCokKayit, yazici.Nabiz), iptal);
        try { System.Threading.Tasks.Task.WaitAll(solGorev, sagGorev); }
        catch (AggregateException e)
        {
            // AggregateException asıl nedeni sarar; iş katmanının hatası kendisi olarak taşınır.
            var neden = (solGorev.IsFaulted ? solGorev.Exception.InnerException : null)
                ?? (sagGorev.IsFaulted ? sagGorev.Exception.InnerException : null) ?? e.InnerException;
            // Rethrowing through ExceptionDispatchInfo keeps the original stack, so callers catch
            // EsitlemeHatasi rather than AggregateException.
            if (neden is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(neden).Throw();
            throw;
        }
        // Both tasks have completed successfully at this point, so Result does not block.
        return (solGorev.Result, sagGorev.Result);
    }

    private CalismaRaporu Dogrula(CalismaRaporu rapor, WindowsDosyaSistemi fs, string sol, string sag, EsitlemeGorevi gorev,
        KlasorCifti cift, PlanSecenekleri secenek, Durdurma durdurma, IlerlemeYazici yazici)
    {
        yazici.Evre(CalismaEvresi.Dogrulama);
        // Both roots are scanned again after applying, so verification compares the current state
        // rather than the state before applying.
        var (yeniSol, yeniSag) = Tara(fs, sol, sag, gorev.Suzgec, yazici, durdurma.Zorla);
        var plan = DogrulamaPlanlayici.Planla(yeniSol, yeniSag, secenek);
        yazici.Guncelle(k => k with { ToplamDosya = plan.Ogeler.Count, BitenDosya = 0, ToplamBayt = plan.ToplamBayt, BitenBayt = 0L }, evreyi: true);

        using var karsilastirici = new WindowsIcerikKarsilastirici(sol, sag, 1 << 20, yazici.Nabiz);
        // The asynchronous verification is waited on synchronously; its progress reports set
        // BitenDosya directly.
        DogrulamaSonucu sonuc = Dogrulayici.CalistirAsync(plan, karsilastirici,
            new Progress<int>(n => yazici.Guncelle(k => k with { BitenDosya = n })), durdurma.Zorla).GetAwaiter().GetResult();

        var satirlar = rapor.Satirlar.ToList();
        foreach (var sorun in sonuc.Sorunlar)
            satirlar.Add(new RaporSatiri(sorun.Yol, "Doğrulama", sorun.Kod, sorun.Taraf, 0));
        var uyarilar = rapor.Uyarilar.ToList();
        // Only the first problem's code is added to the warnings, and Distinct below drops a
        // repeated code.
        if (sonuc.Sorunlar.Count > 0) uyarilar.Add(sonuc.Sorunlar.First().Kod);
        gunluk.Bilgi("dogrulama", $"eslesen={sonuc.Eslesen} sorun={sonuc.Sorunlar.Count} iptal={(sonuc.Iptal ? 1 : 0)}");
        // Adding the problem count to Hata makes verification problems raise hataliCift in
        // Calistir, which turns a clean run into Kismi.
        return rapor with
        {
            Satirlar = satirlar, Uyarilar = uyarilar.Distinct().ToList(),
            Sayilar = rapor.Sayilar with { Hata = rapor.Sayilar.Hata + sonuc.Sorunlar.Count }
        };
    }
}
