/*
 * Compares a left and a right file of one in-memory file system under fixed roots by decoding both
 * as UTF-8 and comparing the strings, reporting Okunamadi when either path is missing or is a
 * folder.
 */
namespace BraviVo.Esitleme;

/// <summary>Bellek-içi dosya sistemi için tam içerik karşılaştırması.</summary>
public sealed class BellekIciIcerikKarsilastirici : IIcerikKarsilastirici
{
    private readonly BellekIciDosyaSistemi _fs;
    private readonly string _solKok, _sagKok;
    public BellekIciIcerikKarsilastirici(BellekIciDosyaSistemi fs, string solKok, string sagKok)
    { _fs = fs; _solKok = solKok; _sagKok = sagKok; }

    public Task<IcerikSonucu> KarsilastirAsync(string solYol, string sagYol, CancellationToken iptal)
    {
        // An unknown root makes Icerik throw DirectoryNotFoundException.
        iptal.ThrowIfCancellationRequested();
        var solIc = _fs.Icerik(_solKok, solYol);
        var sagIc = _fs.Icerik(_sagKok, sagYol);
        if (solIc is null || sagIc is null) return Task.FromResult(IcerikSonucu.Okunamadi);
        return Task.FromResult(solIc == sagIc ? IcerikSonucu.Esit : IcerikSonucu.Farkli);
    }
}
