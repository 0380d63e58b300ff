/*
 * Holds report rows: SyncReportRow shows size text and an accessible name the same way preview
 * rows do, and SyncCount holds one label and value pair.
 */
namespace BraviVo.Presentation.ViewModels;

/// <summary>Rapor satırı.</summary>
public sealed record SyncReportRow(string Path, string Action, string Detail, long Size)
{
    public string SizeText => Size <= 0 ? "" : SyncTexts.FormatBytes(Size);

    public string AutomationName =>
        SyncTexts.RowAutomationName(
            System.IO.Path.GetFileName(Path.Replace('/', '\\')) is { Length: > 0 } ad ? ad : Path,
            Action);
}

/// <summary>Etiket/değer çifti.</summary>
public sealed record SyncCount(string Label, string Value);
