using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BraviVo.Core.Spreadsheet;

/// <summary>
/// .xlsx (ilk sayfa) ya da .csv dosyasını dikdörtgen bir metin tablosu olarak okur. Sayılar ve tarihler
/// Excel'deki ham değerleriyle (tarih için gün sayısı) gelir.
/// </summary>
public static class TableReader
{
    public const int MaxBytes = 5 * 1024 * 1024;
    public const int MaxRows = 5000;
    private static readonly XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    public static TableReadResult Read(string fileName, byte[] content)
    {
        if (content.Length > MaxBytes) return TableReadResult.Fail("IMPORT_FILE_TOO_LARGE");
        List<IReadOnlyList<string>> rows;
        try
        {
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".xlsx": rows = ReadXlsx(content); break;
                case ".csv": rows = ReadCsv(content); break;
                case ".xls": return TableReadResult.Fail("IMPORT_XLS_UNSUPPORTED");
                default: return TableReadResult.Fail("IMPORT_FORMAT_UNSUPPORTED");
            }
        }
        catch (Exception e) when (e is InvalidDataException or DecoderFallbackException or XmlException or IOException or FormatException or KeyNotFoundException)
        {
            return TableReadResult.Fail("IMPORT_READ_FAILED");
        }
        while (rows.Count > 0 && rows[^1].All(string.IsNullOrWhiteSpace)) rows.RemoveAt(rows.Count - 1);
        if (rows.Count == 0) return TableReadResult.Fail("IMPORT_EMPTY");
        if (rows.Count - 1 > MaxRows) return TableReadResult.Fail("IMPORT_TOO_MANY_ROWS");
        var width = rows.Max(r => r.Count);
        return new([.. rows.Select(r => r.Count == width ? r : (IReadOnlyList<string>)[.. r, .. Enumerable.Repeat("", width - r.Count)])], null);
    }

    private static List<IReadOnlyList<string>> ReadXlsx(byte[] content)
    {
        using var zip = new ZipArchive(new MemoryStream(content), ZipArchiveMode.Read);
        var workbook = Load(zip, "xl/workbook.xml") ?? throw new InvalidDataException();
        var firstSheet = workbook.Root!.Element(Main + "sheets")?.Elements(Main + "sheet").FirstOrDefault() ?? throw new InvalidDataException();
        var id = (string?)firstSheet.Attribute(Rel + "id");
        var target = Load(zip, "xl/_rels/workbook.xml.rels")?.Root!.Elements()
            .FirstOrDefault(r => (string?)r.Attribute("Id") == id)?.Attribute("Target")?.Value ?? "worksheets/sheet1.xml";
        var path = target.StartsWith('/') ? target[1..] : "xl/" + target;
        var shared = Load(zip, "xl/sharedStrings.xml")?.Root!.Elements(Main + "si")
            .Select(si => string.Concat(si.Descendants(Main + "t").Select(t => t.Value))).ToArray() ?? [];
        var sheet = Load(zip, path) ?? throw new InvalidDataException();
        var rows = new List<IReadOnlyList<string>>();
        foreach (var row in sheet.Root!.Element(Main + "sheetData")?.Elements(Main + "row") ?? [])
        {
            var index = (int?)row.Attribute("r") is { } r ? r - 1 : rows.Count;
            if (index > MaxRows + 1) break;
            while (rows.Count < index) rows.Add([]);
            var cells = new List<string>();
            foreach (var cell in row.Elements(Main + "c"))
            {
                var column = (string?)cell.Attribute("r") is { } reference ? ColumnIndex(reference) : cells.Count;
                while (cells.Count < column) cells.Add("");
                var value = cell.Element(Main + "v")?.Value ?? "";
                cells.Add((string?)cell.Attribute("t") switch
                {
                    "s" => shared[int.Parse(value, CultureInfo.InvariantCulture)],
                    "inlineStr" => string.Concat(cell.Descendants(Main + "t").Select(t => t.Value)),
                    "b" => value == "1" ? "TRUE" : "FALSE",
                    _ => value,
                });
            }
            rows.Add(cells);
        }
        return rows;
    }

    private static XDocument? Load(ZipArchive zip, string path)
    {
        var entry = zip.GetEntry(path);
        if (entry is null) return null;
        using var stream = entry.Open();
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        return XDocument.Load(reader);
    }

    /// <summary>"C7" → 2.</summary>
    private static int ColumnIndex(string reference)
    {
        var index = 0;
        foreach (var c in reference.TakeWhile(char.IsAsciiLetter)) index = index * 26 + (char.ToUpperInvariant(c) - 'A' + 1);
        return index - 1;
    }

    /// <summary>UTF-8 (BOM'lu ya da BOM'suz) CSV; ayraç ilk satırda ';' ',' ya da sekmeden çok olanıdır.</summary>
    private static List<IReadOnlyList<string>> ReadCsv(byte[] content)
    {
        var text = new UTF8Encoding(false, true).GetString(content).TrimStart('\uFEFF');
        var firstLine = text.Split('\n')[0];
        var separator = new[] { ';', ',', '\t' }.OrderByDescending(s => firstLine.Count(c => c == s)).First();
        var rows = new List<IReadOnlyList<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"' && field.Length == 0) quoted = true;
            else if (c == separator) { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n' || c == '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); field.Clear();
                rows.Add(row); row = [];
                if (rows.Count > MaxRows + 1) return rows;
            }
            else field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }
}
