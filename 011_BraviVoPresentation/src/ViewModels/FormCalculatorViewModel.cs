/*
 * Models form-style calculators, with input view models for amounts, dates, choices and toggles
 * that raise Changed when edited, a FormInputs wrapper that looks inputs up by key, and an
 * abstract FormCalculator that builds the inputs and turns them into a FormResult.
 * FormCalculatorViewModel asks the calculator for its inputs and subscribes to every input's
 * Changed so that each reported edit calls Recalculate. Recalculate runs the calculator's Update
 * hook first, then Calculate, then raises change notifications for every result-derived property.
 * Clear resets the inputs before recalculating, and Export writes a spreadsheet only when the
 * result has lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Core.Calculations;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public abstract class FormInputViewModel : ObservableObject
{
    /// <summary>
    /// Inputs start visible; calculators can hide them later, for example from Update.
    /// </summary>
    private bool _isVisible = true;

    protected FormInputViewModel(string key, string label)
    {
        Key = key;
        Label = label;
    }

    public string Key { get; }
    public string Label { get; }
    public string Hint { get; init; }
    public bool HasHint => !string.IsNullOrEmpty(Hint);

    public bool IsVisible
    {
        get => _isVisible;
        set => SetProperty(ref _isVisible, value, nameof(IsVisible));
    }

    public abstract string DisplayValue { get; }

    /// <summary>
    /// FormCalculatorViewModel subscribes here, so raising this event triggers a full
    /// recalculation.
    /// </summary>
    public event Action<FormInputViewModel> Changed;

    protected void RaiseChanged() => Changed?.Invoke(this);

    public virtual void Clear()
    {
    }
}

public sealed class AmountInputViewModel : FormInputViewModel
{
    public const string Lira = "₺";

    public AmountInputViewModel(string key, string label, string unit = Lira) : base(key, label)
    {
        Unit = unit;
        Field = new AmountFieldViewModel(label);
        // Clear makes the same call, so clearing restores exactly the state built here.
        Field.Fill(0m, false);
        Field.Edited += _ => RaiseChanged();
    }

    public AmountFieldViewModel Field { get; }
    public string Unit { get; }
    /// <summary>
    /// Text made only of whitespace counts as empty.
    /// </summary>
    public bool IsEmpty => Field.Text.Trim().Length == 0;
    public bool IsValid => Field.IsValid;
    public decimal Value => Field.Value;

    /// <summary>
    /// Empty or invalid text shows nothing. A percent sign goes before the number, other non-lira
    /// units go after it with a space, and the format keeps up to three decimals without trailing
    /// zeros.
    /// </summary>
    public override string DisplayValue => IsEmpty || !IsValid
        ? ""
        : Unit switch
        {
            "%" => "%" + Value.ToString("0.###", Amounts.Turkish),
            Lira => Amounts.Money(Value),
            _ => Value.ToString("0.###", Amounts.Turkish) + " " + Unit,
        };

    public override void Clear() => Field.Fill(0m, false);
}

public sealed class DateInputViewModel : FormInputViewModel
{
    /// <summary>
    /// Kept so that Clear restores the starting date rather than blanking the field.
    /// </summary>
    private readonly DateOnly? _initial;

    public DateInputViewModel(string key, string label, DateOnly? initial = null) : base(key, label)
    {
        _initial = initial;
        Field = new DateFieldViewModel(label);
        Field.Fill(initial);
        Field.Edited += _ => RaiseChanged();
    }

    public DateFieldViewModel Field { get; }
    public bool IsEmpty => Field.Text.Trim().Length == 0;
    public bool IsValid => Field.IsValid;
    public DateOnly? Value => Field.Value;

    /// <summary>
    /// Uses Value without checking IsValid, so the text shown depends only on whether the field
    /// yields a date.
    /// </summary>
    public override string DisplayValue => Value is { } day ? Dates.Format(day) : "";

    public override void Clear() => Field.Fill(_initial);
}

public sealed record FormChoice(string Key, string Label, string Detail = null);

public sealed class ChoiceInputViewModel : FormInputViewModel
{
    private FormChoice _selected;

    public ChoiceInputViewModel(string key, string label, IReadOnlyList<FormChoice> options, string selectedKey = null)
        : base(key, label)
    {
        // Rejecting an empty list guarantees that options[0] exists, so Selected is never null.
        if (options.Count == 0)
        {
            throw new ArgumentException("FORM_CHOICES_EMPTY", nameof(options));
        }

        Options = options;
        // A null or unknown selectedKey falls back to the first option.
        _selected = options.FirstOrDefault(o => o.Key == selectedKey) ?? options[0];
    }

    public IReadOnlyList<FormChoice> Options { get; private set; }

    public FormChoice Selected
    {
        get => _selected;
        set
        {
            // Null values, values not present in Options, and values equal to the current one are
            // ignored. Because FormChoice is a record, an equal copy with the same fields counts
            // as present.
            if (value is null || !Options.Contains(value) || !SetProperty(ref _selected, value, nameof(Selected)))
            {
                return;
            }

            OnPropertyChanged(nameof(Detail));
            OnPropertyChanged(nameof(HasDetail));
            RaiseChanged();
        }
    }

    public string Detail => _selected.Detail;
    public bool HasDetail => !string.IsNullOrEmpty(Detail);

    public override string DisplayValue => _selected.Label;

    /// <summary>
    /// Sets _selected directly instead of through the setter, so Changed is not raised and
    /// Recalculate is not re-entered when an Update hook calls this.
    /// </summary>
    public void Replace(IReadOnlyList<FormChoice> options)
    {
        // SequenceEqual compares records by value, so passing an identical list skips every
        // notification.
        if (options.Count == 0 || options.SequenceEqual(Options))
        {
            return;
        }

        Options = options;
        // Keeps the current choice when its key still exists; otherwise it selects the first new
        // option.
        _selected = options.FirstOrDefault(o => o.Key == _selected.Key) ?? options[0];
        OnPropertyChanged(nameof(Options));
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(Detail));
        OnPropertyChanged(nameof(HasDetail));
    }
}

public sealed class ToggleInputViewModel : FormInputViewModel
{
    private bool _isChecked;

    public ToggleInputViewModel(string key, string label, bool isChecked) : base(key, label)
    {
        _isChecked = isChecked;
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            if (SetProperty(ref _isChecked, value, nameof(IsChecked)))
            {
                RaiseChanged();
            }
        }
    }

    public override string DisplayValue => _isChecked ? "Evet" : "Hayır";
}

public sealed class FormInputs
{
    public FormInputs(IReadOnlyList<FormInputViewModel> all)
    {
        All = all;
    }

    public IReadOnlyList<FormInputViewModel> All { get; }

    /// <summary>
    /// First throws when no input of type T has this key, so keys must match those produced by
    /// CreateInputs. With duplicate keys the earliest input wins.
    /// </summary>
    public T Get<T>(string key) where T : FormInputViewModel => All.OfType<T>().First(i => i.Key == key);

    public AmountInputViewModel Amount(string key) => Get<AmountInputViewModel>(key);

    public ChoiceInputViewModel Choice(string key) => Get<ChoiceInputViewModel>(key);

    /// <summary>
    /// Returns the option key, not its label.
    /// </summary>
    public string Selected(string key) => Choice(key).Selected.Key;

    public bool IsOn(string key) => Get<ToggleInputViewModel>(key).IsChecked;
}

public sealed record FormLine(string Label, string Text, decimal? Amount = null, bool Strong = false)
{
    /// <summary>
    /// Keeps the numeric amount next to its formatted text.
    /// </summary>
    public static FormLine Money(string label, decimal amount, bool strong = false) =>
        new(label, Amounts.Money(amount), amount, strong);
}

public sealed record FormResult(
    IReadOnlyList<FormLine> Lines,
    IReadOnlyList<string> Notes,
    IReadOnlyList<ParameterLine> Parameters,
    IReadOnlyList<string> Method,
    IReadOnlyList<string> SourceIds)
{
    /// <summary>
    /// Produces one note and no lines, so HasLines is false and Export does nothing.
    /// </summary>
    public static FormResult Unavailable(string note) =>
        new(Array.Empty<FormLine>(), new[] { note }, Array.Empty<ParameterLine>(), Array.Empty<string>(), Array.Empty<string>());
}

public abstract class FormCalculator
{
    public abstract string Key { get; }
    public abstract string Name { get; }
    public abstract string Description { get; }
    public abstract string Subtitle { get; }
    public abstract string Tab { get; }
    public abstract string Scope { get; }
    protected abstract string FileStem { get; }

    public abstract bool IsAvailable(CalculationCatalog catalog);

    public abstract IReadOnlyList<FormInputViewModel> CreateInputs(CalculationCatalog catalog, DateOnly today);

    public abstract FormResult Calculate(FormInputs inputs, CalculationCatalog catalog);

    /// <summary>
    /// Runs before every Calculate, letting a calculator adjust inputs, for example replacing
    /// choices or changing visibility, based on the current values.
    /// </summary>
    public virtual void Update(FormInputs inputs, CalculationCatalog catalog)
    {
    }

    public string FileName(DateOnly today) =>
        ExportFileName.Create(FileStem, "xlsx", null, false, today, null, null, null, null);

    /// <summary>
    /// Years are listed newest first, and the current year is selected when present, otherwise the
    /// newest. For years {2023, 2025, 2024} with currentYear 2026, the options are 2025, 2024, 2023
    /// and 2025 is selected. An empty sequence makes the constructor throw.
    /// </summary>
    protected static ChoiceInputViewModel YearInput(IEnumerable<int> years, int currentYear)
    {
        var values = years
            .OrderByDescending(y => y)
            .Select(y => y.ToString(CultureInfo.InvariantCulture))
            .ToArray();
        var current = currentYear.ToString(CultureInfo.InvariantCulture);
        return new ChoiceInputViewModel(
            "yil",
            "Yıl",
            values.Select(y => new FormChoice(y, y)).ToArray(),
            values.Contains(current) ? current : values.FirstOrDefault());
    }

    /// <summary>
    /// Depends on YearInput writing keys with the invariant culture, so parsing with the same
    /// culture round-trips.
    /// </summary>
    protected static int SelectedYear(FormInputs inputs) =>
        int.Parse(inputs.Selected("yil"), CultureInfo.InvariantCulture);
}

public sealed class FormCalculatorViewModel : PageViewModel
{
    private readonly FormCalculator _calculator;
    private readonly FormInputs _inputs;
    private bool _showMethod;

    public FormCalculatorViewModel(ShellViewModel shell, FormCalculator calculator) : base(shell, "calculations")
    {
        _calculator = calculator;
        // Inputs are created once per page, using the shell's catalog and date at construction
        // time.
        Inputs = calculator.CreateInputs(shell.Catalog.Calculations, shell.Today);
        _inputs = new FormInputs(Inputs);
        foreach (var input in Inputs)
        {
            // Any Changed event from any input recalculates the whole form.
            input.Changed += _ => Recalculate();
        }

        BackCommand = new RelayCommand(() => Shell.Navigate("calculations"), null);
        ExportCommand = new RelayCommand(Export, null);
        ClearCommand = new RelayCommand(Clear, null);
        ToggleMethodCommand = new RelayCommand(() => ShowMethod = !ShowMethod, null);
        // A placeholder that the Recalculate call below replaces straight away.
        Result = FormResult.Unavailable("");
        Recalculate();
    }

    public string Key => _calculator.Key;
    public override string Title => _calculator.Name;
    public override string Subtitle => _calculator.Subtitle;
    public override string BreadcrumbParent => "Hesaplamalar";
    public override ICommand BreadcrumbCommand => BackCommand;

    public ICommand BackCommand { get; }
    public ICommand ExportCommand { get; }
    public ICommand ClearCommand { get; }
    public ICommand ToggleMethodCommand { get; }

    public IReadOnlyList<FormInputViewModel> Inputs { get; }

    public string FileName(DateOnly day) => _calculator.FileName(day);

    /// <summary>
    /// True when any amount field holds non-whitespace text.
    /// </summary>
    public override bool HasTypedAmounts => Inputs.OfType<AmountInputViewModel>().Any(input => !input.IsEmpty);

    public FormResult Result { get; private set; }
    public IReadOnlyList<FormLine> Lines => Result.Lines;
    public bool HasLines => Lines.Count > 0;
    public bool HasNoLines => !HasLines;
    public string EmptyText => "Tutarı yazın; sonuç burada görünür.";
    public IReadOnlyList<string> Warnings => Result.Notes;
    public bool HasWarnings => Warnings.Count > 0;
    public string Scope => _calculator.Scope;

    public bool ShowMethod
    {
        get => _showMethod;
        set => SetProperty(ref _showMethod, value, nameof(ShowMethod));
    }

    public IReadOnlyList<string> MethodLines => Result.Method;
    public IReadOnlyList<ParameterLine> ParameterLines => Result.Parameters;

    /// <summary>
    /// Each source becomes its title plus a line joining its citation, its check date as
    /// dd.MM.yyyy, and its URL.
    /// </summary>
    public IReadOnlyList<ParameterLine> SourceLines => Sources
        .Select(s => new ParameterLine(
            s.Title,
            $"{s.Citation} · son kontrol {s.CheckedAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} · {s.Url}"))
        .ToArray();

    /// <summary>
    /// Resolved on each access from the current result's source ids, so it follows the latest
    /// calculation.
    /// </summary>
    private IReadOnlyList<CalculationSource> Sources => Shell.Catalog.Calculations.SourcesFor(Result.SourceIds);

    public override void Refresh() => Recalculate();

    private void Recalculate()
    {
        // Update must come before Calculate so that the result sees the adjusted inputs.
        _calculator.Update(_inputs, Shell.Catalog.Calculations);
        Result = _calculator.Calculate(_inputs, Shell.Catalog.Calculations);
        // Any new property that derives from Result must be added to this list, or the view will
        // keep showing stale values.
        foreach (var name in new[]
                 {
                     nameof(Result), nameof(Lines), nameof(HasLines), nameof(HasNoLines), nameof(Warnings),
                     nameof(HasWarnings), nameof(MethodLines), nameof(ParameterLines), nameof(SourceLines),
                 })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>
    /// Toggles and choices inherit the empty base Clear, so only amount and date fields are reset.
    /// </summary>
    private void Clear()
    {
        foreach (var input in Inputs)
        {
            input.Clear();
        }

        // Recalculates explicitly because clearing toggles and choices raises nothing.
        Recalculate();
    }

    private void Export()
    {
        // Without result lines there is nothing to export.
        if (!HasLines)
        {
            return;
        }

        var bytes = CalculationExports.Form(_calculator.Name, _calculator.Scope, Inputs, Result, Sources, Shell.Today);
        // The toast appears only when saving reports success; otherwise nothing is shown.
        if (Shell.SaveSpreadsheet(_calculator.FileName(Shell.Today), bytes))
        {
            Shell.ShowToast("Excel dosyası kaydedildi.", ToastKind.Success);
        }
    }
}
