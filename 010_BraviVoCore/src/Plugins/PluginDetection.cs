/*
 * Defines string codes and small records for a plugin import: five status codes, a record of an
 * import's answer, stage, validity and source kind with its named stage values, and a progress
 * record holding a stage name and a fraction.
 */
namespace BraviVo.Core.Plugins;

public static class PluginImportCodes
{
    public const string Pending = "GOC_BEKLIYOR";
    public const string Deferred = "GOC_ERTELENDI";
    public const string CopyFailed = "GOC_KOPYALANAMADI";
    public const string Unverified = "GOC_DOGRULANAMADI";
    public const string Declined = "GOC_VAZGECILDI";

    /// <summary>
    /// Holds all five codes in one fixed order.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Pending, Deferred, CopyFailed, Unverified, Declined];
}

public sealed record PluginImportState(
    string? Answer = null,
    string? Stage = null,
    bool Invalid = false,
    string? SourceKind = null)
{
    /// <summary>
    /// A shared default whose properties are all null or false.
    /// </summary>
    public static readonly PluginImportState None = new();

    public const string Copy = "kopyala";
    public const string Empty = "bos";
    public const string Verifying = "dogrulama-bekliyor";
    public const string Done = "tamam";
    public const string Rejected = "red";
}

public sealed record PluginPrepareProgress(string Stage, double Fraction = 0)
{
    public const string Finding = "arama";
    public const string Copying = "kopya";
    public const string Verifying = "dogrulama";
    public const string Secrets = "gizli";
    public const string Moving = "tasima";
}
