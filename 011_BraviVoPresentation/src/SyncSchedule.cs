/*
 * Computes the next run time of a sync task: now is converted to the zone's wall-clock time, then
 * a daily, chosen-weekday or every-N-hours schedule picks the moment, and any other kind or
 * missing setting yields null.
 */
using System;
using System.Linq;
using BraviVo.Esitleme;

namespace BraviVo.Presentation;

/// <summary>Görev zamanlamasından bir sonraki çalışma anını hesaplar.</summary>
public static class SyncSchedule
{
    /// <summary>Verilen saat dilimindeki yerel saatle bir sonraki çalışma anı; zamanlama eksikse ya da elle çalışıyorsa <c>null</c>.</summary>
    public static DateTime? Next(Zamanlama schedule, DateTimeOffset now, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTime(now, zone).DateTime;
        switch (schedule.Tur)
        {
            case ZamanlamaTuru.Gunluk when schedule.Saat is { } daily:
                {
                    var today = local.Date + daily.ToTimeSpan();
                    // Strictly later: at 14:00 with 09:00 set, the result is tomorrow 09:00; at
                    // exactly 09:00 it is also tomorrow.
                    return today > local ? today : today.AddDays(1);
                }
            case ZamanlamaTuru.SecilenGunler when schedule.Saat is { } weekly && schedule.Gunler is { Count: > 0 } days:
                // Offset 7 catches today's weekday again after its time has passed.
                for (var offset = 0; offset <= 7; offset++)
                {
                    var candidate = local.Date.AddDays(offset) + weekly.ToTimeSpan();
                    if (candidate > local && days.Contains(candidate.DayOfWeek))
                        return candidate;
                }
                return null;
            case ZamanlamaTuru.SaatteBir when schedule.SaatAraligi is int hours && hours > 0:
                return local.AddHours(hours);
        }
        return null;
    }
}
