using Microsoft.Win32;

namespace BraviVo.Esitleme.Windows;

/// <param name="YabanciKayit">Pusula'nın adlandırma deseniyle kaydedilmiş ama bu kurulumun listesinde olmayan görev sayısı.</param>
public sealed record UyumSonucu(
    IReadOnlyList<Guid> Olusturulan,
    IReadOnlyList<Guid> Onarilan,
    IReadOnlyList<Guid> Silinen,
    IReadOnlyList<Guid> Degismeyen,
    IReadOnlyList<(Guid? Id, string Neden)> Hatalar,
    int YabanciKayit)
{
    /// <summary>
    /// A creation alone does not count as a repair; only repaired or removed tasks do.
    /// </summary>
    public bool OnarimYapildi => Onarilan.Count > 0 || Silinen.Count > 0;
    /// <summary>
    /// Removed and failed jobs are not counted as registered.
    /// </summary>
    public int Kayitli => Olusturulan.Count + Onarilan.Count + Degismeyen.Count;
}
