/*
 * Base for every page. It holds the shell and the navigation key, passes the shell's job filter
 * and all-jobs toggle through to each page, and turns overridable greeting, header and breadcrumb
 * values into Has… flags for the view. Subclasses must supply Title and Refresh.
 */
using System.Windows.Input;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Sayfa ViewModel'i; <see cref="NavKey"/> yan gezinmedeki etkin filtreyle hizalanır.</summary>
public abstract class PageViewModel(ShellViewModel shell, string navKey) : ObservableObject
{
    public ShellViewModel Shell { get; } = shell;
    public string NavKey { get; } = navKey;
    public abstract string Title { get; }
    public virtual string Subtitle => "";
    public virtual string? Greeting => null;
    public bool HasGreeting => !string.IsNullOrWhiteSpace(Greeting);
    public JobFilterInfo? JobFilter => Shell.JobFilter;
    public bool HasJobFilter => JobFilter is not null;
    public ICommand ToggleAllJobsCommand => Shell.ToggleAllJobsCommand;

    public virtual bool ShowScanButton => false;
    public virtual bool HasTypedAmounts => false;
    /// <summary>Sayfada kaydedilmemiş form verisi varsa true.</summary>
    public virtual bool HasUnsavedForm => false;
    /// <summary>Kaydedilmemiş form verisini atar.</summary>
    public virtual void DiscardForm() { }
    public virtual PageAction? HeaderPrimary => null;
    public virtual PageAction? HeaderSecondary => null;
    public bool HasHeaderActions => HeaderPrimary is not null || HeaderSecondary is not null;
    public bool HasHeaderPrimary => HeaderPrimary is not null;
    public bool HasHeaderSecondary => HeaderSecondary is not null;
    /// <summary>
    /// Subclasses rebuild their state here; the jobs page calls it from its constructor and again
    /// from each tab command.
    /// </summary>
    public abstract void Refresh();
    public virtual string? BreadcrumbParent => null!;
    public virtual ICommand? BreadcrumbCommand => null!;
    public bool HasBreadcrumb => BreadcrumbParent is not null;
}
