/*
 * Pairs a heading with a read-only list of navigation item view models; both are set once by the
 * constructor.
 */
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

public sealed class NavGroupViewModel
{
    public NavGroupViewModel(string title, IReadOnlyList<NavItemViewModel> items)
    {
        Title = title;
        Items = items;
    }

    public string Title { get; }

    public IReadOnlyList<NavItemViewModel> Items { get; }
}
