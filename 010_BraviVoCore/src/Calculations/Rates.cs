namespace BraviVo.Core.Calculations;

/// <summary>
/// Bir hesaplamanın dayandığı kaynak ve en son denetlendiği tarih.
/// </summary>
public sealed record CalculationSource(string Id, string Title, string Citation, string Url, DateOnly CheckedAt);

/// <summary>
/// A bracket holds an optional upper bound and a rate. Ordering and ranges are not enforced here.
/// </summary>
public sealed record TaxBracket(decimal? UpTo, decimal Rate);

/// <summary>Bir teşvik seçeneği: anahtar ve etiket.</summary>
public sealed record IncentiveOption(string Key, string Label);
