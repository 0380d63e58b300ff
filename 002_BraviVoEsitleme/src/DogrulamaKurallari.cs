namespace BraviVo.Esitleme;

/// <summary>Kopyalanmis bir dosya icin dogrulama girdisi.</summary>
public sealed record DogrulamaOgesi(string SolYol, string SagYol, long Boyut);

/// <summary>Dogrulama sorunu; istege bagli olarak ilgili taraf da yazilir.</summary>
public sealed record DogrulamaSorunu(string Yol, string Kod, Taraf? Taraf = null);
