/*
 * Shows the shell's event list through one selectable kind filter, and picks the empty-state text
 * and action for the page. The constructor builds the fixed filter list and selects its first
 * entry, which has no kind and so lets every event through. It then wires the commands and runs
 * Refresh once. Refresh copies the matching events from Shell.Events into Events and signals every
 * property, so IsEmpty, IsFilteredEmpty and EmptyText are reread from that new snapshot. Choosing
 * a different SelectedFilter triggers a new Refresh from inside this page.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// A null Kind is the option that lets every event pass the test in Refresh.
/// </summary>
public sealed record HistoryFilterOption(EventKind? Kind, string Label);

public sealed class HistoryPageViewModel : PageViewModel
{
    private HistoryFilterOption _filter;

    public IReadOnlyList<HistoryEvent> Events { get; private set; } = [];

    public HistoryPageViewModel(ShellViewModel shell) : base(shell, "history")
    {
        Filters =
        [
            new HistoryFilterOption(null, "Tümü"),
            new HistoryFilterOption(EventKind.Scan, "Kontroller"),
            new HistoryFilterOption(EventKind.Repair, "Onarım"),
            new HistoryFilterOption(EventKind.Install, "Kurulum"),
            new HistoryFilterOption(EventKind.Portal, "Resmî sayfa"),
            new HistoryFilterOption(EventKind.Update, "Güncelleme"),
            new HistoryFilterOption(EventKind.Settings, "Ayar"),
            new HistoryFilterOption(EventKind.Support, "Uzak destek"),
            new HistoryFilterOption(EventKind.Certificate, "Sertifika takibi"),
        ];
        // Must be assigned before the Refresh call below, which reads _filter.Kind.
        _filter = Filters[0];
        ClearCommand = new RelayCommand(Shell.ClearHistory);
        EmptyActionCommand = new RelayCommand(() =>
        {
            // If events exist but the filter hides all of them, the button resets to the
            // unfiltered option, which itself triggers Refresh; otherwise there are no events at
            // all, so it starts the check flow instead.
            if (IsFilteredEmpty)
            {
                SelectedFilter = Filters[0];
            }
            else
            {
                Shell.OpenFirstStep("kontrol");
            }
        });
        Refresh();
    }

    public override string Title => "Geçmiş";
    public override string Subtitle =>
        "Yalnız hazırlık, kontrol ve yönlendirme olayları. Portal işlem sonuçları izlenmez.";

    public IReadOnlyList<HistoryFilterOption> Filters { get; }

    public HistoryFilterOption SelectedFilter
    {
        get => _filter;
        set
        {
            // Null is ignored, and Refresh runs only when SetProperty reports a new value, so
            // picking the current option again does nothing.
            if (value is not null && SetProperty(ref _filter, value))
            {
                Refresh();
            }
        }
    }

    public bool IsEmpty => Events.Count == 0;

    public string PanelTitle => Shell.IsDemoMode
        ? "Bu demo oturumundaki olaylar"
        : $"Son {Shell.RetentionDays} günün olayları";

    public string ClearLabel => Shell.IsDemoMode ? "Demo geçmişini temizle" : "Geçmişi temizle";

    /// <summary>
    /// True only when the filter alone causes the emptiness: 5 events in Shell.Events and 0 after
    /// filtering gives true, while 0 and 0 gives false.
    /// </summary>
    public bool IsFilteredEmpty => Events.Count == 0 && Shell.Events.Count > 0;

    public string EmptyText => IsFilteredEmpty
        ? BehaviourTexts.FilterEmpty("olay")
        : (Shell.IsDemoMode
            ? "Henüz işlem yok. Kontrol düğmesiyle demo kaydı oluşturabilirsiniz."
            : "Henüz işlem kaydı yok. Bilgisayarı kontrol ettiğinizde, bir iş açtığınızda ya da bir program kurduğunuzda burada görünür.");

    public string EmptyActionLabel => IsFilteredEmpty ? "Süzgeçleri temizle" : "Bilgisayarı kontrol et";

    public ICommand EmptyActionCommand { get; }

    public string StorageNote => Shell.StorageNote;

    public ICommand ClearCommand { get; }

    public override void Refresh()
    {
        // ToArray takes a snapshot, so later changes to Shell.Events appear only after the next
        // Refresh.
        Events = Shell.Events.Where(e => _filter.Kind is null || e.Kind == _filter.Kind).ToArray();
        // An empty property name tells WPF bindings that every property changed.
        OnPropertyChanged(string.Empty);
    }
}
