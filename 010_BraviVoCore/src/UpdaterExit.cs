using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace BraviVo.Core;

public static class UpdaterExit
{
    public const string StillRunning = "UPDATE_APP_STILL_RUNNING";

    const uint Synchronize = 0x00100000, Terminate = 0x0001, QueryLimitedInformation = 0x1000, WaitObject0 = 0, ErrorAccessDenied = 5, ErrorInvalidParameter = 87;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint pid);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint length, uint flags);

    /// <summary>Waits only for the old process. It proves identity; it never broadly closes another process.</summary>
    public static string? WaitOrEnd(
        int pid, long? expectedStart, long startedBefore, string target, TimeSpan wait, TimeSpan afterEnd)
    {
        // A non-positive id names no old process, so there is nothing to wait for.
        if (pid <= 0) return null;
        var terminable = true;
        var handle = OpenProcess(Synchronize | Terminate | QueryLimitedInformation, false, (uint)pid);
        // Access denied on terminate rights is retried without Terminate, so the process can still
        // be waited on and reported but never ended.
        if (handle.IsInvalid && Marshal.GetLastWin32Error() == ErrorAccessDenied)
        {
            handle.Dispose();
            handle = OpenProcess(Synchronize | QueryLimitedInformation, false, (uint)pid);
            terminable = false;
        }
        using (handle)
        {
            // ERROR_INVALID_PARAMETER means no process has this id any more; any other open
            // failure leaves it possibly running.
            if (handle.IsInvalid) return Marshal.GetLastWin32Error() == ErrorInvalidParameter ? null : StillRunning;

            if (StartOf(handle) is not { } start) return StillRunning;
            // A different creation time means the id was reused by another process after the old
            // one exited, so it is left alone.
            if (expectedStart is { } expected && start != expected) return null;
            // Without the caller's expected start, only an instance that began
            // before this updater is a safe old-process identity.
            var allowTerminate = expectedStart is not null || start < startedBefore;
            if (Wait(handle, wait)) return null;
            // Termination needs all three: a proven old identity, the right to terminate, and an
            // image that is the installed program.
            if (!allowTerminate || !terminable || !IsInstalledImage(handle, target))
                return Wait(handle, TimeSpan.Zero) ? null : StillRunning;
            // The result is not trusted; only the following wait decides whether the process is
            // gone.
            TerminateProcess(handle, unchecked((uint)-1));
            return Wait(handle, afterEnd) ? null : StillRunning;
        }
    }

    public static long CurrentProcessStart()
    {
        using var handle = OpenProcess(QueryLimitedInformation, false, (uint)Environment.ProcessId);
        return StartOf(handle) ?? 0;
    }

    /// <summary>Returns a process creation time, or null if that process no
    /// longer exists.</summary>
    internal static long? StartOf(int pid)
    {
        using var handle = OpenProcess(QueryLimitedInformation, false, (uint)pid);
        return handle.IsInvalid ? null : StartOf(handle);
    }

    /// <summary>True only when this process's kernel-proven executable image is
    /// the program installed at <paramref name="target"/>. A command-line
    /// recycled apphost, a PID without the right executable, or an image that
    /// cannot be identified are never terminated by the updater. The image is
    /// opened read-only to obtain its final native path, so a relative apphost
    /// symlink is followed; both installed executable names are accepted.</summary>
    public static bool IsInstalledProgram(System.Diagnostics.Process app, string target)
    {
        try { return IsInstalledImage(app.SafeHandle, target); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { return false; }
    }

    static bool IsInstalledImage(SafeProcessHandle app, string target)
    {
        if (ImagePath(app) is not { } running || FinalPath(running) is not { } real) return false;
        string folder;
        try { folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(target)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            { return false; }
        // Both installed names count; the running image's final path must match one, and that
        // candidate must itself resolve to the same path, so a link elsewhere under this name is
        // rejected.
        return new[] { "CalvaviaPusula.exe", "BraviVo.Desktop.exe" }
            .Select(name => Path.Combine(folder, name))
            .Any(expected => SamePath(real, expected) && FinalPath(expected) is { } opened
                && SamePath(opened, expected));
    }

    static bool Wait(SafeProcessHandle app, TimeSpan wait)
    {
        // 0xFFFFFFFF is INFINITE for WaitForSingleObject, so long waits are clamped one below it;
        // negative or zero becomes a single poll.
        var milliseconds = wait <= TimeSpan.Zero ? 0
            : wait.TotalMilliseconds >= 0xFFFFFFFEu ? 0xFFFFFFFEu
            : (uint)wait.TotalMilliseconds;
        return WaitForSingleObject(app, milliseconds) is WaitObject0;
    }

    static long? StartOf(SafeProcessHandle handle)
        => !handle.IsInvalid && GetProcessTimes(handle, out var start, out _, out _, out _) && start > 0 ? start : null;

    static string? ImagePath(SafeProcessHandle app)
    {
        // 32768 is the NT long-path limit; an undersized buffer simply means the
        // exact image cannot be proven, never that an unknown process is ended.
        var path = new StringBuilder(32768);
        int size = path.Capacity;
        return QueryFullProcessImageNameW(app, 0, path, ref size) ? path.ToString(0, size) : null;
    }

    static string? FinalPath(string path)
    {
        // Opens for attribute reading with full sharing on an existing file; backup semantics lets
        // the handle be obtained and links be followed to the real file.
        using var file = CreateFileW(path, 0x80, 7, 0, 3, 0x02000000, 0);
        if (file.IsInvalid) return null;
        var result = new StringBuilder(32768);
        var length = GetFinalPathNameByHandleW(file, result, (uint)result.Capacity, 0);
        // A length at or above capacity is the buffer size needed, not a written path.
        if (length is 0 || length >= result.Capacity) return null;
        var final = result.ToString(0, (int)length);
        // The \\?\ prefixes are stripped so the result compares with a normal full path;
        // \\?\UNC\server\share becomes \\server\share.
        return final.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)
            ? @"\\" + final[8..]
            : final.StartsWith(@"\\?\", StringComparison.Ordinal) ? final[4..] : final;
    }

    static bool SamePath(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
