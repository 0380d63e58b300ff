/*
 * Read-only models for the jobs page. IssueViewModel holds one status strip's texts, the affected
 * portals and a single action command. SummaryViewModel counts how many assessed jobs are ready,
 * how many are unchecked and how many are left needing action, and it can only be built through
 * For, which derives those counts from an array of assessments.
 */
using System.Windows.Input;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation.Services;

/// <summary>İşler sayfasının en sık görülen durum şeridi: başlık, etkilenen işler ve tek eylem.</summary>
public sealed class IssueViewModel(string heading, string affected, string title, string message, IReadOnlyList<string> portals,
    string actionLabel, ICommand action, bool isWarning)
{
    public string Heading { get; } = heading;
    public string Affected { get; } = affected;
    public string Title { get; } = title;
    public string Message { get; } = message;
    public IReadOnlyList<string> Portals { get; } = portals;
    public string ActionLabel { get; } = actionLabel;
    public ICommand ActionCommand { get; } = action;
    public bool IsWarning { get; } = isWarning;
}

/// <summary>Gösterilen işlerin hazırlık özeti: kaçı hazır, kaçı müdahale bekliyor, kaçı kontrol edilmedi.</summary>
public sealed class SummaryViewModel
{
    private SummaryViewModel(int total, int ready, int notChecked, bool demo)
    {
        Total = total;
        Ready = ready;
        NotChecked = notChecked;
        IsDemo = demo;
    }

    public int Total { get; }
    public int Ready { get; }
    public int NotChecked { get; }
    /// <summary>
    /// Derived as the remainder rather than stored. With 10 jobs, 6 ready and 1 not checked, 3 need
    /// action.
    /// </summary>
    public int NeedsAction => Total - Ready - NotChecked;
    public bool IsDemo { get; }

    /// <summary>
    /// When every job is unchecked, including the zero-job case where 0 equals 0, only the "not
    /// checked" text shows. Otherwise, for example, 6 of 10 ready with 3 pending appends the
    /// pending count, and that suffix is omitted when NeedsAction is 0.
    /// </summary>
    public string Text => NotChecked == Total
        ? "Kontrol yapılmadı"
        : $"{Ready} / {Total} iş hazır" + (NeedsAction > 0 ? $" · {NeedsAction} iş kontrol bekliyor" : "");

    public static SummaryViewModel For(ShellViewModel shell, PortalAssessment[] assessments) => new(
        assessments.Length,
        assessments.Count(a => a.IsReady),
        assessments.Count(a => a.State == PortalState.NotChecked),
        shell.IsDemoMode);
}
