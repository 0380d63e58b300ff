namespace BraviVo.Core.Spreadsheet;

/// <summary>
/// Result of reading one spreadsheet sheet as a rectangular table.
/// </summary>
public sealed record TableReadResult(IReadOnlyList<IReadOnlyList<string>> Rows, string? Code)
{
    /// <summary>True when the read succeeded; <see cref="Code"/> is null in that case.</summary>
    public bool Ok => Code is null;

    /// <summary>
    /// Failure carries an empty row list, never null, so callers can read Rows without checking Ok
    /// first.
    /// </summary>
    public static TableReadResult Fail(string code) =>
        new(Array.Empty<IReadOnlyList<string>>(), code);
}
