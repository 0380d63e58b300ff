/*
 * Converts the RegisterKind and RegisterSource enums to the lowercase code strings kept in the
 * database columns, and converts those strings back.
 */
namespace BraviVo.Core;

/// <summary>
/// API &lt;-> veritabanı code kolonu eşlemesi. Sözlükler DDL'de de CHECK
/// kısıtlarıyla korunur; enum eklenince hem buraya hem DDL'e ekle.
/// </summary>
public static class RegisterCodes
{
    /// <summary>
    /// Any enum value without an arm throws ArgumentOutOfRangeException, such as an integer cast to
    /// RegisterKind.
    /// </summary>
    public static string Kind(RegisterKind kind) => kind switch
    {
        RegisterKind.Nes => "nes",
        RegisterKind.MaliMuhur => "mali_muhur",
        RegisterKind.Kep => "kep",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Matching is exact and case-sensitive, so "Nes" or " nes" returns null instead of throwing,
    /// and callers must handle null.
    /// </summary>
    public static RegisterKind? ParseKind(string code) => code switch
    {
        "nes" => RegisterKind.Nes,
        "mali_muhur" => RegisterKind.MaliMuhur,
        "kep" => RegisterKind.Kep,
        _ => null,
    };

    public static string Source(RegisterSource source) => source switch
    {
        RegisterSource.Card => "card",
        RegisterSource.Manual => "manual",
        RegisterSource.Excel => "excel",
        _ => throw new ArgumentOutOfRangeException(nameof(source)),
    };

    /// <summary>
    /// As with ParseKind, an unknown source code returns null.
    /// </summary>
    public static RegisterSource? ParseSource(string code) => code switch
    {
        "card" => RegisterSource.Card,
        "manual" => RegisterSource.Manual,
        "excel" => RegisterSource.Excel,
        _ => null,
    };
}
