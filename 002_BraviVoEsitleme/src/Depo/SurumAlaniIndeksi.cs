/*
 * Keeps a JSON list of version-area records, one per task and pair, each holding a target root, a
 * retention period in days and the outcome of the last cleanup. Every change goes through one
 * read-modify-write step that holds the file lock from reading to writing. Reads take the lock
 * only if it frees up quickly. Cleanup has three stages. It first picks the records that are due
 * and runs the retention pass on each root without holding the lock. It then writes all the
 * outcomes back in one locked update.
 */
namespace BraviVo.Esitleme.Depo;

public sealed class SurumAlaniIndeksi
{
    public const int SemaSurumu = 1;
    private readonly DepoBaglami _b;
    private readonly JsonBelge<SurumAlanlariVerisi> _belge;

    public SurumAlaniIndeksi(DepoBaglami baglam)
    {
        _b = baglam;
        _belge = new JsonBelge<SurumAlanlariVerisi>(
            baglam.Klasor.SurumAlanlari,
            SemaSurumu,
            static () => new SurumAlanlariVerisi(),
            baglam.Saat);
    }

    private string KilitYolu => _b.Klasor.Kilit("surum-alanlari");

    /// <summary>
    /// Waits at most 250 ms for the lock. If the lock is not obtained, it still reads and tells Oku
    /// that no lock is held, so readers never wait long behind a writer.
    /// </summary>
    public IReadOnlyList<SurumAlaniKaydi> Listele()
    {
        _b.Klasor.Hazirla();
        using DepoKilidi? kilit = DepoKilidi.Dene(KilitYolu, TimeSpan.FromMilliseconds(250));
        return _belge.Oku(kilitli: kilit is not null).Deger.Alanlar;
    }

    public void Kaydet(Guid gorevId, Guid ciftId, string hedefKok, int saklamaGun)
    {
        // Accepts only 1 through EnUzunSaklamaGun days. Zero, negative or too-long periods are
        // rejected before anything is written.
        if (saklamaGun is < 1 or > EsitlemeAyarlari.EnUzunSaklamaGun)
        {
            throw new DepoGecersizHatasi("ESIT_DEPO_GOREV_GECERSIZ", new[] { "ESIT_SURUM_SURESI_GECERSIZ" });
        }
        Degistir(l =>
        {
            // Updates the record in place when the pair already exists. Because `with` copies the
            // old record, the last-cleanup fields survive a re-save.
            int dizin = l.FindIndex(a => a.GorevId == gorevId && a.CiftId == ciftId);
            SurumAlaniKaydi kayit = (dizin >= 0 ? l[dizin] : new SurumAlaniKaydi()) with
            {
                GorevId = gorevId,
                CiftId = ciftId,
                Kok = hedefKok,
                SaklamaGun = saklamaGun
            };
            if (dizin >= 0)
            {
                l[dizin] = kayit;
            }
            else
            {
                l.Add(kayit);
            }
        });
    }

    public int GorevinKayitlariniSil(Guid gorevId)
    {
        int silinen = 0;
        // The lambda's result lands in the captured local, so the method returns 0 when the task
        // had no records.
        Degistir(l => silinen = l.RemoveAll(a => a.GorevId == gorevId));
        return silinen;
    }

    /// <summary>
    /// Keeping the lock from Oku through Yaz stops two concurrent changes from overwriting each
    /// other. Each write also asks for a backup.
    /// </summary>
    private void Degistir(Action<List<SurumAlaniKaydi>> degistir)
    {
        _b.Klasor.Hazirla();
        using (DepoKilidi.Al(KilitYolu, _b.YazmaBekleme))
        {
            SurumAlanlariVerisi veri = _belge.Oku(kilitli: true).Deger;
            degistir(veri.Alanlar);
            _belge.Yaz(veri, yedekle: true);
        }
    }

    /// <summary>
    /// A record is due if it was never cleaned or if at least the given interval has passed. For
    /// example, with a 1-day interval, a last cleanup 30 hours ago is due and one 20 hours ago is
    /// not.
    /// </summary>
    public IReadOnlyList<SurumAlaniKaydi> VadesiGelenler(TimeSpan aralik)
    {
        return Listele()
            .Where(a => a.SonTemizlik is null || _b.Saat() - a.SonTemizlik >= aralik)
            .ToList();
    }

    public IReadOnlyList<SurumTemizlikSonucu> TemizleHepsini(IDosyaSistemi fs,
        TimeSpan? enAzAralik = null)
    {
        // The same instant decides which records are due, feeds the retention pass and is stamped
        // as SonTemizlik, so all of them agree.
        DateTimeOffset simdi = _b.Saat();
        var sonuclar = new List<SurumTemizlikSonucu>();
        IReadOnlyList<SurumAlaniKaydi> alanlar = Listele();
        IReadOnlyList<SurumAlaniKaydi> adaylar = enAzAralik is { } aralik
            ? alanlar.Where(k => k.SonTemizlik is null || simdi - k.SonTemizlik >= aralik).ToList()
            : alanlar;
        // The retention period per root is the largest across all records, not just the due ones.
        // If two tasks share a root with 7 and 30 days, both cleanups keep 30. Candidates come
        // from the same list, so the lookup below always finds its key.
        Dictionary<string, int> kokSureleri = alanlar
            .GroupBy(k => KokAnahtari(k.Kok), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Max(k => k.SaklamaGun), StringComparer.Ordinal);
        foreach (SurumAlaniKaydi kayit in adaylar)
        {
            string? hata = null;
            int silinen = 0, saklanan = 0;
            // Failures are turned into a code on that record and the loop moves on. Exceptions of
            // any other type propagate.
            try
            {
                if (!fs.KlasorVarMi(kayit.Kok))
                {
                    throw new EsitlemeHatasi("ESIT_HEDEF_YOK");
                }
                SurumTemizlikPlani plan =
                    SurumSaklama.Temizle(fs, kayit.Kok, simdi, kokSureleri[KokAnahtari(kayit.Kok)]);
                silinen = plan.Silinecek.Count;
                saklanan = plan.Saklanan;
            }
            catch (EsitlemeHatasi h)
            {
                hata = h.Kod;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                hata = "ESIT_ERISIM_YOK";
            }
            sonuclar.Add(new SurumTemizlikSonucu(
                kayit.GorevId, kayit.CiftId, silinen, saklanan, hata));
        }
        if (sonuclar.Count > 0)
        {
            // Outcomes are matched back by task and pair under the lock. A record deleted since
            // the read is skipped, not recreated.
            Degistir(l =>
            {
                foreach (SurumTemizlikSonucu s in sonuclar)
                {
                    int dizin = l.FindIndex(k => k.GorevId == s.GorevId && k.CiftId == s.CiftId);
                    if (dizin >= 0)
                    {
                        l[dizin] = l[dizin] with
                        {
                            SonTemizlik = simdi,
                            SonSilinen = s.Silinen,
                            SonSaklanan = s.Saklanan,
                            SonHata = s.Hata
                        };
                    }
                }
            });
        }
        return sonuclar;
    }

    /// <summary>
    /// Forward and back slashes and a trailing separator do not split one root into different keys.
    /// </summary>
    private static string KokAnahtari(string kok)
    {
        return AdAnahtari.Siki(kok.Replace('/', '\\'))
            .TrimEnd('\\');
    }
}
