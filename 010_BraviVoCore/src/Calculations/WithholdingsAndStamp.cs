namespace BraviVo.Core.Calculations;

/// <summary>
/// A VAT-withholding rule: its code, label, the withheld fraction and the buyers it applies to.
/// </summary>
public sealed record VatWithholdingRule(
    string Code, string Label, int Numerator, int Denominator, string Buyers)
{
    /// <summary>The fraction as it is set.</summary>
    public string Ratio => $"{Numerator}/{Denominator}";
}

/// <summary>
/// A named withholding rate.
/// </summary>
public sealed record WithholdingRate(string Key, string Label, decimal Rate);

/// <summary>
/// A percentage used to work out a stamp-paper duty.
/// </summary>
public sealed record StampPaper(string Key, string Label, decimal Rate);

/// <summary>
/// A flat stamp-paper duty with no proportion to it.
/// </summary>
public sealed record FixedStamp(string Label, decimal Amount);
