/*
 * Turns a UTF-8 JSON catalog of calculation parameters into a validated CalculationCatalog, or
 * throws CatalogFormatException with a short error code at the first rule broken. Load checks the
 * size, deserializes into private DTO records under strict serializer options, then converts the
 * source list first. The set of known source IDs built from it is passed into every section
 * converter, so each section can only cite sources declared in the same document. Each To* method
 * checks its section field by field before building the result, and repeated lists are sorted by
 * year or required to be in ascending date order. The small predicates at the end (Day,
 * SourceList, Money, Text) and the regexes define the shared rules for dates, citations, amounts
 * and strings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace BraviVo.Core.Calculations;

public static partial class CalculationCatalogLoader
{
    /// <summary>
    /// Upper bound for the payroll and tax-year list lengths and penalty years, and also reused as
    /// the cap on leave-tier days and on the leave age minimum.
    /// </summary>
    public const int MaxYears = 60;

    /// <summary>
    /// Rejects the input unless it is between 1 byte and 256 KiB (262,144 bytes), before any
    /// parsing.
    /// </summary>
    public static CalculationCatalog Load(ReadOnlySpan<byte> utf8Json)
    {
        if (utf8Json.Length == 0 || utf8Json.Length > 262_144)
        {
            throw new CatalogFormatException("CATALOG_SIZE_INVALID");
        }
        CatalogDto dto;
        try
        {
            // A JSON null literal deserializes to null and maps to CATALOG_EMPTY. Malformed JSON,
            // unknown members, missing required constructor parameters or duplicate properties
            // raise JsonException under Strict and become CATALOG_JSON_INVALID.
            dto = JsonSerializer.Deserialize<CatalogDto>(utf8Json, Strict)
                ?? throw new CatalogFormatException("CATALOG_EMPTY");
        }
        catch (JsonException)
        {
            throw new CatalogFormatException("CATALOG_JSON_INVALID");
        }
        if (dto.SchemaVersion != 1)
        {
            throw new CatalogFormatException("CATALOG_SCHEMA_UNSUPPORTED");
        }
        // Only the payroll count is bounded here. The tax-year count is checked after conversion,
        // and a present Note must pass Text with a 600 character limit.
        if (dto.Sequence < 0 || dto.Payroll.Count > MaxYears || dto.Sources.Count > 400 || (dto.Note is not null && !Text(dto.Note, 600)))
        {
            throw new CatalogFormatException("CALC_CATALOG_INVALID");
        }
        var sources = dto.Sources.Select(ToSource).ToArray();
        // Source IDs must be unique by ordinal comparison. For example, ["H01", "H01"] gives one
        // distinct ID against two sources and throws.
        if (sources.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count() != sources.Length)
        {
            throw new CatalogFormatException("CALC_SOURCE_DUPLICATE");
        }
        // Built after the duplicate check and before any section is converted, because every
        // converter below validates its citations against this set.
        var known = sources.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        // Years are sorted after conversion, so the JSON may list them in any order. A repeated
        // year is caught on the next line, because sorting keeps both copies.
        var payroll = dto.Payroll.Select(y => ToPayrollYear(y, known)).OrderBy(y => y.Year).ToArray();
        if (payroll.Select(y => y.Year).Distinct().Count() != payroll.Length)
        {
            throw new CatalogFormatException("CALC_PAYROLL_DUPLICATE_YEAR");
        }
        // A missing taxYears array is treated as empty. Each entry is fully validated before the
        // count limit and the duplicate-year rule are applied to the sorted result.
        var taxYears = (dto.TaxYears ?? [])
            .Select(y => ToTaxYear(y, known))
            .OrderBy(y => y.Year)
            .ToArray();
        if (taxYears.Length > MaxYears || taxYears.Select(y => y.Year).Distinct().Count() != taxYears.Length)
        {
            throw new CatalogFormatException("CALC_TAX_DUPLICATE_YEAR");
        }
        // Optional sections stay null when absent from the JSON, except Penalties, which becomes
        // an empty list.
        var catalog = new CalculationCatalog(dto.Sequence, sources, payroll)
        {
            TaxYears = taxYears,
            Labor = dto.Labor is null ? null : ToLabor(dto.Labor, known),
            LateFee = dto.LateFee is null ? null : ToLateFee(dto.LateFee, known),
            Penalties = ToPenalties(dto.Penalties ?? [], known),
            Calendar = dto.Calendar is null ? null : ToCalendar(dto.Calendar, known),
            EDocuments = dto.EDocuments is null ? null : ToEDocuments(dto.EDocuments, known),
        };
        return catalog;
    }

    /// <summary>
    /// A source needs an ID such as "H07" or "H123", a title and a citation of at most 200
    /// characters each, a URL accepted by IsOfficialUrl, and a checkedAt date in exact yyyy-MM-dd
    /// form.
    /// </summary>
    private static CalculationSource ToSource(SourceDto dto)
    {
        if (!SourceId.IsMatch(dto.Id) || !Text(dto.Title, 200) || !Text(dto.Citation, 200) ||
            !IsOfficialUrl(dto.Url) || !DateOnly.TryParseExact(dto.CheckedAt, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var checkedAt))
        {
            throw new CatalogFormatException("CALC_SOURCE_INVALID");
        }
        return new(dto.Id, dto.Title, dto.Citation, dto.Url, checkedAt);
    }

    /// <summary>
    /// Accepts only absolute https URLs of at most 400 characters that use the default port and
    /// have no user-info part. The IDN host must end in ".gov.tr", compared case-insensitively, and
    /// the raw string may contain no whitespace. A null or malformed URL yields false instead of
    /// throwing.
    /// </summary>
    public static bool IsOfficialUrl(string url) =>
        url is not null && url.Length <= 400 && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) &&
        uri.IdnHost.EndsWith(".gov.tr", StringComparison.OrdinalIgnoreCase) && !url.Any(char.IsWhiteSpace);

    /// <summary>
    /// Validates one tax year in four groups, each with its own error code, then checks the four
    /// citation lists. Every list is copied into arrays for the result.
    /// </summary>
    private static TaxYear ToTaxYear(TaxYearDto dto, IReadOnlySet<string> knownSources)
    {
        // The year must fall in 2000–2100. The invoice limit and stamp duty cap must be positive
        // amounts with at most two decimals, and the bank transaction tax must lie strictly
        // between 0 and 1.
        if (dto.Year is < 2000 or > 2100 || dto.InvoiceLimit <= 0m || !Money(dto.InvoiceLimit) || dto.StampDutyCap <= 0m || !Money(dto.StampDutyCap) || dto.BankTransactionTax <= 0m || dto.BankTransactionTax >= 1m ||
            (dto.Note is not null && !Text(dto.Note, 600)))
        {
            throw new CatalogFormatException("CALC_TAX_YEAR_INVALID");
        }
        // There must be one to six distinct VAT rates, each strictly between 0 and 1. Withholding
        // rules are limited to 40, each a fraction over 10 with numerator 1–9 (for example 7/10).
        // Their codes must match WithholdingCode, and uniqueness is enforced on Label rather than
        // Code.
        if (dto.VatRates is not { Count: > 0 and <= 6 } || !dto.VatRates.All(r => r > 0m && r < 1m) || dto.VatRates.Distinct().Count() != dto.VatRates.Count ||
            dto.VatWithholding.Count > 40 || !dto.VatWithholding.All(w => WithholdingCode.IsMatch(w.Code) && Text(w.Label, 120) && Text(w.Buyers, 400) && w.Denominator == 10 && w.Numerator is > 0 and < 10) ||
            dto.VatWithholding.Select(w => w.Label).Distinct(StringComparer.Ordinal).Count() != dto.VatWithholding.Count)
        {
            throw new CatalogFormatException("CALC_TAX_VAT_INVALID");
        }
        // Income withholding keys must be unique and follow IncentiveKey, rates must lie strictly
        // between 0 and 1, and every key in TaxYear.RequiredWithholdings must appear at least
        // once.
        if (dto.IncomeWithholding.Count > 30 ||
            !dto.IncomeWithholding.All(w => IncentiveKey.IsMatch(w.Key) && Text(w.Label, 120) && w.Rate is > 0m and < 1m) ||
            dto.IncomeWithholding.Select(w => w.Key).Distinct(StringComparer.Ordinal).Count() != dto.IncomeWithholding.Count ||
            !TaxYear.RequiredWithholdings.All(k => dto.IncomeWithholding.Any(w => w.Key == k)))
        {
            throw new CatalogFormatException("CALC_TAX_WITHHOLDING_INVALID");
        }
        // One to twenty stamp papers are allowed, with unique keys and rates strictly between 0
        // and 0.1. Up to 30 fixed stamps may be given, each with a positive two-decimal amount,
        // and an empty fixed list passes.
        if (dto.StampPapers is not { Count: > 0 and <= 20 } || !dto.StampPapers.All(p =>
                IncentiveKey.IsMatch(p.Key) && Text(p.Label, 120) && p.Rate is > 0m and < 0.1m) ||
            dto.StampPapers.Select(p => p.Key).Distinct(StringComparer.Ordinal).Count() != dto.StampPapers.Count ||
            dto.StampFixed.Count > 30 ||
            !dto.StampFixed.All(f => Text(f.Label, 120) && f.Amount > 0m && Money(f.Amount)))
        {
            throw new CatalogFormatException("CALC_TAX_STAMP_INVALID");
        }
        // Applies the same rule as SourceList to each of the four citation lists: non-empty, every
        // ID known, no repeats.
        foreach (var ids in new[] { dto.Sources.Vat, dto.Sources.Withholding, dto.Sources.Stamp, dto.Sources.Pos })
        {
            if (ids.Count == 0 || !ids.All(knownSources.Contains) || ids.Distinct(StringComparer.Ordinal).Count() != ids.Count)
            {
                throw new CatalogFormatException("CALC_TAX_SOURCE_INVALID");
            }
        }
        return new(
            dto.Year,
            dto.InvoiceLimit,
            dto.VatRates.ToArray(),
            dto.VatWithholding.Select(w => new VatWithholdingRule(w.Code, w.Label, w.Numerator, w.Denominator, w.Buyers)).ToArray(),
            dto.IncomeWithholding.Select(w => new WithholdingRate(w.Key, w.Label, w.Rate)).ToArray(),
            dto.StampDutyCap,
            dto.StampPapers.Select(p => new StampPaper(p.Key, p.Label, p.Rate)).ToArray(),
            dto.StampFixed.Select(f => new FixedStamp(f.Label, f.Amount)).ToArray(),
            dto.BankTransactionTax,
            new TaxSources(
                dto.Sources.Vat.ToArray(), dto.Sources.Withholding.ToArray(),
                dto.Sources.Stamp.ToArray(), dto.Sources.Pos.ToArray()));
    }

    /// <summary>
    /// Checks the leave tiers, then the severance ceilings in document order, then the two citation
    /// lists. All failures share the CALC_LABOR_INVALID code.
    /// </summary>
    private static LaborRules ToLabor(LaborDto dto, IReadOnlySet<string> knownSources)
    {
        var tiers = dto.AnnualLeave.Tiers;
        // The count test runs first, so tiers[0] is never read on an empty list. Tiers must start
        // at one year and rise strictly in both FromYears and Days. For example,
        // [(1,14),(5,20),(15,26)] passes, but adding (15,28) after (15,26) fails because FromYears
        // does not increase.
        if (tiers.Count is > 6 or 0 || tiers[0].FromYears != 1 ||
            !tiers.All(t => t.Days is > 0 and <= MaxYears) ||
            tiers.Zip(tiers.Skip(1)).Any(p => p.Second.FromYears <= p.First.FromYears || p.Second.Days <= p.First.Days) ||
            dto.AnnualLeave.AgeMinimum is <= 0 or > MaxYears || dto.AnnualLeave.UndergroundExtra is < 0 or > 30 ||
            dto.Note is not null && !Text(dto.Note, 600))
        {
            throw new CatalogFormatException("CALC_LABOR_INVALID");
        }
        var ceilings = new List<SeveranceCeiling>();
        foreach (var dtoCeiling in dto.SeveranceCeilings)
        {
            // Each ceiling needs From ≤ To and must start after the previous ceiling's To, so
            // periods are ascending and non-overlapping. The count test runs before Add, so a
            // 201st ceiling throws. An empty ceiling list is accepted.
            if (!Day(dtoCeiling.From, out var from) || !Day(dtoCeiling.To, out var to) || to < from || dtoCeiling.Amount <= 0m ||
                !Money(dtoCeiling.Amount) || (ceilings.Count > 0 && from <= ceilings[^1].To) || ceilings.Count >= 200)
            {
                throw new CatalogFormatException("CALC_LABOR_INVALID");
            }
            ceilings.Add(new(from, to, dtoCeiling.Amount));
        }
        if (!SourceList(dto.Sources.Leave, knownSources) || !SourceList(dto.Sources.Severance, knownSources))
        {
            throw new CatalogFormatException("CALC_LABOR_INVALID");
        }
        return new(
            new(tiers.Select(t => new LeaveTier(t.FromYears, t.Days)).ToArray(), dto.AnnualLeave.AgeMinimum, dto.AnnualLeave.UndergroundExtra),
            ceilings, dto.Sources.Leave.ToArray(), dto.Sources.Severance.ToArray());
    }

    /// <summary>
    /// Reads the rate history in order. Start dates must rise strictly, and each rate must lie
    /// strictly between 0 and 0.2 with a decision text of at most 80 characters.
    /// </summary>
    private static LateFeeRules ToLateFee(LateFeeDto dto, IReadOnlySet<string> knownSources)
    {
        var rates = new List<LateFeeRate>();
        foreach (var dtoRate in dto.Rates)
        {
            // The rates.Count >= 100 test comes before Add, so at most 100 rates are kept. Equal
            // start dates are rejected because the date comparison is <=.
            if (!Day(dtoRate.From, out var from) || dtoRate.Rate is <= 0m or >= 0.2m || !Text(dtoRate.Decision, 80) ||
                (rates.Count > 0 && from <= rates[^1].From) || rates.Count >= 100)
            {
                throw new CatalogFormatException("CALC_LATEFEE_INVALID");
            }
            rates.Add(new(from, dtoRate.Rate, dtoRate.Decision));
        }
        // At least one rate is required. An empty rates array passes the loop and is rejected
        // here.
        if (rates.Count == 0 || !SourceList(dto.Sources, knownSources) || dto.Note is not null && !Text(dto.Note, 600))
        {
            throw new CatalogFormatException("CALC_LATEFEE_INVALID");
        }
        return new(rates, dto.Sources.ToArray());
    }

    /// <summary>
    /// Converts penalty years in any input order and returns them sorted by year. Duplicates are
    /// found against the years already parsed, and more than 60 years throws.
    /// </summary>
    private static IReadOnlyList<PenaltyYear> ToPenalties(IReadOnlyList<PenaltyYearDto> years, IReadOnlySet<string> knownSources)
    {
        // A list counts as rising when it has 1–10 positive two-decimal amounts, each strictly
        // greater than the one before. For example, [100, 250, 400] passes, while [100, 100]
        // fails.
        bool Rising(IReadOnlyList<decimal> amounts) =>
            amounts is { Count: > 0 and <= 10 } && amounts.All(a => a > 0m && Money(a)) && amounts.Zip(amounts.Skip(1)).All(p => p.Second > p.First);
        var parsed = new List<PenaltyYear>();
        foreach (var y in years)
        {
            // Within an irregularity group, the second-degree amount may not exceed the
            // first-degree amount. Group keys must be unique within the year, as must information
            // keys.
            if (y.Year is < 2000 or > 2100 || parsed.Any(p => p.Year == y.Year) || parsed.Count >= MaxYears
                || y.Irregularity is not { Count: > 0 and <= 10 } || !y.Irregularity.All(g => IncentiveKey.IsMatch(g.Key) && Text(g.Label, 120) && g.FirstDegree > 0m && Money(g.FirstDegree) && g.SecondDegree > 0m && Money(g.SecondDegree) && g.SecondDegree <= g.FirstDegree) || y.Irregularity.Select(g => g.Key).Distinct(StringComparer.Ordinal).Count() != y.Irregularity.Count ||
                y.DocumentRate is <= 0m or >= 1m || !Rising(y.DetectionMinimums) || !Rising(y.SlipAmounts) ||
                y.DetectionMinimums.Count != y.SlipAmounts.Count ||
                !new[] { y.DocumentYearlyCap, y.SlipDetectionCap, y.SlipYearlyCap, y.ReductionLimit }.All(a => a > 0m && Money(a)) ||
                y.Information is not { Count: > 0 and <= 6 } || !y.Information.All(g => IncentiveKey.IsMatch(g.Key) && Text(g.Label, 120) && g.Amount > 0m && Money(g.Amount)) || y.Information.Select(g => g.Key).Distinct(StringComparer.Ordinal).Count() != y.Information.Count ||
                !SourceList(y.Sources, knownSources) || y.Note is not null && !Text(y.Note, 600))
            {
                throw new CatalogFormatException("CALC_PENALTY_INVALID");
            }
            parsed.Add(new(
                y.Year,
                y.Irregularity.Select(g => new IrregularityGroup(g.Key, g.Label, g.FirstDegree, g.SecondDegree)).ToArray(),
                y.DocumentRate, y.DetectionMinimums.ToArray(), y.DocumentYearlyCap,
                y.SlipAmounts.ToArray(), y.SlipDetectionCap, y.SlipYearlyCap,
                y.Information.Select(g => new InformationGroup(g.Key, g.Label, g.Amount)).ToArray(),
                y.ReductionLimit, y.Sources.ToArray()));
        }
        return parsed.OrderBy(p => p.Year).ToArray();
    }

    /// <summary>
    /// Calendar years must be 1–20 values in 2000–2100, strictly ascending. Holidays are limited to
    /// 400, with at least one known source cited.
    /// </summary>
    private static HolidayCalendar ToCalendar(CalendarDto dto, IReadOnlySet<string> knownSources)
    {
        if (dto.Years is not { Count: > 0 and <= 20 } ||
            dto.Years.Any(y => y is < 2000 or > 2100) || dto.Years.Zip(dto.Years.Skip(1)).Any(p => p.Second <= p.First) ||
            dto.Holidays.Count > 400 || !SourceList(dto.Sources, knownSources) || dto.Note is not null && !Text(dto.Note, 600))
        {
            throw new CatalogFormatException("CALC_CALENDAR_INVALID");
        }
        var holidays = new List<Holiday>();
        foreach (var h in dto.Holidays)
        {
            // Each holiday date must fall in one of the listed years and come strictly after the
            // previous holiday, so the list must already be sorted with no repeated date. The &&
            // clause binds tighter than the surrounding ||, so it only applies once a holiday has
            // been added.
            if (!Day(h.Date, out var date) || !dto.Years.Contains(date.Year) || !Text(h.Name, 80) || holidays.Count > 0 && date <= holidays[^1].Date)
            {
                throw new CatalogFormatException("CALC_CALENDAR_INVALID");
            }
            holidays.Add(new(date, h.Name, h.HalfDay));
        }
        return new(holidays, dto.Years.ToArray(), dto.Sources.ToArray());
    }

    /// <summary>
    /// Requires a start year in 2000–2100, four positive two-decimal amounts, three yyyy-MM-dd
    /// dates and a valid citation list. The dates are parsed straight into the result.
    /// </summary>
    private static EDocumentRules ToEDocuments(EDocumentsDto dto, IReadOnlySet<string> knownSources)
    {
        if (dto.FromYear is < 2000 or > 2100 ||
            !new[] { dto.InvoiceThreshold, dto.OnlineThreshold, dto.DispatchThreshold, dto.SmallArchiveLimit }
                .All(a => a > 0m && Money(a)) ||
            !Day(dto.ArchiveAllFrom, out var archiveAll) || !Day(dto.SmallArchiveUntil, out var smallUntil) ||
            !Day(dto.BalanceLedgerFrom, out var balance) || !SourceList(dto.Sources, knownSources) ||
            dto.Note is not null && !Text(dto.Note, 600))
        {
            throw new CatalogFormatException("CALC_EDOCUMENT_INVALID");
        }
        return new(dto.FromYear, dto.InvoiceThreshold, dto.OnlineThreshold, dto.DispatchThreshold,
            archiveAll, smallUntil, dto.SmallArchiveLimit, balance, dto.Sources.ToArray());
    }

    /// <summary>
    /// Exact ISO date parse with the invariant culture, so "2024-2-1" or a value with a time part
    /// is rejected.
    /// </summary>
    private static bool Day(string text, out DateOnly day) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out day);

    /// <summary>
    /// A citation list is valid only if it is non-empty, every ID is in the known set, and no ID
    /// repeats.
    /// </summary>
    private static bool SourceList(IReadOnlyList<string> ids, IReadOnlySet<string> knownSources) =>
        ids.Count > 0 && ids.All(knownSources.Contains) && ids.Distinct(StringComparer.Ordinal).Count() == ids.Count;

    private static bool Fraction(decimal value) => value is >= 0m and < 1m;

    /// <summary>
    /// An amount must lie in 0..Amounts.Max and have at most two decimal places. 12.50 passes,
    /// since decimal equality ignores trailing zeros, while 12.345 rounds to a different value and
    /// fails.
    /// </summary>
    private static bool Money(decimal value) =>
        value is >= 0m and <= Amounts.Max && decimal.Round(value, 2) == value;
    /// <summary>
    /// Text must be non-empty, within max characters, free of control characters and free of
    /// leading or trailing whitespace. For example, " Note" fails because Trim changes it.
    /// </summary>
    private static bool Text(string value, int max) =>
        value is { Length: > 0 } && value.Length <= max && !value.Any(char.IsControl) && value.Trim() == value;

    /// <summary>
    /// Matches "H" followed by two or three digits.
    /// </summary>
    private static readonly Regex SourceId = new("^H[0-9]{2,3}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Keys are 2–24 characters: a lowercase letter, then lowercase letters, digits or hyphens.
    /// </summary>
    private static readonly Regex IncentiveKey = new("^[a-z][a-z0-9-]{1,23}$", RegexOptions.CultureInvariant);
    private static readonly Regex WithholdingCode = new(@"^2\.1\.3\.[23]\.[0-9]{1,2}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Camel-case names, rejection of unknown or duplicate properties and of comments, required
    /// non-defaulted constructor parameters, enforced nullability and a nesting depth of 8 together
    /// make any deviation from the DTO shapes a JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Strict = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true, AllowDuplicateProperties = false,
        ReadCommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8,
    };

    /// <summary>
    /// Positional records bind JSON properties through constructor parameters. Under Strict,
    /// parameters without defaults are required, and those defaulted to null may be omitted.
    /// </summary>
    private sealed record CatalogDto(
        int SchemaVersion, long Sequence, IReadOnlyList<SourceDto> Sources,
        IReadOnlyList<PayrollYearDto> Payroll, string? Note = null,
        IReadOnlyList<TaxYearDto>? TaxYears = null,
        LaborDto? Labor = null, LateFeeDto? LateFee = null,
        IReadOnlyList<PenaltyYearDto>? Penalties = null,
        CalendarDto? Calendar = null, EDocumentsDto? EDocuments = null);
    private sealed record SourceDto(string Id, string Title, string Citation, string Url, string CheckedAt);
    private sealed record PeriodDto(
        int FromMonth, int ToMonth, decimal MinimumWage,
        decimal SgkFloor, decimal SgkCeiling, decimal EmployerSgk, IReadOnlyDictionary<string, decimal> Incentives);
    private sealed record RatesDto(decimal EmployeeSgk, decimal EmployeeUnemployment, decimal EmployerUnemployment, decimal StampDuty);
    private sealed record BracketDto(decimal? UpTo, decimal Rate);
    private sealed record AgiDto(
        decimal Self, decimal NonWorkingSpouse, decimal FirstTwoChildren,
        decimal ThirdChild, decimal FurtherChildren, decimal Cap, decimal TaxRate,
        bool MinimumWageNetFloor = false);
    private sealed record IncentiveDto(string Key, string Label);
    private sealed record PayrollYearDto(
        int Year, string Regime, IReadOnlyList<PeriodDto> Periods, RatesDto Rates,
        IReadOnlyList<BracketDto> IncomeTax, IReadOnlyList<IncentiveDto> Incentives,
        IReadOnlyList<string> Sources, AgiDto? Agi = null, string? Note = null);
    private sealed record VatWithholdingDto(string Code, string Label, int Numerator, int Denominator, string Buyers);
    private sealed record KeyedRateDto(string Key, string Label, decimal Rate);
    private sealed record FixedStampDto(string Label, decimal Amount);
    private sealed record TaxSourcesDto(
        IReadOnlyList<string> Vat, IReadOnlyList<string> Withholding,
        IReadOnlyList<string> Stamp, IReadOnlyList<string> Pos);
    private sealed record LeaveTierDto(int FromYears, int Days);
    private sealed record LeaveDto(IReadOnlyList<LeaveTierDto> Tiers, int AgeMinimum, int UndergroundExtra);
    private sealed record CeilingDto(string From, string To, decimal Amount);
    private sealed record LaborSourcesDto(IReadOnlyList<string> Leave, IReadOnlyList<string> Severance);
    private sealed record LaborDto(LeaveDto AnnualLeave, IReadOnlyList<CeilingDto> SeveranceCeilings, LaborSourcesDto Sources, string? Note = null);
    private sealed record LateFeeRateDto(string From, decimal Rate, string Decision);
    private sealed record LateFeeDto(IReadOnlyList<LateFeeRateDto> Rates, IReadOnlyList<string> Sources, string? Note = null);
    private sealed record HolidayDto(string Date, string Name, bool HalfDay = false);
    private sealed record EDocumentsDto(
        int FromYear, decimal InvoiceThreshold, decimal OnlineThreshold, decimal DispatchThreshold,
        string ArchiveAllFrom, string SmallArchiveUntil, decimal SmallArchiveLimit,
        string BalanceLedgerFrom, IReadOnlyList<string> Sources, string? Note = null);
    private sealed record CalendarDto(IReadOnlyList<int> Years, IReadOnlyList<HolidayDto> Holidays, IReadOnlyList<string> Sources, string? Note = null);
    private sealed record IrregularityDto(string Key, string Label, decimal FirstDegree, decimal SecondDegree);
    private sealed record InformationDto(string Key, string Label, decimal Amount);
    private sealed record PenaltyYearDto(
        int Year, IReadOnlyList<IrregularityDto> Irregularity, decimal DocumentRate,
        IReadOnlyList<decimal> DetectionMinimums, decimal DocumentYearlyCap, IReadOnlyList<decimal> SlipAmounts,
        decimal SlipDetectionCap, decimal SlipYearlyCap, IReadOnlyList<InformationDto> Information,
        decimal ReductionLimit, IReadOnlyList<string> Sources, string? Note = null);
    private sealed record TaxYearDto(
        int Year, decimal InvoiceLimit, IReadOnlyList<decimal> VatRates,
        IReadOnlyList<VatWithholdingDto> VatWithholding, IReadOnlyList<KeyedRateDto> IncomeWithholding,
        decimal StampDutyCap, IReadOnlyList<KeyedRateDto> StampPapers,
        IReadOnlyList<FixedStampDto> StampFixed, decimal BankTransactionTax,
        TaxSourcesDto Sources, string? Note = null);
}
