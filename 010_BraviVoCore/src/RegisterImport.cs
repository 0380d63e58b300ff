using System.Globalization;
using System.Linq;

namespace BraviVo.Core;

/// <summary>
/// Pure logic behind "Toplu içe aktar": heading detection, cell parsing and validation for a
/// pasted or CSV-imported table of NES / mali mühür / KEP registers. No storage or UI types.
/// </summary>
public static class RegisterImport
{
    /// <summary>The fields a column can be mapped to.</summary>
    private static readonly IReadOnlyList<(ImportField Field, string[] Headings)> Headings =
    [
        (ImportField.Vkn, ["vkn", "vergino", "verginumarasi", "vergikimlikno", "vergikimliknumarasi",
            "tckn", "vkntckn"]),
        (ImportField.Firm, ["firma", "firmaadi", "firmaunvani", "unvan", "unvani", "mukellef",
            "mukellefadi", "musteri", "musteriadi"]),
        (ImportField.Kind, ["tur", "turu", "sertifikaturu", "tip", "cesit"]),
        (ImportField.Provider, ["saglayici", "saglayicisi", "eshs", "kephs", "firmasaglayici",
            "sertifikasaglayici", "yayinci"]),
        (ImportField.ValidUntil, ["bitis", "bitistarihi", "songecerlilik", "songecerliliktarihi",
            "gecerlilik", "gecerliliktarihi", "bitisgunu", "sonkullanma"]),
        (ImportField.Owner, ["sorumlu", "sorumlukisi", "takipeden", "ilgili"]),
        (ImportField.Note, ["not", "notlar", "aciklama", "aciklamalar"]),
        (ImportField.Email, ["eposta", "email", "mail", "epostaadresi", "elektronikposta"]),
        (ImportField.Phone, ["telefon", "tel", "gsm", "cep", "ceptelefonu", "telefonnumarasi", "whatsapp"]),
    ];

    /// <summary>The fields a sheet must map to be worth importing at all.</summary>
    public static readonly IReadOnlyList<ImportField> Required =
        [ImportField.Firm, ImportField.Kind, ImportField.ValidUntil];

    private static readonly string[] DateFormats =
    [
        "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "yyyy-MM-dd", "yyyy-M-d",
        "dd.MM.yy", "d.M.yy",
    ];

