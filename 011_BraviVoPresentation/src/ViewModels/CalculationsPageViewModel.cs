using System.Windows.Input;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// The calculator index (UI_PLAN.md section 6.3): one grid of tiles grouped
/// by tax type, narrowed by a small inline list above it.
///
/// A notice, not a number (section 13.4): no calculator decides a deadline,
/// and the index states the source and the last-checked date on every tile,
/// so a rate never travels without it. Readable on its own rather than
/// raising a warning - a tax rate is reference, and the wording should say so.
/// </summary>
public sealed class CalculationsPageViewModel : PageViewModel
{
    private string _tab = "all";

    /// <summary>
    /// The small inline list above the grid (UI_PLAN.md section 6.3). "Tumu"
    /// first and always shown; a group whose calculators are not installed is
    /// dropped, exactly as its tiles are in <see cref="Sections"/>, so the list
    /// never offers a choice that leads to nothing.
    /// </summary>
    public IReadOnlyList<CalculatorTabViewModel> Tabs { get; private set; }
        = Array.Empty<CalculatorTabViewModel>();

    /// <summary>
    /// The tiles, grouped by tax type in the one fixed order
    /// (<see cref="CalculationTexts.Tabs"/>), their install state applied and
    /// narrowed to the selected tab. Built once per refresh from one list so
    /// the grid and the tabs agree on which calculators are there.
    /// </summary>
    public IReadOnlyList<CalculatorSectionViewModel> Sections { get; private set; }
        = Array.Empty<CalculatorSectionViewModel>();

    public CalculationsPageViewModel(ShellViewModel shell)
        : base(shell, "calculations")
    {
        // Built in the constructor so the tabs and tiles are ready before the view first binds;
        // both start as empty arrays until then.
        Refresh();
    }

    public override string Title => "Hesaplamalar";

    public override string Subtitle => "Bilgi amaçlıdır. Oranlar resmî kaynaklardan alınır; her hesapta kaynak ve son kontrol tarihi gösterilir.";

    public bool HasNoCalculators => Sections.Count == 0;

    public string Note =>
        "Hesaplar bu bilgisayarda yapılır; girdiğiniz tutarlar kaydedilmez ve hiçbir yere gönderilmez. Beyan ve ödeme için resmî kaynakları esas alın.";

    public override void Refresh()
    {
        // One list of installed calculators feeds both the tab counts and the tiles, so the two
        // cannot disagree within a refresh.
        var available = Calculators.All.Where(c => c.IsAvailable(Shell)).ToArray();

        // Groups follow the fixed order of the tab texts, not the order of the calculators; a
        // calculator whose tab key is not listed there never appears in any group or section.
        var groups = CalculationTexts.Tabs
            .Select(t => (
                t.Key,
                t.Label,
                Calculators: available.Where(c => c.Tab == t.Key).ToArray()))
            .Where(t => t.Calculators.Length > 0)
            .ToArray();

        // Fall back to "Tumu" if a group disappears while it is selected, so
        // installing or uninstalling a module never strands the page on an
        // empty tab.
        if (groups.All(t => t.Key != _tab))
        {
            // Also taken when nothing is installed at all: "all" is then not a key in the empty
            // group list, and the page stays on the default.
            _tab = "all";
        }

        // With no groups the list is empty rather than a lone "Tümü", so an empty page shows no
        // tab at all; "Tümü" counts every installed calculator, e.g. 3 and 2 in two groups gives
        // 5.
        Tabs = groups.Length == 0
            ? Array.Empty<CalculatorTabViewModel>()
            : [
                new("all", "Tümü", available.Length, _tab == "all", Select("all")),
                .. groups.Select(
                    t => new CalculatorTabViewModel(t.Key, t.Label, t.Calculators.Length, _tab == t.Key, Select(t.Key))),
            ];

        // Group headers are shown only under "Tümü"; a single narrowed group needs no heading.
        Sections = groups
            .Where(t => _tab == "all" || _tab == t.Key)
            .Select(t => new CalculatorSectionViewModel(t.Label, _tab == "all", t.Calculators.Select(Shell.CalculatorTile).ToArray()))
            .ToArray();

        // An empty property name tells the binding that every property changed, including
        // HasNoCalculators, which is derived from Sections.
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Narrows the grid to one tax type (UI_PLAN.md section 6.3). A plain
    /// command, like every other switch in these tiles: it carries no state
    /// the interface must not forget, so it is deliberately not routed.
    /// </summary>
    private RelayCommand Select(string key) => new(() =>
    {
        // Refresh rebuilds every tab, so IsSelected moves to the new one and each command is
        // recreated each time.
        _tab = key;
        Refresh();
    });
}
