namespace BraviVo.Core;

/// <summary>Bir doğrulama kararının sonucu: kabul ya da ret, kodu ve ayrıntısı.</summary>
public sealed record PluginDecision(bool Ok, string Code, string? Detail)
{
    /// <summary>
    /// An accepted decision never carries a detail text.
    /// </summary>
    public static PluginDecision Allow(string code) => new(true, code, null);

    /// <summary>
    /// Refusals always carry a code; the detail is optional.
    /// </summary>
    public static PluginDecision Refuse(string code, string? detail = null) => new(false, code, detail);
}
