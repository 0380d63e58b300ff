/*
 * Implements the app's user dialogs in WPF. Every question, notice, preview, report form, password
 * prompt and terms view is a modal window shown through Show, which picks an owner and turns
 * ShowDialog's nullable result into a plain bool. Saving and opening use the standard file
 * dialogs, owned by the same window, and read or write whole files in memory.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using BraviVo.Desktop.Controls;
using BraviVo.Presentation;
using Microsoft.Win32;

namespace BraviVo.Desktop.Services;

/// <summary>
/// The view models' questions and notices, asked in Pusula's own windows. Each dialog stacks over the
/// window the person is looking at; with none on screen it opens in the middle of the screen.
/// </summary>
internal sealed class WpfDialogs : IUserDialogs
{
    /// <summary>
    /// The active visible window is preferred, then a visible main window. Otherwise the owner is
    /// null, including when no Application exists.
    /// </summary>
    private static Window? Owner => Application.Current?.Windows.OfType<Window>()
                                        .FirstOrDefault(w => w.IsActive && w.IsVisible)
                                    ?? (Application.Current?.MainWindow is { IsVisible: true } main ? main : null);

    private static bool Show(Window dialog)
    {
        var owner = Owner;
        if (owner is null) dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        else dialog.Owner = owner;
        // Only an explicit true counts as confirmation, so closing the window yields false.
        return dialog.ShowDialog() == true;
    }

    private static DialogResultKind Result(bool confirmed) => confirmed ? DialogResultKind.Confirm : DialogResultKind.Cancel;

    public DialogResultKind Confirm(string title, string message, string confirmText) =>
        Result(Show(new ConfirmDialog(title, message, confirmText)));

    public DialogResultKind ConfirmDestructive(string title, string message, string confirmText) =>
        Result(Show(new ConfirmDialog(title, message, confirmText, kind: DialogKind.Destructive)));

    public void Inform(string title, string message) =>
        Show(new ConfirmDialog(title, message, null, kind: DialogKind.Notice));

    public DialogResultKind Preview(string title, string message, string content, string confirmText) =>
        Result(Show(new ConfirmDialog(title, message, confirmText, preview: content)));

    public DialogResultKind ReviewPlan(PlanReview review) => Result(Show(new PlanReviewDialog(review)));

    /// <summary>
    /// The filter is built from the suggested name's extension. For example, "report.pdf" gives
    /// "*.pdf|*.pdf", and a name without an extension gives "*|*".
    /// </summary>
    public bool SaveFile(string suggestedFileName, byte[] content) =>
        Save(suggestedFileName, content, "*" + Path.GetExtension(suggestedFileName) + "|*" + Path.GetExtension(suggestedFileName));

    public bool SaveSpreadsheet(string suggestedFileName, byte[] content) =>
        Save(suggestedFileName, content, "Excel (*.xlsx)|*.xlsx");

    public bool SaveBackup(string suggestedFileName, byte[] content) =>
        Save(suggestedFileName, content, "Sertifika defteri yedeği (*" + Path.GetExtension(suggestedFileName) + ")|*" + Path.GetExtension(suggestedFileName));

    private static bool Save(string suggestedFileName, byte[] content, string filter)
    {
        var dialog = new SaveFileDialog { FileName = suggestedFileName, Filter = filter, OverwritePrompt = true };
        // Nothing is written unless the user confirms a target. OverwritePrompt asks before an
        // existing file is replaced.
        if (dialog.ShowDialog(Owner) != true) return false;
        File.WriteAllBytes(dialog.FileName, content);
        return true;
    }

    public (string Name, byte[] Content)? OpenFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true, Multiselect = false };
        if (dialog.ShowDialog(Owner) != true) return null;
        // Only the file name is returned, not its folder, together with the whole content read
        // into memory.
        return (Path.GetFileName(dialog.FileName), File.ReadAllBytes(dialog.FileName));
    }

    public bool OpenFolder(string path)
    {
        if (!Directory.Exists(path)) return false;
        try
        {
            // The folder path is quoted so that a path with spaces reaches Explorer as one
            // argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"") { UseShellExecute = true });
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    public ProblemReportAnswer? ReportProblem(ProblemReportRequest request)
    {
        // The screenshot is taken of the main window before the form opens over it, with personal
        // fields covered.
        var screenshot = Application.Current?.MainWindow is { IsVisible: true } main ? Privacy.CaptureMasked(main) : null;
        var dialog = new ProblemReportDialog(request, screenshot);
        // The answer is returned only when the form was confirmed.
        return Show(dialog) ? dialog.Answer : null;
    }

    public string? AskPassword(string title, string message, bool confirm)
    {
        var dialog = new PasswordDialog(title, message, confirm);
        // Null means the prompt was cancelled.
        return Show(dialog) ? dialog.Password : null;
    }

    public void ShowReleaseNotes(string title, string? lead, ReleaseNotes notes) =>
        Show(new ReleaseNotesDialog(title, lead ?? "", notes));

    /// <summary>
    /// The one-argument form shows the terms with apps set to false.
    /// </summary>
    public DialogResultKind ShowTerms(bool acceptance) => ShowTerms(acceptance, false);

    public DialogResultKind ShowTerms(bool acceptance, bool apps)
    {
        var dialog = new TermsDialog(acceptance, apps);
        Show(dialog);
        // The result comes from the dialog's Accepted flag, not from how the window was closed.
        return Result(dialog.Accepted);
    }

    public void ShowShortcuts(string title, IReadOnlyList<(string Keys, string What)> rows) =>
        Show(new ShortcutsDialog(title, rows));
}
