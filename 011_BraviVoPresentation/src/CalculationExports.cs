/*
 * Builds Excel workbooks in memory and returns their bytes, one builder per kind of calculator
 * result. Each builder creates an XlsxWorkbook and fills a first sheet with the figures. A second
 * sheet lists the parameters, the method lines and the sources, and ToBytes then serialises the
 * book. Rows are laid out in the order the Row calls are made, so reordering calls reorders the
 * sheet. For payroll, PayrollColumns returns label and selector pairs that drive the header row,
 * every month row and the total row, which keeps all three aligned.
 */
using System.Globalization;
using System.Linq;
using BraviVo.Core.Calculations;
using BraviVo.Core.Spreadsheet;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Presentation;

/// <summary>
/// Native Excel (.xlsx) writers for every calculator result - an editable workbook an accountant
/// can audit, lay out and keep, not just a printed page.
/// </summary>
public static class CalculationExports
{
    /// <summary>
    /// The monthly breakdown of a payroll year: brut and the money the employee takes home, the
    /// employer's cost, and a total row - laid out as a grid, with the rates and the sources on a
    /// second sheet.
    /// </summary>
    public static byte[] Payroll(
        PayrollResult result,
        PayrollOptions options,
        IReadOnlyList<CalculationSource> sources,
        IReadOnlyList<ParameterLine> parameters,
        DateOnly generatedOn)
    {
        PayrollYear rules = result.Year;
        var columns = PayrollColumns(rules.Regime);

        var book = new XlsxWorkbook();
        var sheet = book.Sheet("Ücret dökümü");
        // The first width, 12, is for the month-name column, and each payroll column gets 15, so
        // the count of widths always matches the count of cells in a grid row.
        sheet.Columns([12d, .. columns.Select(_ => 15d)]);
        sheet.Row(XlsxCell.Of($"Ücret ve işveren maliyeti · {rules.Year}", XlsxStyle.Title));
        sheet.Row(XlsxCell.Of(CalculationTexts.RegimeLabel(rules.Regime)));
        sheet.Row(XlsxCell.Of($"Calvavia Pusula 1.4.0 · {generatedOn.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} · bilgi amaçlıdır"));
        sheet.Row([]);

        sheet.Row([XlsxCell.Of("Ay", XlsxStyle.Header), .. columns.Select(c => XlsxCell.Of(c.Item1, XlsxStyle.Header))]);
        // Five rows sit at or above the grid header: title, regime label, generation line, blank
        // row and header. Freezing five keeps the header visible while scrolling, so adding a row
        // above it means raising this count.
        sheet.FrozenRows = 5;
        foreach (var month in result.Months)
        {
            // Month is treated as 1-based: month 1 reads index 0 of CalculationTexts.Months.
            sheet.Row(
            [
                XlsxCell.Of(CalculationTexts.Months[month.Month - 1]),
                .. columns.Select(c => XlsxCell.Of(c.Item2(month), XlsxStyle.Money)),
            ]);
        }

        // The same selectors are applied to result.Total, a PayrollMonth, so each total lands
        // under its monthly column.
        sheet.Row([XlsxCell.Of("Toplam", XlsxStyle.Bold), .. columns.Select(c => XlsxCell.Of(c.Item2(result.Total), XlsxStyle.MoneyBold))]);
        sheet.Row([]);
        sheet.Row([XlsxCell.Of("Tam ay (30 gün) çalışan için hesaplanır; ücret yazılmayan aylar çalışılmamış sayılır. Eksik gün, engellilik indirimi, bireysel emeklilik ve diğer kesintiler, önceki işverenden devreden matrah ve emekli (SGDP) çalışan bu hesaba dahil değildir.")]);
        foreach (var note in CalculationTexts.PayrollNoteLines(result.Notes))
        {
            sheet.Row([XlsxCell.Of(note)]);
        }

        var notes = book.Sheet("Oranlar ve kaynaklar");
        notes.Columns(48d, 70d, 16d);
        notes.Row(XlsxCell.Of($"Oranlar ve kaynaklar · {rules.Year}", XlsxStyle.Title));
        notes.Row([]);
        notes.Row([XlsxCell.Of("Parametre", XlsxStyle.Header), XlsxCell.Of("Değer", XlsxStyle.Header)]);
        // Payroll receives its parameter lines as an argument, whereas Form reads them from
        // result.Parameters.
        foreach (var line in parameters)
        {
            notes.Row([XlsxCell.Of(line.Label), XlsxCell.Of(line.Value)]);
        }

        var family = options.Family;
        // The family row is written only when options.Family is set. The nested conditional checks
        // the spouse's work only for married people; anyone else is described as single.
        if (family is not null)
        {
            var worker = family.Married ? family.SpouseWorks ? "evli, eşi çalışıyor" : "evli, eşi çalışmıyor" : "bekâr";
            notes.Row([XlsxCell.Of("Aile durumu"), XlsxCell.Of($"{worker}, {family.Children} çocuk")]);
        }

        notes.Row([]);
        // The empty second header cell carries the header style across both columns, even though
        // method lines fill only the first.
        notes.Row([XlsxCell.Of("Hesap yöntemi", XlsxStyle.Header), XlsxCell.Of("", XlsxStyle.Header)]);
        foreach (var line in CalculationTexts.PayrollMethod(rules))
        {
            notes.Row([XlsxCell.Of(line, XlsxStyle.Wrap)]);
        }

        notes.Row([]);
        notes.Row([XlsxCell.Of("Kaynak", XlsxStyle.Header), XlsxCell.Of("Künye ve adres", XlsxStyle.Header), XlsxCell.Of("Son kontrol", XlsxStyle.Header)]);
        foreach (var source in sources)
        {
            notes.Row(
            [
                XlsxCell.Of(source.Title, XlsxStyle.Wrap),
                XlsxCell.Of(source.Citation + " · " + source.Url, XlsxStyle.Wrap),
                XlsxCell.Of(source.CheckedAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)),
            ]);
        }

