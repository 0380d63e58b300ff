/*
 * Holds the settings of an invoice template, the limits that apply to them, and the checks that
 * turn a template into a list of field-keyed Turkish error messages. Pictures enter through
 * ReadLogo or ReadStamp, which turn raw PNG or JPEG bytes into a TemplateLogo holding a MIME type
 * and Base64 text. Errors then checks a whole TemplateDefinition, calling IsValidText,
 * Iban.Validate, IsImageOf and ByteCount, and collects every problem rather than stopping at the
 * first. SameAs compares two definitions setting by setting.
 */
namespace BraviVo.Core.InvoiceTemplates;

public sealed record TemplateLogo(string MimeType, string Base64)
{
    /// <summary>
    /// Derives the decoded size from the Base64 length: every 4 characters hold 3 bytes, minus one
    /// byte per trailing '='. For example, "AAAA" gives 3 and "AA==" gives 3 - 2 = 1. Errors checks
    /// the character set and that the length is a multiple of 4 before it reads this value.
    /// </summary>
    public int ByteCount => Base64.Length / 4 * 3
        - (Base64.EndsWith("==", StringComparison.Ordinal) ? 2 : Base64.EndsWith('=') ? 1 : 0);
}

public sealed record TemplateDefinition
{
    public string Name { get; init; } = "";
    public TemplateStyle Style { get; init; } = TemplateStyle.Standart;
    public string AccentColor { get; init; } = "#000000";
    public TemplateLogo? Logo { get; init; }
    public IReadOnlyList<BankAccount> Banks { get; init; } = [];
    public string Note { get; init; } = "";
    public IReadOnlyList<TemplateSection> SectionOrder { get; init; } =
        [TemplateSection.Totals, TemplateSection.Banks, TemplateSection.Notes];
    public TemplateFont Font { get; init; }
    public TemplateFontSize FontSize { get; init; } = TemplateFontSize.Normal;
    public TemplateLineSpacing LineSpacing { get; init; } = TemplateLineSpacing.Normal;
    public TemplatePageFit PageFit { get; init; }
    public TemplateLogo? Stamp { get; init; }
    public NotesPosition NotesPosition { get; init; }

    /// <summary>
    /// Compares field by field with SequenceEqual because generated record equality would compare
    /// the two lists by reference. The accent colour is compared ignoring case, so "#dc2626"
    /// matches "#DC2626". Logo and Stamp use record equality on their MIME type and Base64 text.
    /// </summary>
    public bool SameAs(TemplateDefinition other) => other is not null
        && Name == other.Name
        && Style == other.Style
        && string.Equals(AccentColor, other.AccentColor, StringComparison.OrdinalIgnoreCase)
        && Equals(Logo, other.Logo)
        && Banks.SequenceEqual(other.Banks)
        && Note == other.Note
        && SectionOrder.SequenceEqual(other.SectionOrder)
        && Font == other.Font
        && Equals(Stamp, other.Stamp)
        && NotesPosition == other.NotesPosition
        && FontSize == other.FontSize
        && LineSpacing == other.LineSpacing
        && PageFit == other.PageFit;
}

public static class TemplateLimits
{
    public const int NameMax = 60;
    public const int NoteMax = 500;
    public const int BankFieldMax = 60;
    public const int MaxBanks = 6;
    /// <summary>
    /// 512 * 1024 = 524,288 bytes. Errors compares this against the decoded size, not the Base64
    /// length.
    /// </summary>
    public const int StampMaxBytes = 512 * 1024;
    public const int LogoMaxBytes = 512 * 1024;
    public static readonly IReadOnlyList<string> Currencies = ["TRY", "USD", "EUR", "GBP", "CHF"];

    /// <summary>
    /// Errors checks AccentColor only for #RRGGBB form, so colours outside this list also pass.
    /// </summary>
    public static readonly IReadOnlyList<string> Palette =
        ["#000000", "#DC2626", "#EA580C", "#16A34A", "#0891B2", "#2563EB", "#9333EA"];
}

public static partial class TemplateValidation
{
    /// <summary>
    /// Requires exactly '#' plus six hex digits in either case, so the short form "#FFF" fails.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial System.Text.RegularExpressions.Regex Hex();

    [System.Text.RegularExpressions.GeneratedRegex("^[A-Z]{3}$")]
    private static partial System.Text.RegularExpressions.Regex CurrencyCode();

    public static bool IsColor(string? value) => value is not null && Hex().IsMatch(value);

