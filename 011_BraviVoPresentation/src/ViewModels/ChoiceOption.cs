namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// One entry of a choice list - a mapping field's column, for now.
///
/// The entry carries its own label, so the control is one generic list
/// instead of one per field, and its key carries the choice back out.
/// </summary>
public sealed record ChoiceOption(string Key, string Label)
{
    // The label, so a list that names its entries shows what they are.
    public override string ToString() => Label;
}
