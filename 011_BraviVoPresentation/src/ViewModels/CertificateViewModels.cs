using System.Globalization;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Core.Calculations;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// A filter chip over the register (UI_PLAN.md section 12.1). Selecting one
/// narrows the list to that status; selecting it again lifts the filter.
/// </summary>
public sealed class StatusChipViewModel
{
    public StatusChipViewModel(RegisterStatus status, StatusInfo info, int count, bool isSelected, ICommand toggle)
    {
        Status = status;
        Info = info;
        Count = count;
        IsSelected = isSelected;
        ToggleCommand = toggle;
    }

    public RegisterStatus Status { get; }

    public StatusInfo Info { get; }

    public int Count { get; }

    public string CountText => Count.ToString(CultureInfo.InvariantCulture);

    public bool IsSelected { get; }

    public ICommand ToggleCommand { get; }

    public string AutomationName => $"{Info.Label}: {Count} kayıt" + (IsSelected ? ", süzgeç seçili" : ", süzmek için seçin");
}

/// <summary>
/// One row of the register (UI_PLAN.md section 12.1): client, holder, kind,
/// provider, the dates that matter, and where the renewal stands.
///
/// Everything shown is derived here. The row does not hold a second copy of
/// anything it was built from, so it cannot disagree with the record.
/// </summary>
public sealed class CertificateRowViewModel
{
    private readonly RegisterThresholds _thresholds;

    public CertificateRowViewModel(
        RegisterRecord record,
        DateOnly today,
        RegisterThresholds thresholds,
        ICommand open,
        ICommand edit,
        ICommand delete)
    {
        _thresholds = thresholds;
        Record = record;
        // Days left is fixed when the row is built, against the day passed in; a row kept across
        // midnight keeps the old count until it is rebuilt.
        DaysLeft = RegisterRules.DaysLeft(record.ValidUntil, today);
        OpenCommand = open;
        EditCommand = edit;
        DeleteCommand = delete;
    }

    public RegisterRecord Record { get; }

    public string FirmName => Record.FirmName;

    public string? HolderName => Record.HolderName;

    /// <summary>
    /// The holder goes under the firm only when there is one.
    /// </summary>
    public bool HasHolderName => Record.HolderName is not null;

    /// <summary>
    /// A record with no client any more (its client was deleted): the row
    /// keeps the name it carried, and says so beneath it.
    /// </summary>
    public bool IsFirmUnassigned => !Record.IsFirmAssigned;

    /// <summary>
    /// Whether a tax identifier is held at all - in the clear, or as a
    /// token. The line beneath the firm reads it as stored.
    /// </summary>
    public bool HasVkn => Record.FirmVkn is not null || Record.FirmVknHash is not null;

    /// <summary>
    /// The identifier, in words: eleven digits are a T.C. kimlik no, so a row
    /// says so; any other length reads as a VKN. One held only as a token is
    /// said to be recorded.
    /// </summary>
    public string VknNote =>
        Record.FirmVkn is { } vkn
            ? (vkn.Length == 11 ? "T.C. kimlik no " : "VKN ") + vkn
            : HasVkn
                ? "VKN kayıtlı"
                : "";

    /// <summary>
    /// The holder's T.C. kimlik no, masked for display (section 15.9) - the
    /// full number is never put on a row. Shown without the T.C. prefix: it
    /// sits beside the holder, on the same line.
    /// </summary>
    public string MaskedTckn => IdentityNumbers.Mask(Record.HolderTckn);

    public bool HasTckn => Record.HolderTckn is not null;

    /// <summary>
    /// The holder line: name and masked number joined by a separator, omitting
    /// whichever part is missing, so no row wears a dash where the data has
    /// none.
    /// </summary>
    public string HolderLine =>
        string.Join(" · ", new[] { Record.HolderName, MaskedTckn }.Where(v => !string.IsNullOrEmpty(v)));

    public bool HasHolderLine => HolderLine.Length > 0;

    public bool HasEmail => Record.ContactEmail is not null;

    public bool HasPhone => Record.ContactPhone is not null;

    public bool HasContact => HasEmail || HasPhone;

    /// <summary>
    /// Which contact details are held, in one short phrase.
    /// </summary>
    public string ContactIndicator => HasEmail && HasPhone
        ? "E-posta ve telefon kayıtlı"
        : HasEmail ? "E-posta kayıtlı" : HasPhone ? "Telefon kayıtlı" : "";

    public string KindLabel => CertificateTexts.KindLabel(Record.Kind);

    /// <summary>
    /// The provider's name (UI_PLAN.md section 12.1), or a dash when none is
    /// known.
    /// </summary>
    public string ProviderName => RegisterProviders.DisplayName(Record.Kind, Record.ProviderCode) ?? "—";

    public string UntilText => CertificateTexts.Date(Record.ValidUntil);

    public int DaysLeft { get; }

    public string DaysLeftText => CertificateTexts.DaysLeftText(DaysLeft);

    /// <summary>
    /// The renewal's standing (section 12.3). Computed on read, from the same
    /// thresholds the list counts with - never stored (section 12.4).
    /// </summary>
    public RegisterStatus StatusValue => RegisterRules.Status(DaysLeft, _thresholds);

