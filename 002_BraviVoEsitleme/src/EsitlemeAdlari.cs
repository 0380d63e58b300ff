/*
 * Shared name constants: named objects in the Windows "Local\" namespace, per-task names built
 * from a task GUID, and the worker's folder and program name.
 */
namespace BraviVo.Esitleme;

public static class EsitlemeAdlari
{
    public const string Kuyruk = @"Local\BraviVo.Esitleme.Kuyruk";
    public const string Dur = @"Local\BraviVo.Esitleme.Dur";

    private const string GorevSecimi = @"Local\BraviVo.Esitleme.Gorev.";
    private const string IptalSecimi = @"Local\BraviVo.Esitleme.Iptal.";
    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits without hyphens.
    /// </summary>
    public static string Gorev(Guid gorevId) => $"{GorevSecimi}{gorevId:N}";
    public static string Iptal(Guid gorevId) => $"{IptalSecimi}{gorevId:N}";

    public const string IsciKlasoru = "esitleme";
    public const string IsciProgrami = "BraviVo.EsitlemeIscisi.exe";
}
