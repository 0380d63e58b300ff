/*
 * Finds a process by id and acts on it only after confirming it runs the expected executable and
 * started no later than the recorded time plus a small margin. The second check keeps a newer
 * process that reused the same id from being matched. Calisiyor only performs the checks;
 * Sonlandir also waits for exit and then kills. Every lookup or access failure yields false
 * instead of throwing.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace BraviVo.Esitleme.Windows;

public static class IsciSureci
{
    /// <summary>Başlangıç zamanı karşılaştırmasındaki pay.</summary>
    static readonly TimeSpan Pay = TimeSpan.FromSeconds(2);

    public static bool Calisiyor(int surecNo, string exeYolu, DateTimeOffset calismaBaslangici)
        => Uygula(surecNo, exeYolu, calismaBaslangici, static _ => true);

    /// <summary>
    /// Returns true once the process matched, whether it exited within the wait or had to be
    /// killed. Kill(false) ends only this process, not its children.
    /// </summary>
    public static bool Sonlandir(int surecNo, string exeYolu, DateTimeOffset calismaBaslangici, TimeSpan bekleme)
        => Uygula(surecNo, exeYolu, calismaBaslangici,
            p => { if (!p.WaitForExit(bekleme)) p.Kill(false); return true; });

    static bool Uygula(int surecNo, string exeYolu, DateTimeOffset baslangic, Func<Process, bool> eylem)
    {
        try
        {
            using var p = Process.GetProcessById(surecNo);

            string? alinan = p.MainModule?.FileName;

            if (alinan == null || !string.Equals(alinan, exeYolu, StringComparison.OrdinalIgnoreCase)) return false;

            // Example: recorded start 10:00:00 UTC; a process that started at 10:00:01 passes, one
            // that started at 10:00:03 is rejected.
            if (p.StartTime.ToUniversalTime() > baslangic.UtcDateTime + Pay) return false;

            return eylem(p);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or Win32Exception or NotSupportedException)
        {
            return false;
        }
    }
}
