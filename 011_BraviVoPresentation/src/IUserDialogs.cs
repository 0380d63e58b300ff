using System.Collections.Generic;
using System.Linq;

namespace BraviVo.Presentation;

/// <summary>
/// Platform-agnostic user interaction/dialog abstraction.
/// </summary>
public interface IUserDialogs
{
    /// <summary>
    /// Returns the user's choice, so callers act only on the confirming result.
    /// </summary>
    DialogResultKind Confirm(string title, string message, string confirmText);
    void Inform(string title, string message);
    /// <summary>
    /// Shows content for the user to look over before confirming; the result decides whether the
    /// action goes ahead.
    /// </summary>
    DialogResultKind Preview(string title, string message, string content, string confirmText);

    /// <summary>Lets the user choose where to save a binary file; returns true if saved.</summary>
    bool SaveFile(string suggestedFileName, byte[] content);

    /// <summary>Every destructive plan, reviewed one consequence at a time.</summary>
    DialogResultKind ReviewPlan(PlanReview review);

    /// Lets the user choose where to save a spreadsheet; true if saved. False by default.
    bool SaveSpreadsheet(string suggestedFileName, byte[] content) => false;

    /// Opens a file from disk and returns it with its name, or null if the user backed out or the platform can't.
    (string Name, byte[] Content)? OpenFile(string title, string filter) => null;

    /// Hands a folder path to the operating system's own file manager; false where that isn't possible.
    bool OpenFolder(string path) => false;

    /// Where a local copy of the database goes. True if saved; false by default.
    bool SaveBackup(string suggestedFileName, byte[] content) => false;

    /// <summary>Hands the reporter a form for a problem report. Null by default.</summary>
    ProblemReportAnswer? ReportProblem(ProblemReportRequest request) => null;

    /// Asks the user for a password; null by default.
    string? AskPassword(string title, string message, bool confirm) => null;

    /// Deleting things — a company file chosen from the list, a logo. Falls back to an ordinary confirmation.
    DialogResultKind ConfirmDestructive(string title, string message, string confirmText)
        => Confirm(title, message, confirmText);

    /// <summary>Shows a release's notes under a title and an optional lead. Does nothing by default.</summary>
    void ShowReleaseNotes(string title, string? lead, ReleaseNotes notes) { }

    /// <summary>Shows the terms. Cancelled by default.</summary>
    /// <param name="acceptance">True when the terms are shown for acceptance rather than for reading.</param>
    DialogResultKind ShowTerms(bool acceptance) => DialogResultKind.Cancel;

    /// <summary>Shows the terms together with the apps; falls back to the plain terms screen.</summary>
    DialogResultKind ShowTerms(bool acceptance, bool apps) => ShowTerms(acceptance);

    /// The app's quick keys, one row per binding. By default shown as a plain message, one line each.
    void ShowShortcuts(string title, IReadOnlyList<(string Keys, string What)> rows)
        => Inform(title, string.Join("\n", rows.Select(r => r.Keys + "  ·  " + r.What)));
}
