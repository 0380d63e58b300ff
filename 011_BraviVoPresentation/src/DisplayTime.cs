namespace BraviVo.Presentation;

/// <summary>Formats timestamps in <c>Europe/Istanbul</c> for display in the UI.</summary>
public static class DisplayTime
{
    /// <summary>
    /// Resolved once when the class is first used; a change to the machine's zone settings later is
    /// not picked up until restart.
    /// </summary>
    private static readonly TimeZoneInfo Zone = Resolve();
    private static readonly System.Globalization.CultureInfo Turkish =
        System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Full date-and-time stamp, e.g. <c>05.05.2026 14:02</c>.</summary>
    public static string Format(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, Zone).ToString("dd.MM.yyyy HH:mm", Turkish);

    /// <summary>Time-of-day only, e.g. <c>14:02</c>.</summary>
    public static string FormatTime(DateTimeOffset utc) =>
        TimeZoneInfo.ConvertTime(utc, Zone).ToString("HH:mm", Turkish);

    private static TimeZoneInfo Resolve()
    {
        // On a machine without this zone id, times fall back to the local zone, so stamps may then
        // be off from Istanbul time.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Local; }
        catch (InvalidTimeZoneException) { return TimeZoneInfo.Local; }
    }
}
