using System.Globalization;
using System.Text.RegularExpressions;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Names of the database copies a plugin keeps under Yedek/otomatik and mirrors: a daily copy
/// "yedek-20250131-235959.db" (UTC time in the name); the copy before an operation has the same
/// form under islem-oncesi/. Older releases wrote it beside the daily ones as
/// "islem-oncesi-20250131-235959.db".
/// </summary>
public static partial class PluginBackupNames
{
    /// <summary>Daily copies are kept one per day for this many days.</summary>
    public const int DailyDays = 14;

    /// <summary>This many copies taken before an operation are kept.</summary>
    public const int BeforeOperationKept = 5;

    private const long DayMs = 86_400_000;

    [GeneratedRegex(@"\A(yedek|islem-oncesi)-([0-9]{8}-[0-9]{6})\.db\z", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();

    public static bool IsRecognised(string name) => Time(name) is not null;

    public static bool IsOldOperationName(string name) =>
        IsRecognised(name) && name.StartsWith("islem-oncesi-", StringComparison.Ordinal);

    /// <summary>The time in the name as Unix milliseconds; an unrecognised name sorts first.</summary>
    public static long NameTime(string name) => Time(name) ?? long.MinValue;

    /// <summary>Taken at or before now and within the daily window.</summary>
    public static bool IsCurrent(string name, long nowMs) =>
        Time(name) is { } at && at <= nowMs && nowMs - at < DailyDays * DayMs;

    /// <summary>Every name but the newest current copy of each day.</summary>
    public static IReadOnlyList<string> DailyToDelete(IReadOnlyList<string> names, long nowMs)
    {
        var keep = names.Where(n => IsCurrent(n, nowMs)).GroupBy(n => NameTime(n) / DayMs)
            .Select(day => day.MaxBy(NameTime)!).ToHashSet(StringComparer.Ordinal);
        return names.Where(n => !keep.Contains(n)).ToList();
    }

    /// <summary>Every name but the newest <see cref="BeforeOperationKept"/>.</summary>
    public static IReadOnlyList<string> BeforeOperationToDelete(IReadOnlyList<string> names) =>
        names.OrderByDescending(NameTime).Skip(BeforeOperationKept).ToList();

    private static long? Time(string name)
    {
        var match = Pattern().Match(name);
        return match.Success && DateTime.TryParseExact(match.Groups[2].Value, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? new DateTimeOffset(at, TimeSpan.Zero).ToUnixTimeMilliseconds()
            : null;
    }
}

/// <summary>Limits of the backup mirror (yedek.klasor).</summary>
public sealed record PluginMirrorLimits(int FilesPerDay, long FileBytes, long TotalBytes, int KeepNewest)
{
    public static readonly PluginMirrorLimits Default = new(24, PluginPermissionCatalog.MirrorFileBytes, 4L << 30, 3);
}
