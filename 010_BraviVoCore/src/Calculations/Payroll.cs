namespace BraviVo.Core.Calculations;

/// <summary>Family status for the payroll allowance.</summary>
public sealed record AgiFamily(bool Married, bool SpouseWorks, int Children)
{
    /// <summary>
    /// A shared default for an unmarried person without children.
    /// </summary>
    public static AgiFamily Single { get; } = new(false, false, 0);
}

/// <summary>
/// Payroll run options.
/// </summary>
public sealed record PayrollOptions(string Incentive, AgiFamily? Family = null);
