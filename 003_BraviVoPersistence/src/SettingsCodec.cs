/*
 * Converts an AppSettings record to and from string-keyed rows whose values are raw JSON text.
 * Decode starts from AppSettings.Default and folds each row into the record through Apply, which
 * creates an updated copy with `with` only when the key is known and the value passes its kind,
 * range, enumeration or pattern check. Rows that fail are ignored, so the field keeps its earlier
 * value. Encode runs the same regex helpers and limits in the other direction, so anything it
 * writes is accepted again by Decode.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using BraviVo.Presentation;

namespace BraviVo.Persistence;

/// <summary>
/// Decodes and encodes <see cref="AppSettings" /> from the flat, string-keyed rows it is stored in.
/// A row that is unreadable or whose value fails its range/enum check is skipped, leaving the
/// <see cref="AppSettings.Default" /> value.
/// </summary>
internal static partial class SettingsCodec
{
    // Source-generated regular expressions, compiled at build time.
    [GeneratedRegex(@"\A\d{1,5}(\.\d{1,5}){1,3}\z", RegexOptions.CultureInvariant)]
    private static partial Regex ReleaseVersion();

    [GeneratedRegex(@"\A[a-z0-9][a-z0-9-]{0,39}@\d{1,5}(\.\d{1,5}){1,3}\z", RegexOptions.CultureInvariant)]
    private static partial Regex DeclinedUpdate();

    /// <summary>
    /// Requires one of three prefixes, a colon and a lowercase id of 1 to 64 characters, e.g.
    /// "is:abc" matches but "is:" or "is:-a" does not.
    /// </summary>
    [GeneratedRegex(@"\A(is|hesap|uygulama):[a-z0-9][a-z0-9-]{0,63}\z", RegexOptions.CultureInvariant)]
    private static partial Regex FavoriteKey();

    /// <summary>
    /// Exactly two dot-separated groups of 1 to 3 digits, so "1.0" matches while "1.0.0" and
    /// "1000.1" do not.
    /// </summary>
    [GeneratedRegex(@"\A[0-9]{1,3}\.[0-9]{1,3}\z", RegexOptions.CultureInvariant)]
    internal static partial Regex NoticeVersion();

    /// <summary>
    /// Step ids start with a lowercase letter and are 1 to 32 characters long.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9-]{0,31}\z", RegexOptions.CultureInvariant)]
    private static partial Regex StepId();

    /// <summary>
    /// Allows 1 to 64 characters of lowercase alphanumerics, dots and hyphens that neither start
    /// nor end with a dot or hyphen: "a" matches through the optional group, while "a-" and ".a"
    /// fail.
    /// </summary>
    [GeneratedRegex(@"\A[a-z0-9](?:[a-z0-9.-]{0,62}[a-z0-9])?\z", RegexOptions.CultureInvariant)]
    private static partial Regex UpdateSource();

    /// <summary>
    /// Tab ids need 3 to 40 characters, so "ab" fails and "abc" matches.
    /// </summary>
    [GeneratedRegex(@"\A[a-z][a-z0-9-]{2,39}\z", RegexOptions.CultureInvariant)]
    private static partial Regex TabId();

    /// <summary>
    /// Holds the same 23 keys that Apply recognizes and Encode writes.
    /// </summary>
    public static readonly IReadOnlyList<string> Keys =
    [
        "ui.showTechnicalDetails",
        "history.retentionDays",
        "scan.onStartup",
        "update.consent",
        "update.lastCheck",
        "support.remoteAcknowledged",
        "update.cardCollapsedFor",
        "update.consentSource",
        "tray.keepRunning",
        "tray.openOnCard",
        "startup.withWindows",
        "apps.view",
        "install.updateDeclined",
        "home.favorites",
        "ui.theme",
        "update.lastSeenVersion",
        "update.consentNotice",
        "startup.noticeShown",
        "home.firstStepsDone",
        "home.firstStepsHidden",
        "terms.acceptedVersion",
        "terms.acceptedAt",
        "tabs.open"
    ];

    /// <summary>
    /// Rows are applied in the order given, so if a key appears twice the later valid row wins. An
    /// empty sequence returns AppSettings.Default unchanged.
    /// </summary>
    public static AppSettings Decode(IEnumerable<KeyValuePair<string, string>> stored)
    {
        var settings = AppSettings.Default;
        foreach (var (key, raw) in stored)
        {
            try
            {
                // JsonDocument rents pooled buffers, so it is disposed after each row. Apply
                // copies out every value it keeps with GetString or GetBoolean, so nothing refers
                // to the document afterwards.
                using var value = JsonDocument.Parse(raw);
                settings = Apply(settings, key, value);
            }
            catch (JsonException)
            {
                // A corrupt row falls back to the default for that one setting.
            }
        }
        return settings;
    }

    /// <summary>
    /// Each arm's when guard must hold, or matching falls through to the discard arm, which returns
    /// the record unchanged. Booleans need a JSON true/false literal, so "1" or "\"true\"" are
    /// ignored. Retention days must be an integral number from 1 to 365, so 30 is taken and 400 or
    /// 7.5 are not. Timestamps must match the millisecond UTC pattern written by Iso. An array's
    /// length cap applies before filtering, so 17 entries are rejected even if some are invalid.
    /// Otherwise non-string or mismatching elements are dropped one by one and duplicates removed.
    /// A null element becomes "" and fails its regex, which is why the `!` holds.
    /// </summary>
    private static AppSettings Apply(AppSettings settings, string key, JsonDocument value) => key switch
    {
        "ui.showTechnicalDetails" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { ShowTechnicalDetails = value.RootElement.GetBoolean() },
        "history.retentionDays" when value.RootElement.ValueKind == JsonValueKind.Number
                                     && value.RootElement.TryGetInt32(out var days) && days is >= 1 and <= 365 =>
            settings with { RetentionDays = days },
        "scan.onStartup" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { ScanOnStartup = value.RootElement.GetBoolean() },
        "update.consent" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { UpdateConsent = value.RootElement.GetBoolean() },
        "update.lastCheck"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && DateTimeOffset.TryParseExact(value.RootElement.GetString(), "yyyy-MM-ddTHH:mm:ss.fffZ",
                     CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                     out var checkedAt) =>
            settings with { UpdateLastCheck = checkedAt },
        "support.remoteAcknowledged" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { RemoteSupportAcknowledged = value.RootElement.GetBoolean() },
        "update.cardCollapsedFor"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && ReleaseVersion().IsMatch(value.RootElement.GetString() ?? "") =>
            settings with { UpdateCardCollapsedFor = value.RootElement.GetString() },
        "update.consentSource"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && UpdateSource().IsMatch(value.RootElement.GetString() ?? "") =>
            settings with { UpdateConsentSource = value.RootElement.GetString() },
        "tray.keepRunning" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { KeepRunningInTray = value.RootElement.GetBoolean() },
        "tray.openOnCard" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { OpenOnCardInsert = value.RootElement.GetBoolean() },
        "startup.withWindows" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { StartWithWindows = value.RootElement.GetBoolean() },
        "apps.view"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && value.RootElement.GetString() is "benim" or "tum" =>
            settings with { AppsView = value.RootElement.GetString() },
        "install.updateDeclined"
            when value.RootElement.ValueKind == JsonValueKind.Array && value.RootElement.GetArrayLength() <= 16 =>
            settings with
            {
                ToolUpdateDeclined = value.RootElement.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString())
                    .Where(p => DeclinedUpdate().IsMatch(p ?? ""))
                    .Distinct(StringComparer.Ordinal).ToArray()!
            },
        "home.favorites"
            when value.RootElement.ValueKind == JsonValueKind.Array && value.RootElement.GetArrayLength() <= 48 =>
            settings with
            {
                Favorites = value.RootElement.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString())
                    .Where(favorite => FavoriteKey().IsMatch(favorite ?? ""))
                    .Distinct(StringComparer.Ordinal).ToArray()!
            },
        "ui.theme"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && value.RootElement.GetString() is "acik" or "koyu" or "sistem" =>
            settings with { Theme = value.RootElement.GetString() },
        "update.lastSeenVersion"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && ReleaseVersion().IsMatch(value.RootElement.GetString() ?? "") =>
            settings with { LastSeenVersion = value.RootElement.GetString() },
        "update.consentNotice"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && NoticeVersion().IsMatch(value.RootElement.GetString() ?? "") =>
            settings with { UpdateConsentNotice = value.RootElement.GetString() },
        "startup.noticeShown" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { StartupNoticeShown = value.RootElement.GetBoolean() },
        "home.firstStepsDone"
            when value.RootElement.ValueKind == JsonValueKind.Array && value.RootElement.GetArrayLength() <= 8 =>
            settings with
            {
                FirstStepsDone = value.RootElement.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString())
                    .Where(id => StepId().IsMatch(id ?? "")).Distinct(StringComparer.Ordinal).ToArray()!
            },
        "home.firstStepsHidden" when value.RootElement.ValueKind is JsonValueKind.True or JsonValueKind.False =>
            settings with { FirstStepsHidden = value.RootElement.GetBoolean() },
        "terms.acceptedVersion"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && NoticeVersion().IsMatch(value.RootElement.GetString() ?? "") =>
            settings with { TermsAcceptedVersion = value.RootElement.GetString() },
        "terms.acceptedAt"
            when value.RootElement.ValueKind == JsonValueKind.String
                 && DateTimeOffset.TryParseExact(value.RootElement.GetString(), "yyyy-MM-ddTHH:mm:ss.fffZ",
                     CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                     out var acceptedAt) =>
            settings with { TermsAcceptedAt = acceptedAt },
        "tabs.open"
            when value.RootElement.ValueKind == JsonValueKind.Array && value.RootElement.GetArrayLength() <= 16 =>
            settings with
            {
                OpenTabs = value.RootElement.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString())
                    .Where(id => TabId().IsMatch(id ?? "")).Distinct(StringComparer.Ordinal).ToArray()!
            },
        _ => settings
    };

    /// <summary>
    /// Builds rows in a fixed order. Every value is passed through the same checks Decode applies,
    /// so a round trip keeps it.
    /// </summary>
    public static List<(string Key, string RawJson)> Encode(AppSettings settings)
    {
        // These three rows are always written. Retention is clamped to Decode's accepted range, so
        // 0 is stored as 1 and 1000 as 365.
        var rows = new List<(string, string)>
        {
            ("ui.showTechnicalDetails", settings.ShowTechnicalDetails ? "true" : "false"),
            ("history.retentionDays",
                Math.Clamp(settings.RetentionDays, 1, 365)
                    .ToString(CultureInfo.InvariantCulture)),
            ("scan.onStartup", settings.ScanOnStartup ? "true" : "false")
        };

        // "Not yet asked" is preserved as an absent row, not as "false".
        if (settings.UpdateConsent is { } asked)
        {
            rows.Add(("update.consent", asked ? "true" : "false"));
        }

        if (settings.UpdateLastCheck is { } checkedAt)
        {
            // Iso gives the exact pattern Decode parses, and serializing it adds the JSON quotes
            // that make the value a String kind. When there is no timestamp, no row is written and
            // decoding keeps the default.
            rows.Add(("update.lastCheck", JsonSerializer.Serialize(Iso(checkedAt))));
        }

        // Only true is stored. When it is false, no row exists and decoding falls back to the
        // default value.
        if (settings.RemoteSupportAcknowledged)
        {
            rows.Add(("support.remoteAcknowledged", "true"));
        }

        // ReleaseVersion needs 2 to 4 dot-separated groups of 1 to 5 digits, e.g. "1.2.3" passes
        // and "v1.2" fails. A null or failing value is written as JSON null, which Decode's String
        // guard rejects, leaving the default.
        rows.Add(("update.cardCollapsedFor",
            settings.UpdateCardCollapsedFor is { } collapsed && ReleaseVersion().IsMatch(collapsed)
                ? JsonSerializer.Serialize(collapsed)
                : "null"));
        // Same scheme as above, using the UpdateSource pattern: valid names are written as JSON
        // strings and anything else as null.
        rows.Add(("update.consentSource",
            settings.UpdateConsentSource is { } consentSource && UpdateSource().IsMatch(consentSource)
                ? JsonSerializer.Serialize(consentSource)
                : "null"));
        rows.Add(("tray.keepRunning", settings.KeepRunningInTray ? "true" : "false"));
        rows.Add(("tray.openOnCard", settings.OpenOnCardInsert ? "true" : "false"));
        // Three states are kept: true, false, or JSON null when no value is set, which Decode
        // ignores.
        rows.Add(("startup.withWindows",
            settings.StartWithWindows switch
            {
                true => "true",
                false => "false",
                _ => "null"
            }));
        // Only the two recognized view names are written as strings. Any other value is stored as
        // null.
        rows.Add(("apps.view",
            settings.AppsView is "benim" or "tum" ? JsonSerializer.Serialize(settings.AppsView) : "null"));
        // Invalid entries are removed and duplicates dropped before the cap of 16, so the written
        // array always fits Decode's limit. For example, 20 distinct valid entries keep the first
        // 16. A null list is written as [].
        rows.Add(("install.updateDeclined",
            JsonSerializer.Serialize((settings.ToolUpdateDeclined ?? Array.Empty<string>())
                    .Where(key => DeclinedUpdate().IsMatch(key)).Distinct(StringComparer.Ordinal)
                    .Take(16)
                .ToArray())));
        // Same filtering as above with Decode's favorites limit of 48.
        rows.Add(("home.favorites",
            JsonSerializer.Serialize((settings.Favorites ?? Array.Empty<string>())
                    .Where(key => FavoriteKey().IsMatch(key)).Distinct(StringComparer.Ordinal)
                    .Take(48)
                .ToArray())));
        // Only the three recognized theme names are written. Other values become null and decode
        // to the default theme.
        rows.Add(("ui.theme",
            settings.Theme is "acik" or "koyu" or "sistem" ? JsonSerializer.Serialize(settings.Theme) : "null"));
        rows.Add(("update.lastSeenVersion",
            settings.LastSeenVersion is { } lastSeenVersion && ReleaseVersion().IsMatch(lastSeenVersion)
                ? JsonSerializer.Serialize(lastSeenVersion)
                : "null"));
        // Must match NoticeVersion, the same check Decode uses for this key.
        rows.Add(("update.consentNotice",
            settings.UpdateConsentNotice is { } consentNotice && NoticeVersion().IsMatch(consentNotice)
                ? JsonSerializer.Serialize(consentNotice)
                : "null"));
        rows.Add(("startup.noticeShown", settings.StartupNoticeShown ? "true" : "false"));
        // Step ids are filtered and deduplicated, then capped at Decode's limit of 8.
        rows.Add(("home.firstStepsDone",
            JsonSerializer.Serialize((settings.FirstStepsDone ?? Array.Empty<string>())
                    .Where(id => StepId().IsMatch(id))
                    .Distinct(StringComparer.Ordinal)
                    .Take(8)
                .ToArray())));
        rows.Add(("home.firstStepsHidden", settings.FirstStepsHidden ? "true" : "false"));
        // Uses the same two-group NoticeVersion pattern as the consent notice.
        rows.Add(("terms.acceptedVersion",
            settings.TermsAcceptedVersion is { } terms && NoticeVersion().IsMatch(terms)
                ? JsonSerializer.Serialize(terms)
                : "null"));
        // No pattern check is needed here because Iso always produces the exact format Decode
        // parses.
        rows.Add(("terms.acceptedAt",
            settings.TermsAcceptedAt is { } termsAt ? JsonSerializer.Serialize(Iso(termsAt)) : "null"));
        // Tab ids are capped at 16 after filtering, matching Decode's array limit for this key.
        rows.Add(("tabs.open",
            JsonSerializer.Serialize((settings.OpenTabs ?? Array.Empty<string>())
                    .Where(id => TabId().IsMatch(id))
                    .Distinct(StringComparer.Ordinal)
                    .Take(16)
                .ToArray())));

        return rows;
    }

    /// <summary>
    /// Converts to UTC before formatting, so a +03:00 time is written three hours earlier with a Z
    /// suffix. "fff" keeps only milliseconds, so ticks below a millisecond are dropped and a
    /// decoded value can differ slightly from the one encoded.
    /// </summary>
    private static string Iso(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
}
