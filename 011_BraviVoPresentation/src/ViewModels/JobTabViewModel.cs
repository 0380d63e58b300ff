/*
 * Immutable display records for the jobs page: a category tab that carries its select command and
 * screen-reader name, and a section that holds the tiles listed under one tab with an optional
 * footer note.
 */
using System.Windows.Input;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Bir kategori sekmesi.</summary>
public sealed class JobTabViewModel(string key, string label, int count, bool isSelected, ICommand select)
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    public int Count { get; } = count;
    public string Text => $"{Label} · {Count}";
    public bool IsSelected { get; } = isSelected;
    public ICommand SelectCommand { get; } = select;
    /// <summary>
    /// Example: label "Vergi", count 3 and selected gives "Vergi sekmesi, 3 iş, seçili"; an
    /// unselected tab drops the last part.
    /// </summary>
    public string AutomationName => $"{Label} sekmesi, {Count} iş" + (IsSelected ? ", seçili" : "");
}

public sealed class JobSectionViewModel(string title, bool showTitle, IReadOnlyList<PortalItemViewModel> items, string? footer)
{
    public string Title { get; } = title;
    public bool ShowTitle { get; } = showTitle;
    public string Heading => $"{Title} · {Items.Count}";
    public IReadOnlyList<PortalItemViewModel> Items { get; } = items;
    public string? Footer { get; } = footer;
    public bool HasFooter => Footer is not null;
}
