namespace BraviVo.Esitleme;

/// <summary>
/// Kodlu eşitleme hatası. Kod, EsitKodlari'ndaki değerlerden biridir.
/// </summary>
public sealed class EsitlemeHatasi(string kod) : Exception(kod)
{
    /// <summary>
    /// Carried separately from Message so callers can map it back through EsitKodlari.Aciklama.
    /// </summary>
    public string Kod { get; } = kod;
}
