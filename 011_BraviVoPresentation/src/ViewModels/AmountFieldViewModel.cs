using BraviVo.Core.Calculations;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// A money field on the calculators (UI_PLAN.md sections 6.3, 8.5, 17.3).
///
/// It keeps the user's own text and reads it into a number for the calculator.
/// The text is never rewritten beneath them - a field that reformats while it
/// is being edited moves the insertion point - so what they type is what they
/// see, and <see cref="Amounts.Format"/> turns it into the tidy form a rate
/// boundary needs. The value is decimal because these amounts are money.
/// </summary>
public sealed class AmountFieldViewModel : ObservableObject
{
    /// <summary>
    /// The longest an amount may be typed (UI_PLAN.md section 8.5).
    /// </summary>
    public const int MaxLength = 20;

    private string _text = "";
    private bool _isAuto = true;
    private bool _isValid = true;

    public AmountFieldViewModel(string label)
    {
        Label = label;
    }

    public string Label { get; }

    /// <summary>
    /// The amount, or zero when the text holds none.
    /// </summary>
    public decimal Value { get; private set; }

    /// <summary>
    /// Whether the text is an amount at all.
    /// </summary>
    public bool IsValid
    {
        get => _isValid;
        private set => SetProperty(ref _isValid, value);
    }

    /// <summary>
    /// Whether the amount was carried in from the page rather than typed here.
    /// A field the user has taken over keeps its value across a refresh.
    /// </summary>
    public bool IsAuto
    {
        get => _isAuto;
        private set => SetProperty(ref _isAuto, value);
    }

    /// <summary>
    /// Raised when the user changes the text, so the page can recalculate.
    /// A typed amount is never refilled while it is being typed.
    /// </summary>
    public event Action<AmountFieldViewModel>? Edited;

    public string Text
    {
        get => _text;
        set
        {
            // A null from the binding becomes empty text; input past 20 characters is cut, not
            // refused, e.g. a 25-character paste keeps its first 20.
            var capped = value ?? "";
            if (capped.Length > MaxLength)
            {
                capped = capped[..MaxLength];
            }

            // An unchanged value stops here, so re-setting the same text neither clears IsAuto nor
            // raises Edited.
            if (!SetProperty(ref _text, capped))
            {
                return;
            }

            Read();
            // Any actual edit, even one back to the carried value, marks the field as the user's
            // own.
            IsAuto = false;
            Edited?.Invoke(this);
        }
    }

    /// <summary>
    /// Carries an amount in from the page - a register's price - rather than
    /// reading one the user typed.
    /// </summary>
    public void Fill(decimal value, bool auto)
    {
        // Zero is shown as a blank box, not "0"; writing the field directly skips the Text setter,
        // so Fill raises no Edited and does not clear IsAuto on its own.
        _text = value == 0 ? "" : Amounts.Format(value);
        OnPropertyChanged(nameof(Text));
        Read();
        IsAuto = auto;
    }

    private void Read()
    {
        IsValid = Amounts.TryParse(_text, out var value);
        // Invalid text reads as zero, so a calculator sees an amount even while IsValid is false.
        Value = IsValid ? value : 0;
    }
}
