namespace BraviVo.Esitleme.Depo;

/// <summary>Bir çift için verilen yurt dışı aktarım onayı: zamanı, onay metninin sürümü,
/// hizmet ve hedef.</summary>
public sealed record YurtDisiOnayi(Guid CiftId, DateTimeOffset An, string MetinSurumu,
    string Hizmet, string Hedef);
