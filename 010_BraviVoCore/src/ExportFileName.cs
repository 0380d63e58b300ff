using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>
/// Download names for exports: content, product, short company name and a date stamp.
/// </summary>
public static partial class ExportFileName
{
    /// <summary>
    /// Turkey is UTC+3 without daylight saving, so the clock time never changes.
    /// </summary>
    public static readonly TimeSpan TurkeyOffset = TimeSpan.FromHours(3);

    /// <summary>The Turkey clock reading of an absolute instant.</summary>
    public static DateTimeOffset TurkeyTime(DateTimeOffset instant) => instant.ToOffset(TurkeyOffset);

    /// <summary>An export's time, as an instant or a calendar day.</summary>
    public static (DateTimeOffset? Instant, DateOnly? Day) ParseWhen(string value)
    {
        // The regex check runs first, so TryParseExact only ever sees the strict shape. A day like
        // 2023-02-31 passes the regex but fails the parse, then fails the instant regex too, and
        // so it throws.
        if (CalendarDay().IsMatch(value) && DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            return (null, day);
        }
        // An instant must carry Z or an offset, so the parsed value is never read as an ambiguous
        // local time.
        if (Instant().IsMatch(value) && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var moment))
        {
            return (moment, null);
        }
        throw new FormatException("MO_DOSYA_ADI_TARIH");
    }

    /// <summary>
    /// Builds the download name: content - product - short company - stamp.ext.
    /// The stamp is a year-month period, a calendar day (yyyy-MM-dd), or an instant in Turkey time
    /// (yyyy-MM-dd, or yyyy-MM-dd HHmm with the time).
    /// An explicit short name takes precedence over the one derived from the company title.
    /// </summary>
    public static string Create(string content, string extension, DateTimeOffset? instant = null, bool withTime = false, DateOnly? day = null, string? period = null, string? product = null, string? companyTitle = null, string? shortName = null)
    {
        var part = Part(content);
        // Leading dots are stripped, so ".PDF" and "pdf" both end up as ".pdf" once lowercased
        // below.
        var clean = (extension ?? "").TrimStart('.');
        if (part.Length == 0)
        {
            throw new FormatException("MO_DOSYA_ADI_ICERIK");
        }
        if (!Extension().IsMatch(clean))
        {
            throw new FormatException("MO_DOSYA_ADI_UZANTI");
        }

        string stamp;
        // The stamp comes from the period first, then the day, then the instant; only the first
        // one given is used.
        if (!string.IsNullOrEmpty(period))
        {
            if (!Period().IsMatch(period))
            {
                throw new FormatException("MO_DOSYA_ADI_TARIH");
            }
            stamp = period;
        }
        else if (day.HasValue)
        {
            // A calendar day has no clock time, so asking for the time with a day is rejected.
            if (withTime)
            {
                throw new FormatException("MO_DOSYA_ADI_TARIH");
            }
            stamp = day.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        else
        {
            if (instant is null)
            {
                throw new FormatException("MO_DOSYA_ADI_TARIH");
            }
            // The instant is shifted to Turkey time before formatting, so 2024-03-31T22:30Z is
            // stamped "2024-04-01 0130".
            var moment = TurkeyTime(instant.Value);
            stamp = moment.ToString(withTime ? "yyyy-MM-dd HHmm" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // If the explicit short name cleans to empty, the name derived from the company title is
        // used.
        var company = Part(shortName);
        if (company.Length == 0)
        {
            company = Part(ShortCompanyName(companyTitle));
        }

        // An empty product or company is dropped, so the name never holds a doubled " - "
        // separator.
        var parts = new[] { part, Part(product), company, stamp }.Where(p => p.Length > 0);
        return string.Join(" - ", parts) + "." + clean.ToLowerInvariant();
    }

    /// <summary>
    /// Up to two words from a company title, each capitalized (the first letter and the letter right
    /// after a dash or dot). Other letters are lowercased by the Turkish rules: I becomes ı and a dotted
    /// capital İ becomes a plain i.
    /// </summary>
    public static string ShortCompanyName(string? title)
    {
        // A null separator splits on any whitespace; words after the second are dropped.
        var words = (title ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(2);
        return string.Join(" ", words.Select(word =>
        {
            var low = TurkishLower(word);
            var builder = new StringBuilder(low.Length);
            for (var i = 0; i < low.Length; i++)
            {
                // A letter is capitalized at the start of a word and after "-" or ".", so
                // "ışık-ince" becomes "Işık-İnce".
                builder.Append(i == 0 || low[i - 1] == '-' || low[i - 1] == '.' ? TurkishUpper(low[i]) : low[i]);
            }
            return builder.ToString();
        }));
    }

    /// <summary>Adds "name (2)" when the name is taken, case-insensitively.</summary>
    public static string Unique(string name, IEnumerable<string> existing)
    {
        // Both sides are lowercased before an ordinal compare, so "Rapor.PDF" collides with
        // "rapor.pdf".
        var taken = new HashSet<string>(existing.Select(e => e.ToLowerInvariant()), StringComparer.Ordinal);
        if (!taken.Contains(name.ToLowerInvariant()))
        {
            return name;
        }
        var dot = name.LastIndexOf('.');
        // A dot at index 0 (".env") counts as part of the stem, not an extension. "rapor.pdf"
        // becomes "rapor (2).pdf", while ".env" becomes ".env (2)".
        var (stem, ext) = dot <= 0 ? (name, "") : (name[..dot], name[dot..]);
        // Numbering runs from 2 to 9999; if every one of those is taken, the method throws.
        for (var number = 2; number < 10000; number++)
        {
            var candidate = $"{stem} ({number}){ext}";
            if (!taken.Contains(candidate.ToLowerInvariant()))
            {
                return candidate;
            }
        }
        throw new FormatException("MO_DOSYA_ADI_BENZERSIZ");
    }

    /// <summary>
    /// The download name for a problem report, named by its report code.
    /// </summary>
    public static string ProblemReport(string code, string extension = "zip")
    {
        // The report code is checked before any name is built, so an invalid code never reaches
        // the file name.
        if (!SupportContact.IsReportCode(code))
        {
            throw new FormatException("MO_DESTEK_KOD_GECERSIZ");
        }
        var clean = (extension ?? "").TrimStart('.');
        if (!Extension().IsMatch(clean))
        {
            throw new FormatException("MO_DOSYA_ADI_UZANTI");
        }
        return "Sorun bildirimi - " + code + "." + clean.ToLowerInvariant();
    }

    /// <summary>
    /// Forbidden characters are removed before whitespace is collapsed, so "a : b" ends up as "a b"
    /// and not "a  b". Null and all-forbidden input both give "", which callers use to mean the
    /// part is absent.
    /// </summary>
    private static string Part(string? value) => WhiteSpace().Replace(Forbidden().Replace(value ?? "", ""), " ").Trim();

    /// <summary>
    /// Lowercases for a Turkish context: I is dotless ı, İ is i.
    /// </summary>
    private static string TurkishLower(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var symbol in value)
        {
            builder.Append(symbol switch
            {
                'I' => 'ı',
                'İ' => 'i',
                _ => char.ToLowerInvariant(symbol),
            });
        }
        return builder.ToString();
    }

    private static char TurkishUpper(char c) => c switch
    {
        'i' => 'İ',
        'ı' => 'I',
        _ => char.ToUpperInvariant(c),
    };

    [GeneratedRegex(@"[\\/:*?""<>|\x00-\x1F]", RegexOptions.CultureInvariant)]
    private static partial Regex Forbidden();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex WhiteSpace();

    [GeneratedRegex(@"\A[A-Za-z0-9]{1,10}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Extension();

    /// <summary>A seller period is exactly year-month (yyyy-MM).</summary>
    [GeneratedRegex(@"\A[0-9]{4}-(?:0[1-9]|1[0-2])\z", RegexOptions.CultureInvariant)]
    private static partial Regex Period();

    /// <summary>A calendar day is yyyy-MM-dd.</summary>
    [GeneratedRegex(@"\A[0-9]{4}-(?:0[1-9]|1[0-2])-(?:0[1-9]|[12][0-9]|3[01])\z", RegexOptions.CultureInvariant)]
    private static partial Regex CalendarDay();

    /// <summary>An export's instant: yyyy-MM-ddTHH:mm, with optional seconds and fractions, then Z or an offset.</summary>
    [GeneratedRegex(@"\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}(?::[0-9]{2}(?:\.[0-9]{1,9})?)?(?:Z|[+-][0-9]{2}:[0-9]{2})\z", RegexOptions.CultureInvariant)]
    private static partial Regex Instant();
}
