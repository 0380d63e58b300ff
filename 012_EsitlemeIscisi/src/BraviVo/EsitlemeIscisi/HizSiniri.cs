using System.Diagnostics;

namespace BraviVo.EsitlemeIscisi;

/// <summary>Kopyalama hızını ortalama olarak saniyede en çok MBs mebibayta indirir.</summary>
public sealed class HizSiniri(int MBs)
{
    private readonly double _baytSaniye = MBs * 1024.0 * 1024.0;
    private readonly Stopwatch _saat = Stopwatch.StartNew();
    private long _toplam;

    /// <summary>Aktarılan baytı sayar; hız sınırın üstündeyse aradaki süre kadar bekler.</summary>
    public void Bekle(long bayt, CancellationToken iptal)
    {
        var bekle = TimeSpan.FromSeconds(Interlocked.Add(ref _toplam, bayt) / _baytSaniye) - _saat.Elapsed;
        if (bekle > TimeSpan.Zero) iptal.WaitHandle.WaitOne(bekle);
    }
}
