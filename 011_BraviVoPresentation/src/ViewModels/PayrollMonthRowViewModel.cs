/*
 * One month row of the payroll table. The row keeps its 1-based month number and its gross-wage
 * input field, and Show replaces the formatted result cells after each calculation, falling back
 * to all-empty cells when there is no result. Cells is swapped as one immutable record, so
 * bindings get a single change notification for the whole set of columns.
 */
using BraviVo.Core.Calculations;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Ücret tablosunun bir satırındaki hesaplanan hücreler, biçimlenmiş; Blank hepsi boş.</summary>
public sealed record PayrollCells(
    string EmployeeSgk,
    string EmployeeUnemployment,
    string IncomeTax,
    string StampDuty,
    string CumulativeTaxBase,
    string Net,
    string Agi,
    string IncomeTaxExemption,
    string StampDutyExemption,
    string TotalNet,
    string EmployerSgk,
    string EmployerUnemployment,
    string TotalCost)
{
    /// <summary>
    /// One shared instance is reused by every empty row; the record has no setters, so sharing it
    /// cannot carry edits from one row to another.
    /// </summary>
    public static PayrollCells Blank { get; } = new("", "", "", "", "", "", "", "", "", "", "", "", "");

    public static PayrollCells From(PayrollMonth m) => new(
        Amounts.Format(m.EmployeeSgk), Amounts.Format(m.EmployeeUnemployment), Amounts.Format(m.IncomeTax),
        Amounts.Format(m.StampDuty), Amounts.Format(m.CumulativeTaxBase), Amounts.Format(m.Net), Amounts.Format(m.Agi),
        Amounts.Format(m.IncomeTaxExemption), Amounts.Format(m.StampDutyExemption), Amounts.Format(m.TotalNet),
        Amounts.Format(m.EmployerSgk), Amounts.Format(m.EmployerUnemployment), Amounts.Format(m.TotalCost));
}

/// <summary>Ücret tablosunun bir ayı: yazılan brüt ücret ve hesaplanan hücreler.</summary>
public sealed class PayrollMonthRowViewModel(int month, AmountFieldViewModel gross) : ObservableObject
{
    public int Month { get; } = month;

    /// <summary>
    /// Month is 1-based, so month 1 reads Months[0]; a value outside the range of the Months list
    /// throws.
    /// </summary>
    public string MonthName => CalculationTexts.Months[Month - 1];

    public AmountFieldViewModel Gross { get; } = gross;

    public PayrollCells Cells { get; private set; } = PayrollCells.Blank;

    /// <summary>Hesap yoksa (null) hücreler boşalır.</summary>
    public void Show(PayrollMonth? result)
    {
        Cells = result is null ? PayrollCells.Blank : PayrollCells.From(result);
        // Cells has a private setter with no notification of its own, so this explicit call is
        // what makes bound cells refresh.
        OnPropertyChanged(nameof(Cells));
    }
}
