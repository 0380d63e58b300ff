/*
 * Runs a plan's content comparisons one at a time. It starts from the plan's own issues and adds
 * one issue for each pair that differs or cannot be read. If cancellation is seen before an item,
 * or the comparer throws for it, the partial count is returned with Iptal set.
 */
namespace BraviVo.Esitleme;

public sealed record DogrulamaSonucu(int Eslesen, IReadOnlyList<DogrulamaSorunu> Sorunlar, bool Iptal)
{
    /// <summary>
    /// Issues carried over from the plan also make the result not clean.
    /// </summary>
    public bool Temiz => !Iptal && Sorunlar.Count == 0;
}

public static class Dogrulayici
{
    public static async Task<DogrulamaSonucu> CalistirAsync(
        DogrulamaPlani plan, IIcerikKarsilastirici karsilastirici,
        IProgress<int>? ilerleme = null, CancellationToken iptal = default)
    {
        var sorunlar = new List<DogrulamaSorunu>(plan.Sorunlar);
        int eslesen = 0;
        int done = 0;
        foreach (var o in plan.Ogeler)
        {
            if (iptal.IsCancellationRequested)
                return new DogrulamaSonucu(eslesen, sorunlar, true);
            IcerikSonucu sonuc;
            try { sonuc = await karsilastirici.KarsilastirAsync(o.SolYol, o.SagYol, iptal).ConfigureAwait(false); }
            catch (OperationCanceledException) { return new DogrulamaSonucu(eslesen, sorunlar, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { sonuc = IcerikSonucu.Okunamadi; }
            switch (sonuc)
            {
                case IcerikSonucu.Esit: eslesen++; break;
                case IcerikSonucu.Farkli: sorunlar.Add(new DogrulamaSorunu(o.SolYol, "ESIT_DOGRULAMA_FARKLI")); break;
                // Every result other than Esit or Farkli is reported as unreadable.
                default: sorunlar.Add(new DogrulamaSorunu(o.SolYol, "ESIT_DOGRULAMA_OKUNAMADI")); break;
            }
            // Progress reports the number of items finished so far: 1 after the first, and so on.
            ilerleme?.Report(++done);
        }
        return new DogrulamaSonucu(eslesen, sorunlar, false);
    }
}
