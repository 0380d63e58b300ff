/*
 * Small view models for an invoice template editor. The choice classes wrap one template setting
 * each, take their display label from InvoiceTemplateTexts, and override ToString so a combo box
 * shows that label. Color buttons, preview tabs, check items and groups are fixed when built and
 * raise no change events. BankRowViewModel is the one editable model: it keeps its own copies of
 * an account's fields, calls the owner's callback after each real edit, and turns back into a
 * BankAccount through ToAccount.
 */
using System.Windows.Input;
using BraviVo.Core;
using BraviVo.Core.InvoiceTemplates;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Renk butonu: bir renk kodu, seçili mi, ne yapar.</summary>
public sealed class ColorChoiceViewModel
{
	/// <summary>
	/// Selection is set at construction and never raises a change event, so a new selection only
	/// shows once new instances are built.
	/// </summary>
	public ColorChoiceViewModel(string hex, bool selected, ICommand select)
	{
		Hex = hex;
		IsSelected = selected;
		SelectCommand = select;
	}

	public string Hex { get; }
	public bool IsSelected { get; }
	public ICommand SelectCommand { get; }
	/// <summary>
	/// A hex value of X that is selected reads "Renk X, seçili", and the suffix is dropped when it
	/// is not selected.
	/// </summary>
	public string AutomationName => $"Renk {Hex}" + (IsSelected ? ", seçili" : "");
}

/// <summary>Önizleme sekmesi: belge türü.</summary>
public sealed class DocumentTabViewModel
{
	public DocumentTabViewModel(DocumentKind kind, bool selected, ICommand select)
	{
		Kind = kind;
		IsSelected = selected;
		SelectCommand = select;
	}

	public DocumentKind Kind { get; }
	public string Label => InvoiceTemplateTexts.DocumentTab(Kind);
	public bool IsSelected { get; }
	public ICommand SelectCommand { get; }
	/// <summary>
	/// The spoken name adds " önizlemesi" after the localized tab label, then ", seçili" if this is
	/// the active tab.
	/// </summary>
	public string AutomationName => Label + " önizlemesi" + (IsSelected ? ", seçili" : "");
}

/// <summary>Açıklamaların yeri: açılır kutunun bir satırı.</summary>
public sealed class NotesPositionChoice
{
	public NotesPositionChoice(NotesPosition position)
	{
		Position = position;
	}

	public NotesPosition Position { get; }
	public string Label => InvoiceTemplateTexts.NotesPositionName(Position);
	/// <summary>
	/// ToString returns Label, so a combo box that shows these objects without an item template
	/// still lists readable names. The other choice classes below work the same way.
	/// </summary>
	public override string ToString() => Label;
}

/// <summary>Yazı tipi seçeneği: Kutunun bir satırı.</summary>
public sealed class FontChoice
{
	public FontChoice(TemplateFont font) => Font = font;

	public TemplateFont Font { get; }
	public string Label => InvoiceTemplateTexts.FontName(Font);

	/// <summary>
	/// Seçeneği kendi yazı tipiyle göstermek için aile listesi; tırnaklar ve genel aileler
	/// (sans-serif, serif, monospace) çıkarılır.
	/// </summary>
	public string PreviewFamily
		=> string.Join(", ", XsltGenerator.FontStackFor(Font).Split(',').Select(n => n.Trim().Trim('\''))
			.Where(n => n is not ("sans-serif" or "serif" or "monospace")));

	public override string ToString() => Label;
}

/// <summary>Yazı tipi boyutu satırı.</summary>
public sealed class FontSizeChoice
{
	public FontSizeChoice(TemplateFontSize size) => Size = size;

	public TemplateFontSize Size { get; }
	public string Label => InvoiceTemplateTexts.FontSizeName(Size);
	public override string ToString() => Label;
}

/// <summary>Satır aralığı satırı.</summary>
public sealed class LineSpacingChoice
{
	public LineSpacingChoice(TemplateLineSpacing spacing) => Spacing = spacing;

	public TemplateLineSpacing Spacing { get; }
	public string Label => InvoiceTemplateTexts.LineSpacingName(Spacing);
	public override string ToString() => Label;
}

/// <summary>Sayfada tutma satırı.</summary>
public sealed class PageFitChoice
{
	public PageFitChoice(TemplatePageFit fit) => Fit = fit;

	public TemplatePageFit Fit { get; }
	public string Label => InvoiceTemplateTexts.PageFitName(Fit);
	public override string ToString() => Label;
}

/// <summary>Banka hesabının bir satırı: formdaki kutular, ok ve sil butonları.</summary>
public sealed class BankRowViewModel : ObservableObject
{
	/// <summary>
	/// The owner's callback runs after an actual change to any of the five account text fields, but
	/// not after a change to Error.
	/// </summary>
	private readonly Action _changed;

	public BankRowViewModel(BankAccount account, Action changed)
	{
		_bankName = account.BankName;
		_branch = account.Branch;
		_holder = account.AccountHolder;
		_iban = account.Iban;
		_currency = account.Currency;
		_changed = changed;
	}

	private string _bankName;
	private string _branch;
	private string _holder;
	private string _iban;
	private string _currency;
	private string _error = "";

