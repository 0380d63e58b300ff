using System.Globalization;

namespace BraviVo.Core;

/// <summary>The two verification-warning thresholds plus the reminder schedule.
/// Validated and immutable.</summary>
public sealed record RegisterThresholds(
    int UrgentDays,
    int ApproachingDays,
    IReadOnlyList<int> NoticeDays)
{
    /// <summary>The shipped defaults: 15 and 60 days,
    /// reminders at 60, 30, 15, 7 and 1.</summary>
    public static RegisterThresholds Default { get; } = new(15, 60, [60, 30, 15, 7, 1]);

    /// <summary>The longest distance, in days, that a threshold or a reminder
    /// may sit at.</summary>
    public const int MaxDays = 365;

    /// <summary>The most reminders one configuration may hold.</summary>
    public const int MaxNoticeDays = 8;

    /// <summary>Validates a candidate configuration: duplicates collapse, the
    /// reminders arrive largest first, and the configuration is refused
    /// outright — never silently repaired — when the urgent distance exceeds
    /// the approaching one or any value is unusable. <c>null</c> is the one
    /// refusal.</summary>
    public static RegisterThresholds? Create(
        int urgentDays, int approachingDays, IEnumerable<int> noticeDays)
    {
        // Duplicates are removed before the count check, so "7, 7, 30" becomes [30, 7] and counts
        // as two reminders against MaxNoticeDays. A null list throws here rather than returning
        // null.
        var days = noticeDays.Distinct().OrderByDescending(d => d).ToArray();

        // Urgent equal to approaching is accepted; only a strictly larger urgent distance is
        // refused.
        if (urgentDays is < 1 or > MaxDays ||
            approachingDays is < 1 or > MaxDays ||
            urgentDays > approachingDays ||
            days.Length is 0 or > MaxNoticeDays ||
            days.Any(d => d is < 1 or > MaxDays))
        {
            return null;
        }

        // The stored reminders are the deduplicated array sorted largest first, not the caller's
        // sequence.
        return new RegisterThresholds(urgentDays, approachingDays, days);
    }

    /// <summary>Reads a typed day list — separated by commas, semicolons,
    /// slashes or spaces — into a day list, or <c>null</c> when the text
    /// holds no numbers at all. A token that is not a number rejects the
    /// whole list rather than being skipped.</summary>
    public static IReadOnlyList<int>? ParseDays(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // Tabs and other whitespace are not separators, so "7\t30" stays one token and fails to
        // parse. Only spaces split.
        var parts = text.Split(
            new[] { ',', ';', '/', ' ' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var days = new List<int>(parts.Length);
        foreach (var part in parts)
        {
            // NumberStyles.None refuses signs, inner spaces, decimals and group separators. "-5",
            // "+5" and "1,000" cannot arrive as a number, and a value too large for int also
            // fails. This refuses the whole list, and range is left to Create.
            if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var day))
            {
                return null;
            }

            days.Add(day);
        }

        // Text made only of separators, such as ",; /", leaves no tokens, so it yields null just
        // like blank text.
        return days.Count is 0 ? null : days;
    }

    /// <summary>The reminder days back in their comma spelling, in the order
    /// they are stored.</summary>
    public string NoticeDaysText =>
        string.Join(", ", NoticeDays.Select(d => d.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>The fields of a register card that a reading produced.
/// <see cref="Kind"/> is what the card is addressed to —
/// <see cref="RegisterKind.Nes"/> or
/// <see cref="RegisterKind.MaliMuhur"/> — and decides how the
/// number was carried.</summary>
public sealed record RegisterCardReading(
    RegisterKind Kind,
    string? ProviderCode,
    string? SerialHash,
    string? HolderHash,
    DateOnly ValidUntil)
{
    /// <summary>The number when the reading carried one: an eleven-digit
    /// number belongs to <see cref="RegisterKind.Nes"/>, a freer
    /// shape to <see cref="RegisterKind.MaliMuhur"/>.</summary>
    public string? Number { get; init; }

    /// <summary>The e-mail when the reading carried one.</summary>
    public string? Email { get; init; }

    /// <summary>The number placed in the pair by <see cref="Kind"/>; both
    /// empty when the kind and the number do not fit together.</summary>
    public (string? Firm, string? Holder) Numbers =>
        Kind switch
        {
            RegisterKind.Nes when Number is { Length: 11 } n => (null, n),
            RegisterKind.MaliMuhur => (Number, null),
            _ => (null, null),
        };

    /// <summary>
    /// Only the kind and provider are printed. Hashes, number, e-mail and expiry are left out of
    /// the text form.
    /// </summary>
    public override string ToString() =>
        $"RegisterCardReading {{ Kind = {Kind}, Provider = {ProviderCode} }}";
}

/// <summary>A candidate from the register, and why it is one.</summary>
public sealed record CardMatch(CardMatchKind Kind, RegisterRecord Record);

/// <summary>One reminder the routine has already shown, for a record at a
/// given expiry date and threshold.</summary>
public sealed record NoticeMark(string RecordId, DateOnly ValidUntil, int Threshold);

/// <summary>One reminder that is due now: which record, which threshold, and
/// how many days are actually left.</summary>
public sealed record DueNotice(RegisterRecord Record, int Threshold, int DaysLeft);