    /// <summary>
    /// Guesses which source column (by zero-based index) carries each field, from the header row.
    /// Two passes: exact heading matches across the whole sheet first, so "mukellefe ait NES
    /// sertifikasi" cannot steal the firm column from the plain "mukellef" header by prefix alone;
    /// then a prefix match (of at least three characters) for headings like "firma ticaret sicil no"
    /// or "bitis tarihi". Each column is mapped once.
    /// Unmatched fields are simply absent from the result; the wizard lets the user set them.
    /// </summary>
    public static IReadOnlyDictionary<ImportField, int> GuessColumns(IReadOnlyList<string> headers)
    {
        string[] folded = headers.Select(h => TextFold.Compact(h ?? "")).ToArray();
        var map = new Dictionary<ImportField, int>();
        var used = new HashSet<int>();
        // The exact pass runs over every field before any prefix match, so an exact heading always
        // claims its column first; the same map and used set carry over into the prefix pass.
        foreach (bool exact in new[] { true, false })
        {
            foreach (var (field, aliases) in Headings)
            {
                // A field matched in the exact pass is not looked at again in the prefix pass.
                if (map.ContainsKey(field)) continue;
                for (int i = 0; i < folded.Length; i++)
                {
                    // A column taken by an earlier field is never reused, so field order in
                    // Headings decides ties: Vkn is matched before Firm, Firm before Provider.
                    if (used.Contains(i) || folded[i].Length == 0) continue;
                    // Aliases shorter than three characters ("tel", "not" qualify; nothing
                    // shorter) never prefix-match, which keeps short headings from swallowing
                    // unrelated columns.
                    bool match = exact
                        ? Array.IndexOf(aliases, folded[i]) >= 0
                        : aliases.Any(a => a.Length >= 3 && folded[i].StartsWith(a, StringComparison.Ordinal));
                    if (!match) continue;
                    map[field] = i;
                    used.Add(i);
                    break;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Reads the kind column: "NES" / "mali mühür" / "KEP" / "nitelikli elektronik imza" in any
    /// casing or spacing; null when the text means none of them.
    /// </summary>
    public static RegisterKind? ParseKind(string? text)
    {
        string folded = TextFold.Compact(text ?? "");
        if (folded.Length == 0) return null;
        // The NES tests come first, so a text that also contains "kep" or "muhur" wording is read
        // as NES when it matches any NES rule.
        if (folded == "nes" || folded == "imza" || folded == "nitelikliimza" || folded.Contains("eimza", StringComparison.Ordinal)
            || folded.Contains("elektronikimza", StringComparison.Ordinal)
            || folded.Contains("elektroniksertifika", StringComparison.Ordinal)
            || folded.StartsWith("nes", StringComparison.Ordinal))
            return RegisterKind.Nes;
        if (folded.Contains("malimuhur", StringComparison.Ordinal) || folded == "muhur" || folded == "mm")
            return RegisterKind.MaliMuhur;
        if (folded.StartsWith("kep", StringComparison.Ordinal) || folded.Contains("kayitlielektronikposta", StringComparison.Ordinal))
            return RegisterKind.Kep;
        return null;
    }

    /// <summary>
    /// Reads an expiry date as Turkish people write them (dd.mm.yyyy, d.m.y, dd/mm/yyyy, dd-mm-yyyy,
    /// yyyy-mm-dd) or as an Excel date-serial number, which a proper .xlsx export gives ("46102.25"
    /// is 21.03.2026). Returns null when no date is meant; the caller treats a present-but-unreadable
    /// value as an error rather than guessing.
    /// </summary>
    public static DateOnly? ParseDate(string? text)
    {
        string value = (text ?? "").Trim();
        if (value.Length == 0) return null;
        // A plain number inside the range is read as an Excel date serial before any text format
        // is tried, so "46102.25" gives 21.03.2026 and the fraction (time of day) is dropped by
        // the floor. Numbers outside the range fall through to the text formats and, with no
        // separators, fail there.
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial)
            && serial >= 20000 && serial <= 80000)
            return DateOnly.FromDayNumber(new DateOnly(1899, 12, 30).DayNumber + (int)Math.Floor(serial));
        // Only the part before the first space or 'T' is parsed, so "21.03.2026 00:00" and
        // "2026-03-21T00:00" both yield the date alone.
        string datePart = value.Split([' ', 'T'])[0];
        // Dates outside 2000–2100 are rejected as well, so a two-digit year or a stray number
        // cannot become a distant expiry.
        return DateOnly.TryParseExact(datePart, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date)
            && date.Year >= 2000 && date.Year <= 2100
            ? date
            : null;
    }

    /// <summary>
    /// The duplicate identity of a register: firm (folded), kind and expiry date. Holder and
    /// provider are deliberately left out.
    /// </summary>
    public static string DuplicateKey(string firmName, RegisterKind kind, DateOnly validUntil)
        => TextFold.Compact(firmName) + "|" + RegisterCodes.Kind(kind) + "|"
           + validUntil.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Checks every sheet row against the register list: reads each cell, validates VKN
    /// (fail-open), normalizes email / phone, normalizes provider, and classifies each row.
    /// Duplicates are checked across the register list (<paramref name="existing"/>, matched by
    /// <see cref="DuplicateKey"/>) and within the import batch itself (first wins).
    /// </summary>
    public static IReadOnlyList<ImportRow> Check(
        IReadOnlyList<IReadOnlyList<string>> rows,
        IReadOnlyDictionary<ImportField, int> columns,
        IEnumerable<RegisterRecord> existing)
    {
        // Existing registers seed the same set the batch adds to, so one check finds both earlier
        // records and an earlier row of this import; the first row with a key wins.
        var seen = new HashSet<string>(existing.Select(r => DuplicateKey(r.FirmName, r.Kind, r.ValidUntil)), StringComparer.Ordinal);
        var result = new List<ImportRow>();
        for (int index = 0; index < rows.Count; index++)
        {
            IReadOnlyList<string> row = rows[index];

            // A field with no mapped column, or a column past the end of a short row, reads as an
            // empty cell instead of throwing.
            string Cell(ImportField field) => columns.TryGetValue(field, out int c) && c >= 0 && c < row.Count
                ? Clean(row[c])
                : "";

            // Row numbers count empty rows too, so the message points to the real sheet row even
            // after blank rows are skipped.
            int number = index + 2; // 1-based sheet row of the first data row (sheet row 1 is the header)
            if (row.All(string.IsNullOrWhiteSpace)) continue;

            string firm = Cell(ImportField.Firm);
            // Firm, kind and date errors stop the row at the first failure; only one message is
            // reported per rejected row.
            if (firm.Length == 0) { result.Add(new ImportRow(number, ImportRowState.Error, "Firma adı boş.", null)); continue; }
            if (firm.Length > RegisterRecord.MaxFirmName) { result.Add(new ImportRow(number, ImportRowState.Error, "Firma adı 160 karakterden uzun.", null)); continue; }

            RegisterKind? kind = ParseKind(Cell(ImportField.Kind));
            if (kind is null) { result.Add(new ImportRow(number, ImportRowState.Error, "Tür okunamadı (NES, mali mühür ya da KEP yazın).", null)); continue; }

            DateOnly? validUntil = ParseDate(Cell(ImportField.ValidUntil));
            if (validUntil is null) { result.Add(new ImportRow(number, ImportRowState.Error, "Bitiş tarihi okunamadı (GG.AA.YYYY yazın).", null)); continue; }

            var notes = new List<string>();
            var (vknState, vknValue) = IdentityNumbers.ValidateFirm(Cell(ImportField.Vkn));
            string? vkn = null;
            switch (vknState)
            {
                // A VKN with a wrong check digit is still kept, with a warning; only a malformed
                // one is dropped.
                case VknState.Valid: vkn = vknValue; break;
                case VknState.Check: vkn = vknValue; notes.Add(vknValue.Length == 11 ? "T.C. kimlik numarasının kontrol basamağı tutmuyor." : "Vergi numarasının kontrol basamağı tutmuyor."); break;
                case VknState.Format: notes.Add("Vergi numarası 10 (T.C. kimlik numarası 11) rakam değil; boş bırakıldı."); break;
            }

            string? email = null;
            string? phone = null;
            // Email and phone reuse VknState: a valid value is kept, a malformed one is dropped
            // with a note, and any other state leaves the field empty without a note.
            switch (CustomerContact.ValidateEmail(Cell(ImportField.Email)))
            {
                case (VknState.Valid, var e): email = e; break;
                case (VknState.Format, _): notes.Add("E-posta adresi geçerli değil; boş bırakıldı."); break;
            }
            switch (CustomerContact.NormalizePhone(Cell(ImportField.Phone)))
            {
                case (VknState.Valid, var p): phone = p; break;
                case (VknState.Format, _): notes.Add("Telefon numarası alan koduyla 10 rakam değil; boş bırakıldı."); break;
            }

            var draft = new RegisterDraft(
                FirmName: firm,
                FirmVkn: vkn,
                Kind: kind.Value,
                ProviderCode: RegisterProviders.Resolve(Cell(ImportField.Provider), kind.Value),
                ValidUntil: validUntil.Value,
                Owner: Limit(Cell(ImportField.Owner), RegisterRecord.MaxText),
                Note: Limit(Cell(ImportField.Note), RegisterRecord.MaxNote))
            {
                ContactEmail = email,
                ContactPhone = phone,
            };

            // The duplicate check comes after all parsing, so a duplicate is only reported for a
            // row that would otherwise have been valid.
            if (!seen.Add(DuplicateKey(firm, kind.Value, validUntil.Value)))
            {
                result.Add(new ImportRow(number, ImportRowState.Skipped, "Aynı firma, tür ve bitiş tarihiyle kayıt var; atlandı.", null));
                continue;
            }

            // Any note turns the row into a warning, but the draft is still imported.
            result.Add(notes.Count == 0
                ? new ImportRow(number, ImportRowState.Ok, "Sorun yok", draft)
                : new ImportRow(number, ImportRowState.Warning, string.Join(" ", notes), draft));
        }

        return result;
    }

    /// <summary>
    /// Control characters such as tabs or line breaks pasted inside a cell are removed before
    /// trimming.
    /// </summary>
    private static string Clean(string value) => new string((value ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
    /// <summary>
    /// An empty value becomes null; a long value is cut to max characters and trailing spaces from
    /// the cut are removed, so the result may be shorter than max.
    /// </summary>
    private static string? Limit(string value, int max) => value.Length == 0 ? null : value.Length <= max ? value : value[..max].TrimEnd();
}
