/*
 * Bundles the folder, clock and write wait time that every store is built with, so all stores work
 * from one shared context.
 */
namespace BraviVo.Esitleme.Depo;

/// <summary>Depoların paylaştığı klasör, saat ve yazma bekleme süresi.</summary>
public sealed record DepoBaglami(EsitlemeKlasoru Klasor, Func<DateTimeOffset> Saat,
    TimeSpan YazmaBekleme)
{
    /// <summary>
    /// A missing clock falls back to UTC now, and a missing wait falls back to
    /// DepoKilidi.YazmaBekleme.
    /// </summary>
    public static DepoBaglami Olustur(string pusulaVeriKoku, Func<DateTimeOffset>? saat = null,
        TimeSpan? yazmaBekleme = null)
        => new(new EsitlemeKlasoru(pusulaVeriKoku), saat ?? (() => DateTimeOffset.UtcNow),
            yazmaBekleme ?? DepoKilidi.YazmaBekleme);
}
