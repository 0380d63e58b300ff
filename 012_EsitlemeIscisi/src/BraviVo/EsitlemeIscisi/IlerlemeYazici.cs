using System.Diagnostics;
using BraviVo.Esitleme.Depo;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// Koşunun ilerleme kaydını tutar ve diske yazar. Evre değişimi hemen, sayaçlar ve nabız en çok
/// saniyede bir yazılır; masaüstü kaydın tazeliğinden işçinin yanıt verdiğini anlar.
/// </summary>
public sealed class IlerlemeYazici
{
    private static readonly TimeSpan Aralik = TimeSpan.FromSeconds(1);
    private readonly IlerlemeDeposu _depo;
    private readonly object _kilit = new();
    private readonly Stopwatch _sonYazim = new();
    private IlerlemeKaydi _kayit;

    public IlerlemeYazici(IlerlemeDeposu depo, IlerlemeKaydi ilk)
    {
        _depo = depo;
        _kayit = ilk;
    }

    public IlerlemeKaydi Simdiki { get { lock (_kilit) return _kayit; } }

    public void Evre(CalismaEvresi evre) => Guncelle(k => k with { Evre = evre }, evreyi: true);

    /// <param name="evreyi">Hemen yaz (evre ya da son durum değişti).</param>
    public void Guncelle(Func<IlerlemeKaydi, IlerlemeKaydi> degistir, bool evreyi = false)
    {
        lock (_kilit)
        {
            _kayit = degistir(_kayit);
            Yaz(evreyi);
        }
    }

    /// <summary>Kopyalanan bayt ilerlemesi.</summary>
    public void Bayt(long artis) => Guncelle(k => k with { BitenBayt = k.BitenBayt + artis });

    /// <summary>Sayaç ilerlemese de çalışmanın canlı olduğunu gösterir.</summary>
    public void Nabiz()
    {
        lock (_kilit) Yaz(false);
    }

    private void Yaz(bool hemen)
    {
        if (!hemen && _sonYazim.IsRunning && _sonYazim.Elapsed < Aralik) return;
        _depo.Yaz(_kayit);
        _sonYazim.Restart();
    }
}