        return book.ToBytes();
    }

    /// <summary>
    /// A calculator result with its inputs, every computed line, the method, the rates and the
    /// sources.
    /// </summary>
    public static byte[] Form(
        string title,
        string scope,
        IReadOnlyList<FormInputViewModel> inputs,
        FormResult result,
        IReadOnlyList<CalculationSource> sources,
        DateOnly generatedOn)
    {
        var book = new XlsxWorkbook();
        var sheet = book.Sheet("Hesap");
        sheet.Columns(58d, 22d);
        sheet.Row(XlsxCell.Of(title, XlsxStyle.Title));
        sheet.Row(XlsxCell.Of($"Calvavia Pusula 1.4.0 · {generatedOn.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} · bilgi amaçlıdır"));
        sheet.Row([]);
        sheet.Row([XlsxCell.Of("Girilen değerler", XlsxStyle.Header), XlsxCell.Of("", XlsxStyle.Header)]);
        // An input is listed only if it is visible and its display text is non-empty. Hidden or
        // blank fields leave no row.
        foreach (var input in inputs.Where(i => i.IsVisible && i.DisplayValue.Length > 0))
        {
            sheet.Row([XlsxCell.Of(input.Label), XlsxCell.Of(input.DisplayValue)]);
        }

        sheet.Row([]);
        sheet.Row([XlsxCell.Of("Sonuç", XlsxStyle.Header), XlsxCell.Of("₺", XlsxStyle.Header)]);
        foreach (var line in result.Lines)
        {
            // A line with an Amount becomes a numeric money cell, and a line without one falls
            // back to its Text as a plain cell. Strong lines get the bold variant of either style.
            sheet.Row(
            [
                XlsxCell.Of(line.Label, line.Strong ? XlsxStyle.Bold : XlsxStyle.Wrap),
                line.Amount is { } amount
                    ? XlsxCell.Of(amount, line.Strong ? XlsxStyle.MoneyBold : XlsxStyle.Money)
                    : XlsxCell.Of(line.Text),
            ]);
        }

        sheet.Row([]);
        foreach (var note in result.Notes)
        {
            sheet.Row([XlsxCell.Of(note, XlsxStyle.Wrap)]);
        }

        // The scope text is always the last row of the sheet, after any result notes.
        sheet.Row([XlsxCell.Of(scope, XlsxStyle.Wrap)]);

        var notes = book.Sheet("Oranlar ve kaynaklar");
        notes.Columns(48d, 70d, 16d);
        notes.Row(XlsxCell.Of("Oranlar ve kaynaklar · " + title, XlsxStyle.Title));
        notes.Row([]);
        notes.Row([XlsxCell.Of("Parametre", XlsxStyle.Header), XlsxCell.Of("Değer", XlsxStyle.Header)]);
        foreach (var line in result.Parameters)
        {
            // Unlike Payroll, both parameter cells wrap here, since form parameter text can be
            // long.
            notes.Row([XlsxCell.Of(line.Label, XlsxStyle.Wrap), XlsxCell.Of(line.Value, XlsxStyle.Wrap)]);
        }

        notes.Row([]);
        notes.Row([XlsxCell.Of("Hesap yöntemi", XlsxStyle.Header), XlsxCell.Of("", XlsxStyle.Header)]);
        foreach (var line in result.Method)
        {
            notes.Row([XlsxCell.Of(line, XlsxStyle.Wrap)]);
        }

        notes.Row([]);
        notes.Row([XlsxCell.Of("Kaynak", XlsxStyle.Header), XlsxCell.Of("Künye ve adres", XlsxStyle.Header), XlsxCell.Of("Son kontrol", XlsxStyle.Header)]);
        foreach (var source in sources)
        {
            notes.Row(
            [
                XlsxCell.Of(source.Title, XlsxStyle.Wrap),
                XlsxCell.Of(source.Citation + " · " + source.Url, XlsxStyle.Wrap),
                XlsxCell.Of(source.CheckedAt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)),
            ]);
        }

        return book.ToBytes();
    }

    /// <summary>The columns the per-month payroll grid carries, in order.</summary>
    public static IReadOnlyList<(string, Func<PayrollMonth, decimal>)> PayrollColumns(PayrollRegime regime)
    {
        // List order is column order. These seven columns come first for every regime.
        var columns = new List<(string, Func<PayrollMonth, decimal>)>
        {
            ("Brüt", m => m.Gross),
            ("SGK işçi", m => m.EmployeeSgk),
            ("İşsizlik işçi", m => m.EmployeeUnemployment),
            ("Aylık gelir vergisi", m => m.IncomeTax),
            ("Damga vergisi", m => m.StampDuty),
            ("Kümülatif vergi matrahı", m => m.CumulativeTaxBase),
            ("Net", m => m.Net),
        };

        // The minimum-wage exemption regime adds two exemption columns, and any other regime adds
        // the single AGI column. That gives 13 columns in the first case and 12 otherwise.
        if (regime == PayrollRegime.MinimumWageExemption)
        {
            columns.Add(("Asgari ücret gelir vergisi istisnası", m => m.IncomeTaxExemption));
            columns.Add(("Asgari ücret damga vergisi istisnası", m => m.StampDutyExemption));
        }
        else
        {
            columns.Add(("Asgari geçim indirimi", m => m.Agi));
        }

        // These four columns always come after the regime-specific ones, so take-home pay and
        // employer cost sit at the right end of the grid.
        columns.Add(("Toplam net ele geçen", m => m.TotalNet));
        columns.Add(("SGK işveren", m => m.EmployerSgk));
        columns.Add(("İşsizlik işveren", m => m.EmployerUnemployment));
        columns.Add(("Toplam maliyet", m => m.TotalCost));

        return columns;
    }
}
