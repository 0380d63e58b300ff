/// <summary>PostgreSQL çalışma zamanı sonuç sözleşmeleri.</summary>
namespace BraviVo.Database;

/// <summary>Başarı veya kararlı hata kodu.</summary>
public sealed record PgResult(bool Ok, string Code, string? Detail = null)
{
    /// <summary>
    /// Shared instance for every successful call, so callers compare Ok rather than the code
    /// string.
    /// </summary>
    public static PgResult Success { get; } = new(true, "PG_OK");
}
