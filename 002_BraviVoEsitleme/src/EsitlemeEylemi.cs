namespace BraviVo.Esitleme;

/// <summary>
/// Planın tek bir işlemi.
/// </summary>
public sealed record EsitlemeEylemi
{
    public required EylemTuru Tur { get; init; }

    public Taraf Hedef { get; init; }

    /// <summary>
    /// Always the opposite side of Hedef; with Hedef left at its default, Kaynak is whichever side
    /// that default is not.
    /// </summary>
    public Taraf Kaynak => Hedef == Taraf.Sol ? Taraf.Sag : Taraf.Sol;

    /// <summary>Taraf içindeki yol.</summary>
    public string Yol { get; init; } = "";

    /// <summary>
    /// Optional paths; null where the step involves no second location.
    /// </summary>
    public string? HedefYol { get; init; }
    public string? EskiHedefYol { get; init; }

    public string? SurumYolu { get; init; }

    public long Boyut { get; init; }
    public DateTimeOffset SonYazma { get; init; }
    public string? Neden { get; init; }

    public bool BulutIndir { get; init; }

    /// <summary>
    /// Marks steps produced by conflict handling rather than ordinary copying.
    /// </summary>
    public bool CakismaAdimi { get; init; }

    /// <summary>Adımın içindeki evre: ad değiştir, klasör aç, iş, klasör temizle.</summary>
    internal int Faz => Tur switch
    {
        EylemTuru.AdDegistir => 0,
        EylemTuru.KlasorOlustur => 1,
        EylemTuru.KlasorSil => 3,
        _ => 2,
    };
}