    public static bool IsValidText(string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= value.Length || !char.IsLowSurrogate(value[i + 1])) return false;
                // Skips the low half of the pair so the next pass does not take it for a lone
                // surrogate.
                i++;
            }
            else if (char.IsLowSurrogate(c)
                     || c is '\uFFFE' or '\uFFFF'
                     || (char.IsControl(c) && c is not '\t' and not '\n' and not '\r'))
            {
                return false;
            }
        }
        return true;
    }

    public static bool IsCurrency(string? value) => value is not null && CurrencyCode().IsMatch(value);

    /// <summary>
    /// Allows no whitespace and at most two '=' characters, which may only appear at the end.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^[A-Za-z0-9+/]+={0,2}$")]
    private static partial System.Text.RegularExpressions.Regex Base64Text();

    public static IReadOnlyList<(string Field, string Message)> Errors(TemplateDefinition d)
    {
        var errors = new List<(string Field, string Message)>();
        // A null value is skipped here, so only text that is present is checked.
        static void LooseText(string field, string label, string? value, List<(string Field, string Message)> errors)
        {
            if (value is not null && !IsValidText(value))
                errors.Add((field, $"{label}: yazılamayan bir karakter var; metni yeniden yazın."));
        }
        LooseText("ad", "Şablon adı", d.Name, errors);
        LooseText("not", "Not", d.Note, errors);
        // Each bank field with a bad character adds its own entry under the same key, so one bank
        // can produce several identical messages.
        for (int i = 0; i < d.Banks.Count; i++)
            foreach (string text in new[]
                     {
                         d.Banks[i].BankName,
                         d.Banks[i].Branch,
                         d.Banks[i].AccountHolder,
                         d.Banks[i].Iban,
                         d.Banks[i].Currency
                     })
                LooseText($"banka{i}", $"{i + 1}. banka", text, errors);
        // The character check has already run, so a name can produce both a character error and a
        // length error under "ad".
        if (string.IsNullOrWhiteSpace(d.Name))
            errors.Add(("ad", "Şablon adını yazın."));
        else if (d.Name.Length > TemplateLimits.NameMax)
            errors.Add(("ad", $"Şablon adı en çok {TemplateLimits.NameMax} karakter olabilir."));
        if (!IsColor(d.AccentColor))
            errors.Add(("renk", "Renk #RRGGBB biçiminde olmalı (ör. #000000)."));
        if (d.Note.Length > TemplateLimits.NoteMax)
            errors.Add(("not", $"Not en çok {TemplateLimits.NoteMax} karakter olabilir."));
        if (d.Banks.Count > TemplateLimits.MaxBanks)
            errors.Add(("banka", $"En çok {TemplateLimits.MaxBanks} banka hesabı eklenebilir."));
        // Every bank is checked, even when the count is already over MaxBanks.
        for (int i = 0; i < d.Banks.Count; i++)
        {
            BankAccount b = d.Banks[i];
            string row = $"{i + 1}. banka";
            if (string.IsNullOrWhiteSpace(b.BankName))
                errors.Add(($"banka{i}", $"{row}: banka adını yazın."));
            // The break adds the length message once per bank, however many fields are too long.
            foreach (string text in new[] { b.BankName, b.Branch, b.AccountHolder })
                if (text.Length > TemplateLimits.BankFieldMax)
                {
                    errors.Add(($"banka{i}", $"{row}: alanlar en çok {TemplateLimits.BankFieldMax} karakter olabilir."));
                    break;
                }
            (IbanState state, _, string shown) = Iban.Validate(b.Iban);
            // An empty IBAN counts as a format error, so each bank needs one. A failed check digit
            // is a hard error here, while Iban.CheckMessage asks whether to save anyway.
            if (state is IbanState.Format or IbanState.Empty)
                errors.Add(($"iban{i}", $"{row}: {Iban.FormatMessage}"));
            else if (state == IbanState.Check)
                errors.Add(($"iban{i}", $"{row}: IBAN doğrulanamadı (kontrol basamağı tutmuyor). e-Belgede bu IBAN kullanılamaz."));
            if (!IsCurrency(b.Currency))
                errors.Add(($"banka{i}", $"{row}: para birimi 3 harfli kod olmalı (ör. TRY)."));
        }
        // Requires three distinct entries; [Totals, Totals, Notes] fails because Distinct leaves
        // 2.
        if (d.SectionOrder.Count != 3 || d.SectionOrder.Distinct().Count() != 3)
            errors.Add(("sira", "Alan sırası geçersiz."));
        // The cheap form checks run before the image signature is decoded. Size is checked only
        // when the form is valid, so an oversized file in the wrong format reports only the format
        // message.
        if (d.Logo is { } logo
            && (logo.MimeType is not ("image/png" or "image/jpeg")
                || !Base64Text().IsMatch(logo.Base64)
                || logo.Base64.Length % 4 != 0
                || !IsImageOf(logo)))
            errors.Add(("logo", "Logo PNG ya da JPEG olmalı."));
        else if (d.Logo is { } logoOk && logoOk.ByteCount > TemplateLimits.LogoMaxBytes)
            errors.Add(("logo", "Logo en çok 512 KB olabilir; daha küçük bir dosya seçin."));
        if (d.Stamp is { } stamp
            && (stamp.MimeType is not ("image/png" or "image/jpeg")
                || !Base64Text().IsMatch(stamp.Base64)
                || stamp.Base64.Length % 4 != 0
                || !IsImageOf(stamp)))
            errors.Add(("kase", "Kaşe / imza görseli PNG ya da JPEG olmalı."));
        else if (d.Stamp is { } stampOk && stampOk.ByteCount > TemplateLimits.StampMaxBytes)
            errors.Add(("kase", "Kaşe / imza görseli en çok 512 KB olabilir; daha küçük bir dosya seçin."));
        // An enum property can hold any integer of its underlying type, for example a cast value
        // such as 99, which IsDefined rejects.
        if (!Enum.IsDefined(d.NotesPosition))
            errors.Add(("notkonum", "Notlar konumu geçersiz."));
        if (!Enum.IsDefined(d.Font))
            errors.Add(("yazitipi", "Yazı tipi geçersiz."));
        if (!Enum.IsDefined(d.FontSize))
            errors.Add(("yaziboyutu", "Yazı boyutu geçersiz."));
        if (!Enum.IsDefined(d.LineSpacing))
            errors.Add(("satiraraligi", "Satır aralığı geçersiz."));
        if (!Enum.IsDefined(d.PageFit))
            errors.Add(("sigdir", "Sayfaya sığdır ayarı geçersiz."));
        return errors;
    }

    /// <summary>
    /// Confirms the bytes behind a <see cref="TemplateLogo"/> are the picture it claims to
    /// be, so that JPEG bytes labelled "image/png", or a stream without a picture signature,
    /// are rejected.
    /// </summary>
    public static bool IsImageOf(TemplateLogo picture)
    {
        try
        {
            // A prefix is enough — the signature sits at offset zero — and this way a large
            // imported logo is not copied just to read its first bytes.
            byte[] head = Convert.FromBase64String(picture.Base64[..(Math.Min(picture.Base64.Length, 16) / 4 * 4)]);
            // A PNG needs 8 decoded bytes, but only the first six signature bytes are compared.
            // Any MIME type other than PNG is tested as JPEG, so Errors limits the type first.
            return picture.MimeType == "image/png"
                ? head.Length >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E
                    && head[3] == 0x47 && head[4] == 0x0D && head[5] == 0x0A
                : head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF;
        }
        catch (FormatException)
        {
            // Malformed Base64 in the prefix counts as a wrong picture rather than throwing.
            return false;
        }
    }

    /// <summary>
    /// Reads the firm's seal/signature. Uses the same 512 KB ceiling as the logo; the caller
    /// owns the picking and the null handling.
    /// </summary>
    public static TemplateLogo? ReadStamp(byte[] content) =>
        content.Length > TemplateLimits.StampMaxBytes ? null : ReadLogo(content);

    public static TemplateLogo? ReadLogo(byte[] content)
    {
        // Size is checked before the signature, so empty or oversized content returns null without
        // being inspected.
        if (content.Length is 0 or > TemplateLimits.LogoMaxBytes) return null;
        // The strict comparisons mean a PNG needs at least 9 bytes and a JPEG at least 4. PNG is
        // tested first and decides the MIME type.
        bool png = content.Length > 8 && content[0] == 0x89 && content[1] == 0x50 && content[2] == 0x4E
                   && content[3] == 0x47 && content[4] == 0x0D && content[5] == 0x0A;
        bool jpeg = content.Length > 3 && content[0] == 0xFF && content[1] == 0xD8 && content[2] == 0xFF;
        if (!png && !jpeg) return null;
        return new TemplateLogo(png ? "image/png" : "image/jpeg", Convert.ToBase64String(content));
    }
}
