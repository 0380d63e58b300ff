/*
 * Holds the data for version-area bookkeeping. Each record ties a task pair to its version root
 * and retention days and keeps the counts and error of its last cleanup. The list is a mutable
 * document, and SurumTemizlikSonucu reports one cleanup.
 */
namespace BraviVo.Esitleme.Depo;

/// <summary>Bir görev çiftinin sürüm alanı ve son temizliğinin sonucu.</summary>
public sealed record SurumAlaniKaydi
{
    public Guid GorevId { get; init; }
    public Guid CiftId { get; init; }
    public string Kok { get; init; } = "";
    public int SaklamaGun { get; init; }
    public DateTimeOffset? SonTemizlik { get; init; }
    public int SonSilinen { get; init; }
    public int SonSaklanan { get; init; }
    public string? SonHata { get; init; }
}

public sealed class SurumAlanlariVerisi
{
    public List<SurumAlaniKaydi> Alanlar { get; set; } = [];
}

public sealed record SurumTemizlikSonucu(Guid GorevId, Guid CiftId, int Silinen, int Saklanan, string? Hata);
