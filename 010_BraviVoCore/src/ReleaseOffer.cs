namespace BraviVo.Core;

/// <summary>Yayın bildiriminin sunduğu sürüm.</summary>
public sealed record ReleaseOffer(string Version, string Notes, long? Size);