	/// <summary>
	/// Null becomes "", and _changed runs only when SetProperty reports a new value, so assigning
	/// the current value again does nothing.
	/// </summary>
	public string BankName { get => _bankName; set { if (SetProperty(ref _bankName, value ?? "")) _changed(); } }
	public string Branch { get => _branch; set { if (SetProperty(ref _branch, value ?? "")) _changed(); } }
	public string AccountHolder { get => _holder; set { if (SetProperty(ref _holder, value ?? "")) _changed(); } }
	public string Iban { get => _iban; set { if (SetProperty(ref _iban, value ?? "")) _changed(); } }
	/// <summary>
	/// The value is trimmed and upper-cased before the comparison, so " try " is stored as "TRY",
	/// and typing " TRY" over "TRY" counts as no change.
	/// </summary>
	public string Currency { get => _currency; set { if (SetProperty(ref _currency, (value ?? "").Trim().ToUpperInvariant())) _changed(); } }

	public IReadOnlyList<string> Currencies => TemplateLimits.Currencies;

	public string Error
	{
		get => _error;
		// HasError is computed from Error, so its change event has to be raised by hand here.
		set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
	}
	public bool HasError => Error.Length > 0;

	/// <summary>Sıra numarası: 1, 2, 3…</summary>
	public int Number { get; set; }
	/// <summary>
	/// Number, CanUp, CanDown and the commands raise no events. After moving or renumbering rows,
	/// the owner must call RefreshRow, which raises an empty property name (all properties changed)
	/// so Heading and the arrow buttons update.
	/// </summary>
	public string Heading => $"{Number}. hesap";
	/// <summary>Satır yukarı taşınabilir mi.</summary>
	public bool CanUp { get; set; }
	/// <summary>Satır aşağı taşınabilir mi.</summary>
	public bool CanDown { get; set; }

	public ICommand? UpCommand { get; set; }
	public ICommand? DownCommand { get; set; }
	public ICommand? RemoveCommand { get; set; }

	/// <summary>Satırı hesap kaydına çevirir; IBAN geçerliyse sınamanın verdiği biçimle.</summary>
	public BankAccount ToAccount()
	{
		// If the IBAN validates as Valid or Format, the validator's second tuple value is stored.
		// Otherwise the typed IBAN is kept, trimmed. The other fields are trimmed here, not in
		// their setters.
		var (state, normalized, _) = BraviVo.Core.InvoiceTemplates.Iban.Validate(Iban);
		return new BankAccount(BankName.Trim(), Branch.Trim(), AccountHolder.Trim(),
			state is IbanState.Valid or IbanState.Format ? normalized : Iban.Trim(),
			Currency.Trim());
	}

	/// <summary>Geçerliyse IBAN'ı düzgün biçimine çevirir; değilse yazıldığı gibi kalır.</summary>
	public void FormatIban()
	{
		var (state, _, normalized) = BraviVo.Core.InvoiceTemplates.Iban.Validate(Iban);
		// The IBAN is rewritten only when it is Valid or Format and the third tuple value differs
		// from it. The Iban setter then fires _changed once, and nothing fires if the IBAN is
		// already in that form.
		if (state is IbanState.Valid or IbanState.Format && normalized != Iban)
		{
			Iban = normalized;
		}
	}

	/// <summary>Satırın tüm bağlamalarını yeniler.</summary>
	public void RefreshRow() => OnPropertyChanged(string.Empty);
}

/// <summary>Sınamanın bir satırı.</summary>
public sealed class CheckItemViewModel
{
	public CheckItemViewModel(TemplateCheck check)
	{
		Title = check.Title;
		Detail = check.Detail;
		Level = check.Level;
	}

	public string Title { get; }
	public string Detail { get; }
	public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);
	public CheckLevel Level { get; }
	/// <summary>
	/// This is the enum member name, for example "Warning", which the view can use as a style key.
	/// </summary>
	public string LevelKey => Level.ToString();
	/// <summary>
	/// Any level other than Pass or Warning falls through to the error icon.
	/// </summary>
	public string Icon => Level switch
	{
		CheckLevel.Pass => "onay",
		CheckLevel.Warning => "uyari",
		_ => "carpi"
	};
	/// <summary>
	/// A warning with title T and detail D reads "Uyarı: T. D". A detail that is empty or only
	/// whitespace is left out, along with its ". " separator.
	/// </summary>
	public string AutomationName => (Level switch
	{
		CheckLevel.Pass => "Geçti: ",
		CheckLevel.Warning => "Uyarı: ",
		_ => "Hata: "
	}) + Title + (HasDetail ? ". " + Detail : "");
}

/// <summary>Başlıklı inceleme grubu.</summary>
public sealed class CheckGroupViewModel
{
	public CheckGroupViewModel(string title, IReadOnlyList<CheckItemViewModel> items)
	{
		Title = title;
		Items = items;
	}

	public string Title { get; }
	public IReadOnlyList<CheckItemViewModel> Items { get; }
}

/// <summary>Yükleme adımı: numarası ve metni.</summary>
public sealed record UploadStep(int Number, string Text);

/// <summary>
/// Kayıtlı şablon seçeneği: açılır kutunun bir satırı.
/// </summary>
public sealed class SavedTemplateOption
{
	public SavedTemplateOption(SavedTemplate saved)
	{
		Saved = saved;
	}

	public SavedTemplate Saved { get; }
	/// <summary>
	/// A manifest named A at version 3 shows as "A · sürüm 3".
	/// </summary>
	public string Label => $"{Saved.Manifest.Name} · sürüm {Saved.Manifest.Version}";
	public override string ToString() => Label;
}
