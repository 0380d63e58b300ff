using System.Globalization;
using System.Text.RegularExpressions;

namespace BraviVo.Core.Calculations;

/// <summary>
/// Parsing of the short date format used throughout the client forms: "DD.MM.YYYY". Day, month
/// and year separated by a period, a slash or a hyphen; all three parts are mandatory and no other
/// shape is accepted. Empty or unparseable text gives false rather than an exception, so each
/// calculator reports its own message for a missing or malformed date.
/// </summary>
public static partial class Dates
{
    /// <summary>Plausible-date window. A typed year outside it is rejected.</summary>
    public static readonly DateOnly Earliest = new(1950, 1, 1);
    public static readonly DateOnly Latest = new(2100, 12, 31);

    /// <summary>
    /// Day and month take one or two digits, the year exactly four. Each separator is matched on
    /// its own, so mixed separators such as "1.2-2024" are accepted.
    /// </summary>
    [GeneratedRegex(@"^([0-9]{1,2})[./-]([0-9]{1,2})[./-]([0-9]{4})$", RegexOptions.CultureInvariant)]
    private static partial Regex Typed();

    /// <summary>
    /// Parses "DD.MM.YYYY" (separator ., / or -). Out-of-range day/month and dates outside
    /// <see cref="Earliest"/>..<see cref="Latest"/> give false.
    /// </summary>
    public static bool TryParse(string? text, out DateOnly date)
    {
        // On every false return, date is left as default.
        date = default;
        // Null counts as empty text. Surrounding whitespace is ignored.
        Match match = Typed().Match((text ?? "").Trim());
        if (!match.Success)
        {
            return false;
        }
        // These parses cannot fail, because each group holds only ASCII digits.
        int day = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        int month = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var year = int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);

        // Month and year are checked before DaysInMonth, because that call throws for a month
        // outside 1..12.
        if (month is < 1 or > 12 || year < Earliest.Year || year > Latest.Year ||
            day < 1 || day > DateTime.DaysInMonth(year, month))
        {
            return false;
        }
        date = new DateOnly(year, month, day);
        return true;
    }

    /// <summary>The "DD.MM.YYYY" shape used on the client forms and in result summaries.</summary>
    public static string Format(DateOnly date) => date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

    /// <summary>True for the last day of a month.</summary>
    public static bool IsMonthEnd(DateOnly date) => date.Day == DateTime.DaysInMonth(date.Year, date.Month);

    /// <summary>The last day of the month.</summary>
    public static DateOnly MonthEnd(DateOnly date) => new(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month));
}
