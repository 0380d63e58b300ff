using BraviVo.Core.Calculations;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// A date field on the calculators (UI_PLAN.md sections 6.3, 7.2, 17.3).
///
/// It keeps the user's own text and reads it into a date. The text is never
/// rewritten beneath them, so what they type is what they see.
/// </summary>
public sealed class DateFieldViewModel : ObservableObject
{
    /// <summary>
    /// As long as "25.06.2026" (section 8.5): the longest a typed date may be
    /// before it is not one.
    /// </summary>
    public const int MaxLength = 10;

    private string _text = "";
    private bool _isValid = true;

    public DateFieldViewModel(string label)
    {
        Label = label;
    }

    public string Label { get; }

    /// <summary>
    /// The date, or <c>null</c> when the text holds none. Empty is valid: a
    /// blank box is "not given", which each calculator already knows how to
    /// read.
    /// </summary>
    public DateOnly? Value { get; private set; }

    public bool IsValid
    {
        get => _isValid;
        private set => SetProperty(ref _isValid, value);
    }

    /// <summary>
    /// Raised when the user changes the text, so the page can carry the date
    /// into the calculators below. A typed date is never refilled while it is
    /// being typed.
    /// </summary>
    public event Action<DateFieldViewModel>? Edited;

    public string Text
    {
        get => _text;
        set
        {
            // Same capping as the amount field: a null becomes empty, and anything past 10
            // characters is cut.
            var capped = value ?? "";
            if (capped.Length > MaxLength)
            {
                capped = capped[..MaxLength];
            }

            // No change means no reread and no Edited event.
            if (!SetProperty(ref _text, capped))
            {
                return;
            }

            Read();

            Edited?.Invoke(this);
        }
    }

    /// <summary>
    /// Carries a date in from the page - a register's expiry - rather than
    /// reading one the user typed.
    /// </summary>
    public void Fill(DateOnly? value)
    {
        // Writing the backing field skips the setter, so carrying a date in never raises Edited
        // and never pushes it back to the page.
        _text = value is { } date ? Dates.Format(date) : "";
        OnPropertyChanged(nameof(Text));
        Read();
    }

    private void Read()
    {
        // Blank or whitespace-only text is valid and means no date, so an untouched box is not
        // flagged as an error.
        if (_text.Trim().Length == 0)
        {
            Value = null;
            IsValid = true;
            return;
        }

        IsValid = Dates.TryParse(_text, out var date);
        // An unreadable date gives null, the same Value as a blank box; only IsValid tells the two
        // apart.
        Value = IsValid ? date : null;
    }
}
