using System.Security.Cryptography;

namespace BraviVo.Esitleme.Windows;

/// <summary>
/// Doğrulamada iki kökteki aynı dosyanın içeriğini SHA-256 özetiyle karşılaştırır. Dosyalar kök
/// zincirleri üzerinden, bağlantı izlenmeden açılır; okunamayan dosya Okunamadi olur.
/// </summary>
public sealed class WindowsIcerikKarsilastirici(string solKok, string sagKok, int tampon, Action? nabiz)
    : IIcerikKarsilastirici, IDisposable
{
    private const uint GenericRead = 0x8000_0000, Synchronize = 0x0010_0000, ShareRead = 1;

    private readonly KlasorZinciri _sol = KlasorZinciri.Ac(solKok);
    private readonly KlasorZinciri _sag = KlasorZinciri.Ac(sagKok);

    public async Task<IcerikSonucu> KarsilastirAsync(string solYol, string sagYol, CancellationToken iptal)
    {
        try
        {
            var sol = await Ozet(_sol, solYol, iptal).ConfigureAwait(false);
            var sag = await Ozet(_sag, sagYol, iptal).ConfigureAwait(false);
            return sol.AsSpan().SequenceEqual(sag) ? IcerikSonucu.Esit : IcerikSonucu.Farkli;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or EsitlemeHatasi)
        {
            return IcerikSonucu.Okunamadi;
        }
    }

    private async Task<byte[]> Ozet(KlasorZinciri z, string yol, CancellationToken iptal)
    {
        using var h = WindowsDosyaSistemi.DosyaAc(z, yol, GenericRead | Synchronize, ShareRead, false, false, false);
        using var akis = new FileStream(h, FileAccess.Read, 0);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var parca = new byte[tampon];
        int okunan;
        while ((okunan = await akis.ReadAsync(parca, iptal).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(parca, 0, okunan);
            nabiz?.Invoke();
        }
        return sha.GetHashAndReset();
    }

    public void Dispose() { _sol.Dispose(); _sag.Dispose(); }
}
