/*
 * Lets one worker run at a time through two named mutexes: a per-task mutex tried without waiting,
 * then a shared queue mutex waited on until a time limit or a stop handle fires. Birak releases
 * whichever are held, on failure or from Dispose.
 */
using BraviVo.Esitleme;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// Görev ve kuyruk mutekslerini tutar: aynı görevin ikinci
/// kopyası hemen döner, kuyruğu bekleyenler sırayla çalışır.
/// </summary>
public sealed class Kuyruk : IDisposable
{
    private readonly Mutex _gorev;
    private readonly Mutex _kuyruk;
    private bool _gorevTutuyor;
    private bool _kuyrukTutuyor;

    public Kuyruk(Guid gorevId, string adEki = "")
    {
        _gorev = new(false, EsitlemeAdlari.Gorev(gorevId));
        _kuyruk = new(false, "Local\\BraviVo.Esitleme.Kuyruk" + adEki);
    }

    public KuyrukSonucu Al(TimeSpan bekle, Action? gorevAlindi, params WaitHandle[] durdur)
    {
        // A zero wait means a second copy of the same task returns GorevCalisiyor at once instead
        // of queueing.
        if (!Tut(_gorev, TimeSpan.Zero)) return KuyrukSonucu.GorevCalisiyor;
        _gorevTutuyor = true;
        gorevAlindi?.Invoke();

        var dizin = new WaitHandle[1 + durdur.Length];
        dizin[0] = _kuyruk;
        Array.Copy(durdur, 0, dizin, 1, durdur.Length);
        int sonuc;
        // The queue mutex is index 0 and stop handles follow; an abandoned queue mutex is still
        // acquired, so its index counts as success.
        try { sonuc = WaitHandle.WaitAny(dizin, bekle); }
        catch (AbandonedMutexException ex) { sonuc = ex.MutexIndex; }

        if (sonuc == 0)
        {
            _kuyrukTutuyor = true;
            return KuyrukSonucu.Alindi;
        }
        // Any other result releases the task mutex: a timeout gives ZamanAsimi, a signalled stop
        // handle Durduruldu.
        Birak();
        return sonuc == WaitHandle.WaitTimeout ? KuyrukSonucu.ZamanAsimi : KuyrukSonucu.Durduruldu;
    }

    private static bool Tut(Mutex m, TimeSpan bekle)
    {
        try { return m.WaitOne(bekle); }
        catch (AbandonedMutexException) { return true; }
    }

    private void Birak()
    {
        if (_kuyrukTutuyor)
        {
            _kuyruk.ReleaseMutex();
            _kuyrukTutuyor = false;
        }
        if (_gorevTutuyor)
        {
            _gorev.ReleaseMutex();
            _gorevTutuyor = false;
        }
    }

    public void Dispose()
    {
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
        // so that case is ignored here.
        try { Birak(); }
        catch (ApplicationException) { }
        _gorev.Dispose(); _kuyruk.Dispose();
    }
}
