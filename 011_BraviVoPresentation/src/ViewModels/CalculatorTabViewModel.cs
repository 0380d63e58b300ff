/*
 * Display models for the calculator page: tabs with a label and a count, tiles built from
 * CalculatorInfo with an open command and an optional favorite toggle, and sections that group
 * tiles under a heading. Every value is fixed at construction, so showing a new selection means
 * building new tab objects.
 */
using System.Windows.Input;

namespace BraviVo.Presentation.ViewModels;

public sealed class CalculatorTabViewModel(string key, string label, int count, bool isSelected, ICommand select) {
	public string Key { get; } = key;
	public string Label { get; } = label;
	public int Count { get; } = count;
	public string Text => $"{Label} · {Count}";
	public bool IsSelected { get; } = isSelected;
	public ICommand SelectCommand { get; } = select;
	/// <summary>
	/// For example, label "A" with count 3 while selected reads "A sekmesi, 3 hesap, seçili".
	/// </summary>
	public string AutomationName => $"{Label} sekmesi, {Count} hesap" + (IsSelected ? ", seçili" : "");
}

public sealed class CalculatorTileViewModel {
	public CalculatorTileViewModel(CalculatorInfo info, ICommand open, FavoriteToggle favorite = null) {
		Key = info.Key;
		Name = info.Name;
		Description = info.Description;
		OpenCommand = open;
		Favorite = favorite;
	}

	public string Key { get; }
	public string Name { get; }
	public string Description { get; }
	public ICommand OpenCommand { get; }
	// Otomasyonda konuşma olanlar kartın kendi yazısını okur;
	public string AutomationName => Name + ": " + Description;
	public string ToolTipText => Description + " · tıklayınca hesap açılır";
	public FavoriteToggle Favorite { get; }
	/// <summary>
	/// False when no toggle was passed, since the constructor's default is null.
	/// </summary>
	public bool HasFavorite => Favorite is not null;
}

public sealed class CalculatorSectionViewModel(string title, bool showTitle,
	IReadOnlyList<CalculatorTileViewModel> items) {
	public string Title { get; } = title;
	public bool ShowTitle { get; } = showTitle;
	/// <summary>
	/// Counts the tiles; a section with four tiles shows its title followed by "· 4".
	/// </summary>
	public string Heading => $"{Title} · {Items.Count}";
	public IReadOnlyList<CalculatorTileViewModel> Items { get; } = items;
}
