using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// A form calculator that reads date and amount fields, adding a note for every field that cannot be read.
/// </summary>
public abstract class DatedFormCalculator : FormCalculator
{
    /// <summary>
    /// An invalid date adds a note named after the field and returns null, so the caller can read
    /// every field and report all faults at once.
    /// </summary>
    protected static DateOnly? DateOrNote(DateInputViewModel input, List<string> notes)
    {
        if (!input.IsValid)
        {
            notes.Add(CalculationTexts.InvalidDate(input.Label));
            return null;
        }
        return input.Value;
    }

    /// <summary>An empty or zero amount reads as no amount.</summary>
    protected static decimal? AmountOrNote(AmountInputViewModel input, List<string> notes)
    {
        if (!input.IsValid)
        {
            notes.Add(CalculationTexts.InvalidField(input.Label));
            return null;
        }
        if (!input.IsEmpty && input.Value != 0m)
        {
            return input.Value;
        }
        return null;
    }

    protected static string Rate(decimal fraction) => "%" + CalculationTexts.Percent(fraction);
}
