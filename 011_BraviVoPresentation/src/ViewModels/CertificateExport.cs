using System.Globalization;
using BraviVo.Core;
using BraviVo.Core.Spreadsheet;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// Builds the office's certificate register as a spreadsheet, the sample a new
/// office starts from, and the error report of an import.
/// </summary>
public static class CertificateExport
{
    /// <summary>
    /// The office's certificate register as a workbook — one sheet, with a title
    /// block above the table, rows ordered by days left and then by firm name.
    /// The holder's identity number is exported masked.
    /// </summary>
    public static byte[] Build(
        IReadOnlyList<RegisterRecord> records,
        DateOnly today,
        RegisterThresholds thresholds,
        DateTimeOffset now)
    {
        // Columns gives the fifteen widths in header order; a column added to the header or the
        // row needs a width here too.
        var book = new XlsxWorkbook();
        var sheet = book.Sheet("Sertifikalar").Columns(36, 14, 24, 16, 28, 18, 12, 26, 12, 10, 16, 20, 22, 11, 36);

        sheet.Row(XlsxCell.Of("Sertifika takibi", XlsxStyle.Title));
        sheet.Row(XlsxCell.Of("Oluşturma: " + DisplayTime.Format(now), XlsxStyle.Text));
        sheet.Row();

        sheet.Row(new[] { "Firma", "VKN / T.C. kimlik no", "Kişi (NES)", "T.C. kimlik no (NES)", "E-posta", "Telefon", "Tür", "Sağlayıcı", "Bitiş", "Kalan gün", "Durum", "Sorumlu", "Yenileme adımı", "Kaynak", "Not" }
            .Select(h => XlsxCell.Of(h, XlsxStyle.Header))
            .ToArray());
        // Title, creation line, blank row and header are the four frozen rows, so the header stays
        // visible while scrolling.
        sheet.FrozenRows = 4;

        var culture = CultureInfo.GetCultureInfo("tr-TR");
        // Days left may be negative, so expired records come first, then the most urgent, e.g. -3
        // before 9 before 41.
        foreach (var record in records.OrderBy(r => RegisterRules.DaysLeft(r.ValidUntil, today)).ThenBy(r => r.FirmName, StringComparer.Create(culture, true)))
        {
            var daysLeft = RegisterRules.DaysLeft(record.ValidUntil, today);
            sheet.Row(
                XlsxCell.Of(record.FirmName),
                XlsxCell.Of(record.FirmVkn ?? ""),
                XlsxCell.Of(record.HolderName ?? ""),
                XlsxCell.Of(IdentityNumbers.Mask(record.HolderTckn) ?? ""),
                XlsxCell.Of(record.ContactEmail ?? ""),
                XlsxCell.Of(record.ContactPhone is { } phone ? CustomerContact.DisplayPhone(phone) : ""),
                XlsxCell.Of(CertificateTexts.KindLabel(record.Kind)),
                XlsxCell.Of(RegisterProviders.DisplayName(record.Kind, record.ProviderCode) ?? ""),
                XlsxCell.Of(record.ValidUntil),
                XlsxCell.Of(daysLeft, XlsxStyle.Integer),
                XlsxCell.Of(record.IsActive ? CertificateTexts.StatusLabel(RegisterRules.Status(daysLeft, thresholds), thresholds) : "Yenilendi"),
                XlsxCell.Of(record.Owner ?? ""),
                XlsxCell.Of(CertificateTexts.StepName(record.RenewalStep)),
                XlsxCell.Of(CertificateTexts.SourceLabel(record.Source)),
                XlsxCell.Of(record.Note ?? "", XlsxStyle.Wrap));
        }

        return book.ToBytes();
    }

    /// <summary>
    /// The starter file: the accepted columns and one clearly fictional row to delete.
    /// </summary>
    public static byte[] Sample(DateOnly today)
    {
        var book = new XlsxWorkbook();
        // Nine widths for the nine sample columns; the sample has no title block, so only the
        // header row is frozen.
        var sheet = book.Sheet("Sertifikalar").Columns(36, 13, 14, 26, 12, 20, 30, 28, 18);
        sheet.Row(new[] { "Firma", "VKN", "Tür", "Sağlayıcı", "Bitiş", "Sorumlu", "Not", "E-posta", "Telefon" }
            .Select(h => XlsxCell.Of(h, XlsxStyle.Header))
            .ToArray());
        sheet.FrozenRows = 1;

        // Fictional on every field; the contact cells are left empty.
        sheet.Row(
            XlsxCell.Of("ÖRNEK KIRTASİYE LTD. ŞTİ."),
            XlsxCell.Of("1111111111"),
            XlsxCell.Of("Mali mühür"),
            XlsxCell.Of("Kamu SM"),
            XlsxCell.Of(today.AddDays(45)),
            XlsxCell.Of("Ayşe Örnek"),
            XlsxCell.Of("Kurgusal örnek satır; silip kendi kayıtlarınızı yazın."),
            XlsxCell.Of(""),
            XlsxCell.Of(""));

        return book.ToBytes();
    }

    /// <summary>
    /// The rows of an import preview that were not ready, each with its state and
    /// reason, as a workbook.
    /// </summary>
    public static byte[] ErrorReport(IReadOnlyList<ImportRow> rows, DateTimeOffset now)
    {
        var book = new XlsxWorkbook();
        var sheet = book.Sheet("Aktarma sonucu").Columns(10, 14, 80);

        sheet.Row(XlsxCell.Of("Sertifika takibi aktarma hataları", XlsxStyle.Title));
        sheet.Row(XlsxCell.Of("Oluşturma: " + DisplayTime.Format(now), XlsxStyle.Text));
        sheet.Row();

        sheet.Row(XlsxCell.Of("Satır", XlsxStyle.Header), XlsxCell.Of("Durum", XlsxStyle.Header), XlsxCell.Of("Neden", XlsxStyle.Header));
        sheet.FrozenRows = 4;

        // Ready rows are left out, so an import with no problems yields a workbook with only the
        // title block and header.
        foreach (var row in rows.Where(r => r.State is not ImportRowState.Ok))
        {
            sheet.Row(
                XlsxCell.Of(row.Line, XlsxStyle.Integer),
                XlsxCell.Of(CertificateTexts.RowStateLabel(row.State)),
                XlsxCell.Of(row.Reason, XlsxStyle.Wrap));
        }

        return book.ToBytes();
    }
}
