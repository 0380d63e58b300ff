/*
 * Builds a minimal .xlsx package in memory. Callers create sheets with XlsxWorkbook.Sheet and fill
 * each one with rows of XlsxCell values, then call ToBytes, which writes the Open XML parts into a
 * zip archive. Each cell holds either a number or text. Its XlsxStyle value is written directly as
 * the style index into the fixed cellXfs table in Styles, so the enum order and that table must
 * stay in step. Sheets are numbered in the order they were added, and the same index i+1 links the
 * content-type override, the workbook entry, its relationship id and the worksheet file name. Text
 * is written as inline strings, so no shared-string part is produced.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace BraviVo.Core.Spreadsheet;

/// <summary>Bir hücre: metin, sayı ya da tarih ve biçimi.</summary>
public sealed record XlsxCell(string? Text, decimal? Number, XlsxStyle Style)
{
    /// <summary>
    /// Text cells leave Number null, which is what makes ToXml write them as inline strings.
    /// </summary>
    public static XlsxCell Of(string text, XlsxStyle style = XlsxStyle.Text) => new(text, null, style);

    /// <summary>
    /// Decimal values default to Money style; the number is stored unrounded and the style only
    /// changes how it is displayed.
    /// </summary>
    public static XlsxCell Of(decimal value, XlsxStyle style = XlsxStyle.Money) => new(null, value, style);

    /// <summary>
    /// The int is widened to decimal and stored as a plain number. By the cellXfs order, the
    /// Integer style uses the built-in number format 1.
    /// </summary>
    public static XlsxCell Of(int value, XlsxStyle style = XlsxStyle.Integer) => new(null, value, style);

    /// <summary>Tarih, Excel'in gün sayısı olarak yazılır (1899-12-30 sıfırdır).</summary>
    public static XlsxCell Of(DateOnly value, XlsxStyle style = XlsxStyle.Date) =>
        new(null, value.DayNumber - new DateOnly(1899, 12, 30).DayNumber, style);
}

/// <summary>Çalışma kitabının bir sayfası: satırlar, sütun genişlikleri ve dondurulan üst satırlar.</summary>
public sealed class XlsxSheet(string name)
{
    /// <summary>
    /// Rows are kept in the order they were added, and a row's index plus one becomes its row
    /// number. Rows may have different lengths.
    /// </summary>
    private readonly List<IReadOnlyList<XlsxCell>> _rows = [];
    /// <summary>
    /// One width per column, with index 0 being column A; an empty array means no cols element is
    /// written.
    /// </summary>
    private double[] _widths = [];

    public string Name { get; } = name;

    /// <summary>
    /// Number of top rows kept in view while scrolling; zero or a negative value writes no pane.
    /// </summary>
    public int FrozenRows { get; set; }

    /// <summary>
    /// The params array is stored by reference, so a caller that passes its own array and later
    /// changes it also changes the row.
    /// </summary>
    public void Row(params XlsxCell[] cells) => _rows.Add(cells);

    /// <summary>
    /// Replaces any earlier widths and returns the same sheet, so this call can be chained after
    /// Sheet(name).
    /// </summary>
    public XlsxSheet Columns(params double[] widths)
    {
        _widths = widths;
        return this;
    }

    /// <summary>Sıfırdan başlayan sütun sırasının harfi: 0 → A, 25 → Z, 26 → AA.</summary>
    public static string ColumnName(int index)
    {
        // Bijective base 26, traced for index 27: n = 28 gives 27 % 26 = 1, which is 'B'; then n =
        // 27 / 26 = 1 gives 'A' in front, so the result is "AB". A negative index yields an empty
        // string.
        var name = "";
        for (var n = index + 1; n > 0; n = (n - 1) / 26) name = (char)('A' + (n - 1) % 26) + name;
        return name;
    }

    internal string ToXml()
    {
        var xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
            + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
        // With FrozenRows = 1 the pane gets ySplit 1 and its first scrolling cell is A2. The
        // worksheet schema fixes the order sheetViews, cols, sheetData, so these blocks must not
        // be reordered.
        if (FrozenRows > 0)
            xml.Append("<sheetViews><sheetView workbookViewId=\"0\"><pane ySplit=\"").Append(FrozenRows)
                .Append("\" topLeftCell=\"A").Append(FrozenRows + 1).Append("\" activePane=\"bottomLeft\" state=\"frozen\"/></sheetView></sheetViews>");
        if (_widths.Length > 0)
        {
            xml.Append("<cols>");
            // Each width gets its own one-column range. The invariant culture keeps the decimal
            // separator a dot in every locale.
            for (var i = 0; i < _widths.Length; i++)
                xml.Append("<col min=\"").Append(i + 1).Append("\" max=\"").Append(i + 1).Append("\" width=\"")
                    .Append(_widths[i].ToString(CultureInfo.InvariantCulture)).Append("\" customWidth=\"1\"/>");
            xml.Append("</cols>");
        }
        xml.Append("<sheetData>");
        for (var r = 0; r < _rows.Count; r++)
        {
            xml.Append("<row r=\"").Append(r + 1).Append("\">");
            for (var c = 0; c < _rows[r].Count; c++)
            {
                var cell = _rows[r][c];
                // Example: the third cell of the second row has c = 2 and r = 1, which gives "C2".
                var reference = ColumnName(c) + (r + 1).ToString(CultureInfo.InvariantCulture);
                // The style enum's integer value is used as the s index into cellXfs, with no
                // mapping in between.
                xml.Append("<c r=\"").Append(reference).Append("\" s=\"").Append((int)cell.Style).Append('"');
                // When Number is set the cell is written as a number even if Text is also set;
                // dates arrive here already converted to day counts.
                if (cell.Number is { } number)
                    xml.Append("><v>").Append(number.ToString(CultureInfo.InvariantCulture)).Append("</v></c>");
                else
                    xml.Append(" t=\"inlineStr\"><is><t xml:space=\"preserve\">").Append(Escape(cell.Text ?? "")).Append("</t></is></c>");
            }
            xml.Append("</row>");
        }
        return xml.Append("</sheetData></worksheet>").ToString();
    }

    /// <summary>XML'de yasak denetim karakterleri atılır.</summary>
    private static string Escape(string text) =>
        SecurityElement.Escape(new string([.. text.Where(ch => ch is '\t' or '\n' or '\r' || !char.IsControl(ch))]));
}

/// <summary>Küçük bir .xlsx yazıcısı: satır içi metinler, <see cref="XlsxStyle"/> sırasında hücre biçimleri.</summary>
public sealed class XlsxWorkbook
{
    /// <summary>
    /// The order of this list sets the sheet order and the numbering that ToBytes uses.
    /// </summary>
    private readonly List<XlsxSheet> _sheets = [];

    /// <summary>
    /// The sheet is registered at once, but its content is read only when ToBytes runs, so rows can
    /// still be added after this call returns.
    /// </summary>
    public XlsxSheet Sheet(string name)
    {
        var sheet = new XlsxSheet(name);
        _sheets.Add(sheet);
        return sheet;
    }

    public byte[] ToBytes()
    {
        using var stream = new MemoryStream();
        // leaveOpen is true so the memory stream survives disposal of the archive. The archive
        // must be disposed first so the zip is complete, which is why ToArray comes after this
        // block.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // Each part is written as UTF-8 without a byte-order mark. The writer is disposed
            // before the next entry is created, because Create mode allows only one open entry at
            // a time.
            void Add(string path, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(path, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
            const string head = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
            const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            const string rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            Add("[Content_Types].xml", head + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>"
                + string.Concat(_sheets.Select((_, i) => $"<Override PartName=\"/xl/worksheets/sheet{i + 1}.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>"))
                + "</Types>");
            // The package root relationship points at the workbook part, and every other part is
            // reached from there.
            Add("_rels/.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + $"<Relationship Id=\"rId1\" Type=\"{rel}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            // Sheet i gets sheetId i+1 and relationship rId(i+1), matching the relationships
            // written below. Names are cleaned by SheetName before XML escaping.
            Add("xl/workbook.xml", head + $"<workbook xmlns=\"{main}\" xmlns:r=\"{rel}\"><sheets>"
                + string.Concat(_sheets.Select((s, i) => $"<sheet name=\"{SecurityElement.Escape(SheetName(s.Name))}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>"))
                + "</sheets></workbook>");
            // Worksheets take rId1 to rIdN, so styles takes rId(N+1); with two sheets that is
            // rId3.
            Add("xl/_rels/workbook.xml.rels", head + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + string.Concat(_sheets.Select((_, i) => $"<Relationship Id=\"rId{i + 1}\" Type=\"{rel}/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>"))
                + $"<Relationship Id=\"rId{_sheets.Count + 1}\" Type=\"{rel}/styles\" Target=\"styles.xml\"/></Relationships>");
            Add("xl/styles.xml", head + Styles);
            // Worksheet XML is generated here, so every row added before ToBytes is included.
            for (var i = 0; i < _sheets.Count; i++) Add($"xl/worksheets/sheet{i + 1}.xml", _sheets[i].ToXml());
        }
        return stream.ToArray();
    }

    /// <summary>Excel sayfa adı: en çok 31 karakter, []:*?/\ olmadan.</summary>
    private static string SheetName(string name)
    {
        // Characters are filtered out before truncation, so the 31-character limit counts only the
        // characters kept. A name with nothing left after filtering falls back to "Sayfa".
        var clean = new string([.. name.Where(c => c is not ('[' or ']' or ':' or '*' or '?' or '/' or '\\'))]);
        return clean.Length > 31 ? clean[..31] : clean.Length == 0 ? "Sayfa" : clean;
    }

    // cellXfs follows XlsxStyle order: Text, Bold, Money, MoneyBold, Percent, Header, Wrap, Title, Date, Integer.
    private const string Styles =
        "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
        + "<numFmts count=\"2\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.00\"/><numFmt numFmtId=\"165\" formatCode=\"dd.mm.yyyy\"/></numFmts>"
        + "<fonts count=\"3\"><font><sz val=\"11\"/><name val=\"Calibri\"/></font><font><b/><sz val=\"11\"/><name val=\"Calibri\"/></font>"
        + "<font><b/><sz val=\"14\"/><name val=\"Calibri\"/></font></fonts>"
        + "<fills count=\"3\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
        + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFE7ECF2\"/></patternFill></fill></fills>"
        + "<borders count=\"1\"><border/></borders>"
        + "<cellStyleXfs count=\"1\"><xf/></cellStyleXfs>"
        + "<cellXfs count=\"10\">"
        + "<xf/>"
        + "<xf fontId=\"1\" applyFont=\"1\"/>"
        + "<xf numFmtId=\"164\" applyNumberFormat=\"1\"/>"
        + "<xf numFmtId=\"164\" fontId=\"1\" applyNumberFormat=\"1\" applyFont=\"1\"/>"
        + "<xf numFmtId=\"10\" applyNumberFormat=\"1\"/>"
        + "<xf fontId=\"1\" fillId=\"2\" applyFont=\"1\" applyFill=\"1\"/>"
        + "<xf applyAlignment=\"1\"><alignment wrapText=\"1\" vertical=\"top\"/></xf>"
        + "<xf fontId=\"2\" applyFont=\"1\"/>"
        + "<xf numFmtId=\"165\" applyNumberFormat=\"1\"/>"
        + "<xf numFmtId=\"1\" applyNumberFormat=\"1\"/>"
        + "</cellXfs></styleSheet>";
}
