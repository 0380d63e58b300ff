/*
 * Checks register records against storage limits and converts register settings to and from
 * JSON-encoded text rows keyed by setting name. Validate runs its checks in a fixed order and
 * throws InvalidOperationException carrying a code string at the first breach. Iso, TryInstant and
 * Millis share one instant shape: UTC, millisecond precision, a literal Z. A value truncated by
 * Millis and written by Iso parses back through TryInstant to the same instant. EncodeSettings
 * writes one JSON literal per key, and DecodeSettings reads those rows leniently, collecting the
 * threshold parts and rebuilding them after the loop, so the order of threshold rows does not
 * matter.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using BraviVo.Core;
using BraviVo.Presentation;

namespace BraviVo.Persistence;

/// <summary>
/// Persistence rules of the register aggregate. Persistence owns the storage envelope
/// (max lengths, allowed text) and the instant encoding; identity numbers, hashes and
/// thresholds are checked through Core.
/// </summary>
public static class RegisterRules
{
    /// <summary>Setting keys owned by the register.</summary>
    public static readonly IReadOnlyList<string> SettingKeys =
    [
        "certs.consent",
        "certs.consentNotice",
        "certs.urgentDays",
        "certs.approachingDays",
        "certs.noticeDays",
        "certs.lastCheck",
        "certs.lastCheckDay",
        "certs.autoAdd",
        "certs.hashKey",
        "certs.declined",
    ];

    /// <summary>Validates a certificate record against the register envelope; throws on breach.</summary>
    public static void Validate(RegisterRecord record)
    {
        // Id must be non-blank and at most 64 characters; because checks run in sequence, a record
        // with several breaches reports only the first code.
        if (string.IsNullOrWhiteSpace(record.Id) || record.Id.Length > 64)
        {
            throw new InvalidOperationException("REGISTER_ID_INVALID");
        }

        if (string.IsNullOrWhiteSpace(record.FirmName) || record.FirmName.Length > RegisterRecord.MaxFirmName)
        {
            throw new InvalidOperationException("REGISTER_FIRM_INVALID");
        }

        // The three hash fields are optional: null passes, and any present value must pass
        // RegisterHash.IsDigest. All three share one code, so the message does not say which field
        // failed.
        if (record.FirmVknHash is not null && !RegisterHash.IsDigest(record.FirmVknHash))
        {
            throw new InvalidOperationException("REGISTER_HASH_INVALID");
        }

        if (record.SerialHash is not null && !RegisterHash.IsDigest(record.SerialHash))
        {
            throw new InvalidOperationException("REGISTER_HASH_INVALID");
        }

        if (record.HolderHash is not null && !RegisterHash.IsDigest(record.HolderHash))
        {
            throw new InvalidOperationException("REGISTER_HASH_INVALID");
        }

        // A Kep record may carry neither a serial hash nor a holder hash; either one present
        // rejects the record even when it is a well-formed digest.
        if (record.Kind == RegisterKind.Kep && (record.SerialHash is not null || record.HolderHash is not null))
        {
            throw new InvalidOperationException("REGISTER_KEP_HASH");
        }

        // A holder name is allowed only on Nes records and must be 1 to MaxHolderName characters
        // long; an empty string is rejected by the "or 0" pattern.
        if (record.HolderName is not null
            && (record.Kind != RegisterKind.Nes || record.HolderName.Length is > RegisterRecord.MaxHolderName or 0))
        {
            throw new InvalidOperationException("REGISTER_HOLDER_INVALID");
        }

        // Both the Valid and Check states are accepted for the firm identity number.
        if (record.FirmVkn is not null
            && IdentityNumbers.ValidateFirm(record.FirmVkn).State is not VknState.Valid and not VknState.Check)
        {
            throw new InvalidOperationException("REGISTER_VKN_INVALID");
        }

        // A holder identity number is allowed only on e-signature records, and it must validate as
        // Valid or Check.
        if (record.HolderTckn is not null
            && (record.Kind != RegisterKind.Nes
                || Tckn.Validate(record.HolderTckn).State is not VknState.Valid and not VknState.Check))
        {
            throw new InvalidOperationException("REGISTER_TCKN_INVALID");
        }

        // Email must be exactly Valid; unlike the identity numbers above, the Check state is
        // rejected here.
        if (record.ContactEmail is not null
            && CustomerContact.ValidateEmail(record.ContactEmail).State != VknState.Valid)
        {
            throw new InvalidOperationException("REGISTER_EMAIL_INVALID");
        }

        // The phone must already be in normalized form; this method only tests it and never
        // rewrites the record.
        if (record.ContactPhone is not null && !CustomerContact.IsNormalizedPhone(record.ContactPhone))
        {
            throw new InvalidOperationException("REGISTER_PHONE_INVALID");
        }

        // The renewal step range is 0 to 4 inclusive, so -1 or 5 throws.
        if (record.RenewalStep is < 0 or > 4)
        {
            throw new InvalidOperationException("REGISTER_STEP_INVALID");
        }

        // Owner, Note and ProviderCode are optional and only their lengths are checked;
        // ProviderCode is capped at 60 characters.
        if (record.Owner is { Length: > RegisterRecord.MaxText } || record.Note is { Length: > RegisterRecord.MaxNote } || record.ProviderCode is { Length: > 60 })
        {
            throw new InvalidOperationException("REGISTER_TEXT_TOO_LONG");
        }
    }

    /// <summary>The canonical register instant: UTC, millisecond precision, a literal Z.</summary>
    public static string Iso(DateTimeOffset value)
    {
        // Converting to UTC first means 12:00:00.1234 at +03:00 is written as 09:00:00.123Z; "fff"
        // keeps whole milliseconds and drops the remaining ticks.
        return value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
    }

    /// <summary>Strict canonical instant: exactly yyyy-MM-ddTHH:mm:ss.fffZ.</summary>
    public static bool TryInstant(string value, out DateTimeOffset instant)
    {
        // The exact format rejects any other shape, such as seconds without milliseconds or a
        // numeric offset; the two styles give the parsed instant a zero offset.
        return DateTimeOffset.TryParseExact(
            value,
            "yyyy-MM-ddTHH:mm:ss.fffZ",
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out instant);
    }

    /// <summary>Truncates to millisecond precision (the canonical resolution).</summary>
    public static DateTimeOffset Millis(DateTimeOffset value)
    {
        var utc = value.ToUniversalTime();
        // With 10,000 ticks per millisecond, a tick count of 1,234,567 loses its remainder of
        // 4,567 and becomes 1,230,000, so sub-millisecond time is dropped rather than rounded.
        var ticks = utc.Ticks - (utc.Ticks % TimeSpan.TicksPerMillisecond);
        return new DateTimeOffset(ticks, TimeSpan.Zero);
    }

    /// <summary>
    /// Encodes the settings as JSON-encoded TEXT rows (strings quoted, booleans and numbers bare).
    /// </summary>
    public static IReadOnlyList<(string Key, string Value)> EncodeSettings(
        RegisterSettings settings,
        IFieldProtector protector)
    {
        // If Create rejects the current threshold combination, defaults are stored instead, so an
        // invalid triple is never persisted.
        var thresholds = RegisterThresholds.Create(
            settings.Thresholds.UrgentDays,
            settings.Thresholds.ApproachingDays,
            settings.Thresholds.NoticeDays) ?? RegisterThresholds.Default;
        // Every value is a JSON literal, so DecodeSettings can parse each row with JsonDocument. A
        // consent notice that fails the NoticeVersion pattern is stored as null. The hash key is
        // written through the protector, and only when HashKeyBytes decodes it. Declined keeps
        // only digests, removes duplicates, and then keeps the last MaxDeclined entries.
        return
        [
            ("certs.consent", settings.Consent ? "true" : "false"),
            ("certs.consentNotice", settings.ConsentNotice is not null && SettingsCodec.NoticeVersion().IsMatch(settings.ConsentNotice)
                ? JsonSerializer.Serialize(settings.ConsentNotice)
                : "null"),
            ("certs.urgentDays", thresholds.UrgentDays.ToString(CultureInfo.InvariantCulture)),
            ("certs.approachingDays", thresholds.ApproachingDays.ToString(CultureInfo.InvariantCulture)),
            ("certs.noticeDays", JsonSerializer.Serialize(thresholds.NoticeDays)),
            ("certs.lastCheck", settings.LastCheck is { } lastCheck
                ? JsonSerializer.Serialize(Iso(lastCheck))
                : "null"),
            ("certs.lastCheckDay", settings.LastCheckDay is { } lastCheckDay
                ? JsonSerializer.Serialize(lastCheckDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                : "null"),
            ("certs.autoAdd", settings.AutoAdd ? "true" : "false"),
            ("certs.hashKey", settings.HashKeyBytes() is not null
                ? JsonSerializer.Serialize(ProtectedField.Protect(protector, settings.HashKey))
                : "null"),
            ("certs.declined", JsonSerializer.Serialize(
                settings.Declined.Where(RegisterHash.IsDigest).Distinct(StringComparer.Ordinal).TakeLast(RegisterSettings.MaxDeclined).ToArray())),
        ];
    }

    /// <summary>
    /// Decodes stored setting rows. Lenient per key — a malformed row contributes nothing and
    /// defaults apply — and the result is normalised: thresholds are rebuilt from the stored
    /// values, and a hash key that does not decode is dropped.
    /// </summary>
    public static RegisterSettings DecodeSettings(
        IEnumerable<(string Key, string Value)> stored,
        IFieldProtector protector)
    {
        // Each recognised row replaces one field through a with-expression, so absent rows keep
        // their defaults and a later duplicate row overrides an earlier one.
        var settings = RegisterSettings.Default;
        // The threshold parts are held aside rather than applied row by row, because Create has to
        // judge all three together once every row has been read.
        int? urgentDays = null;
        int? approachingDays = null;
        IReadOnlyList<int>? noticeDays = null;
        foreach (var (key, value) in stored)
        {
            // Only JsonException is caught: a row whose text is not JSON is skipped, and the loop
            // goes on to the next row.
            try
            {
                using var document = JsonDocument.Parse(value);
                var element = document.RootElement;
                // Unknown keys, and rows whose value has the wrong JSON kind or fails a guard,
                // match no case and change nothing.
                switch (key)
                {
                    case "certs.consent" when element.ValueKind is JsonValueKind.False or JsonValueKind.True:
                        settings = settings with { Consent = element.GetBoolean() };
                        break;
                    case "certs.consentNotice"
                        when element.ValueKind == JsonValueKind.String && SettingsCodec.NoticeVersion().IsMatch(element.GetString() ?? ""):
                        settings = settings with { ConsentNotice = element.GetString() };
                        break;
                    // TryGetInt32 rejects fractions and out-of-range numbers, so 1.5 or 3000000000
                    // leaves the default in place.
                    case "certs.urgentDays" when element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var urgent):
                        urgentDays = urgent;
                        break;
                    case "certs.approachingDays" when element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var approaching):
                        approachingDays = approaching;
                        break;
                    // An array longer than 8 is ignored as a whole; in a shorter one, non-integer
                    // entries are dropped, so [7, "x", 30] yields [7, 30].
                    case "certs.noticeDays"
                        when element.ValueKind == JsonValueKind.Array && element.GetArrayLength() <= 8:
                        noticeDays = element.EnumerateArray()
                            .Where(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out _))
                            .Select(e => e.GetInt32())
                            .ToArray();
                        break;
                    // Only the exact canonical shape is accepted, so "2020-01-01T10:00:00Z"
                    // without milliseconds is ignored.
                    case "certs.lastCheck"
                        when element.ValueKind == JsonValueKind.String && TryInstant(element.GetString() ?? "", out var checkedAt):
                        settings = settings with { LastCheck = checkedAt };
                        break;
                    case "certs.lastCheckDay"
                        when element.ValueKind == JsonValueKind.String
                             && DateOnly.TryParseExact(element.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day):
                        settings = settings with { LastCheckDay = day };
                        break;
                    case "certs.autoAdd" when element.ValueKind is JsonValueKind.False or JsonValueKind.True:
                        settings = settings with { AutoAdd = element.GetBoolean() };
                        break;
                    // A stored key that does not unprotect to exactly 44 characters is skipped,
                    // leaving the default key.
                    case "certs.hashKey" when element.ValueKind == JsonValueKind.String && element.GetString() is { } protectedKey:
                        if (ProtectedField.Unprotect(protector, protectedKey) is { Length: 44 } key44)
                        {
                            settings = settings with { HashKey = key44 };
                        }

                        break;
                    // An array longer than MaxDeclined is ignored entirely, whereas encoding trims
                    // to the last MaxDeclined. Non-string entries and non-digests are dropped, and
                    // duplicates collapse to their first occurrence.
                    case "certs.declined"
                        when element.ValueKind == JsonValueKind.Array && element.GetArrayLength() <= RegisterSettings.MaxDeclined:
                        settings = settings with
                        {
                            Declined = element.EnumerateArray()
                                .Where(e => e.ValueKind == JsonValueKind.String)
                                .Select(e => e.GetString()!)
                                .Where(RegisterHash.IsDigest)
                                .Distinct(StringComparer.Ordinal)
                                .ToArray(),
                        };
                        break;
                }
            }
            catch (JsonException)
            {
                // Malformed row: contributes nothing; defaults apply.
            }
        }

        // Each missing part takes its default: if only urgentDays 5 was stored, Create receives 5
        // plus the default approaching and notice values. If Create rejects the result, the
        // thresholds already on settings, which are the defaults, remain.
        var defaults = RegisterThresholds.Default;
        settings = settings with
        {
            Thresholds = RegisterThresholds.Create(urgentDays ?? defaults.UrgentDays, approachingDays ?? defaults.ApproachingDays, noticeDays ?? defaults.NoticeDays) ?? settings.Thresholds,
            HashKey = settings.HashKeyBytes() is null ? null : settings.HashKey,
        };
        return settings;
    }
}
