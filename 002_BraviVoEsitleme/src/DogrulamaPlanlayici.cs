/*
 * Builds a verification plan from two file indexes by walking the union of their paths in ordinal
 * order. Readable pairs with equal size and matching write times become content-comparison items,
 * and their sizes are summed into ToplamBayt. Size mismatches and files present on only one side
 * become issues, and unreadable entries go to the skipped list. Dogrulayici later runs the items
 * and carries the plan's issues into its result.
 */
namespace BraviVo.Esitleme;

public sealed record DogrulamaPlani(
    IReadOnlyList<DogrulamaOgesi> Ogeler,
    IReadOnlyList<DogrulamaSorunu> Sorunlar,
    IReadOnlyList<AtlananOge> Atlananlar,
    long ToplamBayt);

public static class DogrulamaPlanlayici
{
    // Her iki tarafta aynı boyutta ve zaman toleransı içinde duran dosyalar içerik
    // karşılaştırması için Ogeler'e girer. Tek tarafta kalan dosya hedef eksik sorunu
    // olur; yalnızca sağda duranlar bunu yalnızca iki yönlü kipte üretir.
    public static DogrulamaPlani Planla(DosyaIndeksi sol, DosyaIndeksi sag, PlanSecenekleri secenekler)
    {
        List<DogrulamaOgesi> ogeler = new List<DogrulamaOgesi>();
        List<DogrulamaSorunu> sorunlar = new List<DogrulamaSorunu>();
        List<AtlananOge> atlananlar = new List<AtlananOge>();
        long toplam = 0;
        bool ikiYonlu = secenekler.Kip == EsitlemeKipi.IkiYonlu;
        double toleransSn = secenekler.ZamanToleransi.TotalSeconds;

        // Union removes duplicate paths, and the ordinal sort keeps the plan order the same
        // whatever the dictionary order is.
        IEnumerable<string> tumYollar = sol.Dosyalar.Keys.Union(sag.Dosyalar.Keys)
            .OrderBy(k => k, StringComparer.Ordinal);
        foreach (var yol in tumYollar)
        {
            sol.Dosyalar.TryGetValue(yol, out var solKayit);
            sag.Dosyalar.TryGetValue(yol, out var sagKayit);
            if (solKayit is null && sagKayit is null)
                continue;
            if (solKayit is null || sagKayit is null)
            {
                // Only the side that exists is checked. A one-sided file that is encrypted, a link
                // or in the cloud is recorded as skipped and raises no issue.
                if ((solKayit is null || Okunabilir(solKayit, Taraf.Sol, atlananlar))
                    && (sagKayit is null || Okunabilir(sagKayit, Taraf.Sag, atlananlar)))
                {
                    // A left-only file is always an issue with Sag as the missing side. A
                    // right-only file is an issue only in two-way mode and is otherwise ignored.
                    if (solKayit is not null)
                        sorunlar.Add(new DogrulamaSorunu(solKayit.Yol, "ESIT_DOGRULAMA_HEDEF_YOK", Taraf.Sag));
                    else if (ikiYonlu)
                        sorunlar.Add(new DogrulamaSorunu(sagKayit!.Yol, "ESIT_DOGRULAMA_HEDEF_YOK", Taraf.Sol));
                }
                continue;
            }
            bool solOk = Okunabilir(solKayit, Taraf.Sol, atlananlar);
            // Because of the short-circuit, an unreadable left entry stops the right side from
            // being checked, so a pair adds at most one skipped record.
            bool sagOk = solOk && Okunabilir(sagKayit, Taraf.Sag, atlananlar);
            if (!solOk || !sagOk)
                continue;
            if (solKayit.Boyut != sagKayit.Boyut)
            {
                // A size mismatch is reported without reading any content, and no missing side is
                // given.
                sorunlar.Add(new DogrulamaSorunu(solKayit.Yol, "ESIT_DOGRULAMA_BOYUT"));
                continue;
            }
            // A time difference equal to the tolerance still passes. Example with a 2 s tolerance:
            // a difference of 3601 s fails the first test, but with SaatFarkiniKabulEt set, |3601
            // − 3600| = 1 ≤ 2 accepts it. A 10 s difference drops the pair silently, with neither
            // an item nor an issue.
            double fark = (solKayit.SonYazma - sagKayit.SonYazma).TotalSeconds;
            if (Math.Abs(fark) > toleransSn
                && !(secenekler.SaatFarkiniKabulEt
                     && Math.Abs(Math.Abs(fark) - 3600) <= toleransSn))
                continue;
            // Each side keeps its own Yol, and the left size also stands for the right because the
            // sizes were already found equal.
            ogeler.Add(new DogrulamaOgesi(solKayit.Yol, sagKayit.Yol, solKayit.Boyut));
            toplam += solKayit.Boyut;
        }
        return new DogrulamaPlani(ogeler, sorunlar, atlananlar, toplam);
    }

    // Dokunulmaz (bağlantı veya şifreli) ya da bulutta duran dosyalar atlanır.
    private static bool Okunabilir(DosyaKaydi e, Taraf taraf, List<AtlananOge> atlananlar)
    {
        // When an entry is not touchable, the encrypted flag picks the encrypted code and every
        // other case gets the link code. This test runs before the cloud test, so an entry that is
        // both records only one reason.
        if (e.Dokunulmaz)
        {
            atlananlar.Add(new AtlananOge(e.Yol,
                (e.Ozellikler & DosyaOzellikleri.Sifreli) != 0
                    ? "ESIT_SIFRELI_ATLANDI" : "ESIT_BAGLANTI_ATLANDI", taraf, false));
            return false;
        }
        if (e.BuluttaMi)
        {
            atlananlar.Add(new AtlananOge(e.Yol, "ESIT_BULUTTA_ATLANDI", taraf, false));
            return false;
        }
        return true;
    }
}
