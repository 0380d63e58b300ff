namespace BraviVo.Esitleme.Depo;

/// <summary>Kısmi başarıyı hata saymak yerine sayıyla bildirir.</summary>
public sealed record KaldirmaSonucu(bool KayitSilindi, int Kalan);
