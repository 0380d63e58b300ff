using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;

namespace BraviVo.EsitlemeIscisi;

/// <summary>
/// Dosyadan okunan görevin şema denetimi: kimlikler boş ya da yinelenen olamaz, sayısal olarak
/// yazılmış tanımsız seçenekler ve aralık dışı eşikler kabul edilmez.
/// </summary>
public static class IsciDogrulama
{
    public static IEnumerable<string> Sema(GorevKaydi kayit)
    {
        var g = kayit.Gorev;
        bool gecersiz =
            g.Id == Guid.Empty
            || g.Ciftler.Any(c => c.Id == Guid.Empty || !Enum.IsDefined(c.Kip))
            || g.Ciftler.Select(c => c.Id).Distinct().Count() != g.Ciftler.Count
            || !Enum.IsDefined(g.Sablon) || !Enum.IsDefined(g.Cakisma) || !Enum.IsDefined(g.Bulut)
            || !Enum.IsDefined(g.Zamanlama.Tur)
            || kayit.BulutKarari is { } b && !Enum.IsDefined(b)
            || double.IsNaN(g.DegisimUyariOrani) || g.DegisimUyariOrani is < EsitlemeAyarlari.EnKucukOran or > 1.0
            || g.DegisimUyariEnAz < 1
            || g.Suzgec.EnBuyukBoyut is < 0;
        if (gecersiz) yield return "ESIT_DEPO_GOREV_GECERSIZ";
    }
}