    /// <summary>
    /// A record that is no longer active (section 12.3) carries no standing of
    /// its own: the row shows it as renewed instead.
    /// </summary>
    public StatusInfo Status => Record.IsActive
        ? CertificateTexts.Status(StatusValue, _thresholds)
        : new StatusInfo(StatusTone.Neutral, "Yenilendi", "onay");

    public StatusTone Tone => Status.Tone;

    public string OwnerText => Record.Owner ?? "";

    public string StepText => CertificateTexts.StepName(Record.RenewalStep);

    /// <summary>
    /// Whether anyone is recorded against the renewal. "Belirtilmedi" reads as
    /// an absence, so a row with no owner wears no line at all.
    /// </summary>
    public bool HasOwner => Record.Owner is not null;

    /// <summary>
    /// Whether the renewal has begun at all. "Adım 0" would read as a stage,
    /// when it means nothing is being done about it.
    /// </summary>
    public bool HasStep => Record.RenewalStep > 0;

    public ICommand OpenCommand { get; }

    public ICommand EditCommand { get; }

    public ICommand DeleteCommand { get; }

    /// <summary>
    /// The holder and step are added only when present, so a screen reader hears no empty brackets
    /// or step zero.
    /// </summary>
    public string AutomationName =>
        $"{FirmName}" +
        (HasHolderName ? $" ({HolderName})" : "") +
        $", {KindLabel}, {ProviderName}, bitiş {UntilText}, {DaysLeftText}, {Status.Label}" +
        (HasStep ? $", {StepText}" : "");

    public string OpenName => $"{FirmName} {KindLabel}: yenileme adımları";

    public string EditName => $"{FirmName} {KindLabel}: düzenle";

    public string DeleteName => $"{FirmName} {KindLabel}: sil";
}

/// <summary>
/// One step of a renewal, ordered (UI_PLAN.md section 12.3).
/// </summary>
public sealed class RenewalStepViewModel
{
    public RenewalStepViewModel(int number, string name, bool isDone, bool isCurrent)
    {
        Number = number.ToString(CultureInfo.InvariantCulture);
        Name = name;
        IsDone = isDone;
        IsCurrent = isCurrent;
    }

    public string Number { get; }

    public string Name { get; }

    public bool IsDone { get; }

    public bool IsCurrent { get; }

    public string AutomationName =>
        "Adım " + Number + ": " + Name +
        (IsDone ? ", tamamlandı" : IsCurrent ? ", sıradaki" : "");
}

/// <summary>
/// One field of the contract, and the column it has been given (UI_PLAN.md
/// section 12.2). The guesses arrive filled in, and the operator is choosing
/// among real columns.
/// </summary>
public sealed class ImportMappingViewModel : ObservableObject
{
    private ChoiceOption _selected;

    public ImportMappingViewModel(ImportField field, IReadOnlyList<ChoiceOption> options, int? column)
    {
        Field = field;
        Options = options;
        // Entry 0 is "no column", so file column c sits at c + 1. A missing guess, or one past the
        // end of the list, falls back to no column; e.g. column 2 with four options picks the
        // fourth entry.
        _selected = options[column is { } c && c + 1 < options.Count ? c + 1 : 0];
    }

    public ImportField Field { get; }

    public string Label => CertificateTexts.ImportFieldLabel(Field);

    public bool IsRequired => RegisterImport.Required.Contains(Field);

    /// <summary>
    /// No column, then the file's own columns.
    /// </summary>
    public IReadOnlyList<ChoiceOption> Options { get; }

    /// <summary>
    /// The chosen entry; a null handed back by the control is ignored.
    /// </summary>
    public ChoiceOption Selected
    {
        get => _selected;
        set
        {
            // A list control can hand back null while its items are replaced, which would
            // otherwise lose the mapping.
            if (value is not null)
            {
                SetProperty(ref _selected, value);
            }
        }
    }

    /// <summary>
    /// The column this field reads, by position in the file - <c>null</c>
    /// where it is not given.
    /// </summary>
    public int? Column =>
        int.TryParse(Selected.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var column)
            ? column
            : null;

    /// <summary>
    /// The label may end in a required marker; trimming spaces and asterisks keeps the marker out
    /// of the spoken name.
    /// </summary>
    public string AutomationName => Label.TrimEnd(' ', '*') + " sütunu";
}

/// <summary>
/// One row of the preview (UI_PLAN.md section 12.2 - every row is reported).
/// </summary>
public sealed class ImportRowViewModel
{
    private readonly ImportRow _row;

    public ImportRowViewModel(ImportRow row)
    {
        _row = row;
    }

    public string Line => _row.Line.ToString(CultureInfo.InvariantCulture);

    public StatusInfo Status => CertificateTexts.RowStatus(_row.State);

    /// <summary>
    /// The firm's name - "" when it could not be read, which the Status and
    /// Reason already say.
    /// </summary>
    public string Firm => _row.Draft?.FirmName ?? "";

    /// <summary>
    /// "{kind name} · {expiry date}", or "" when the row could not be read.
    /// </summary>
    public string Detail => _row.Draft is { } d
        ? CertificateTexts.KindLabel(d.Kind) + " · " + CertificateTexts.Date(d.ValidUntil)
        : "";

    public string Reason => _row.Reason;

    /// <summary>
    /// Firm and Detail are empty for a row that could not be read, so it is announced by its line,
    /// status and reason alone.
    /// </summary>
    public string AutomationName => $"Satır {Line}: {Status.Label}. {Firm} {Detail}. {Reason}";
}
