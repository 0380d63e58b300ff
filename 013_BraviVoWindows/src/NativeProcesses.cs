/*
 * Wraps kernel32 and user32 process calls through P/Invoke: opening processes with limited query
 * rights to read their image path and creation time, listing process and parent ids from a
 * Toolhelp snapshot, and allowing foreground activation. Each process or snapshot handle opened
 * here is closed in a finally block, and native failures come back as null or an empty list rather
 * than exceptions.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BraviVo.Windows;

/// <summary>Small Win32 helper set isolated from Windows-only runtime types.</summary>
internal static class NativeProcesses
{
    /// <summary>
    /// Access rights, the snapshot flag and the wait and exit-code values passed to or compared
    /// with the native calls below.
    /// </summary>
    const uint QueryLimited = 0x1000, Synchronize = 0x00100000, SnapProcess = 0x2, WaitTimeout = 0x102, StillActive = 0x103;

    /// <summary>
    /// Mirrors the native process entry layout field by field; ExeFile is an inline buffer of 260
    /// characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ProcessEntry
    {
        public uint Size, Usage, ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId, Threads, ParentProcessId;
        public int BasePriority;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string ExeFile;
    }

    [DllImport("kernel32.dll", EntryPoint = "OpenProcess", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(nint process, int flags, StringBuilder name, ref int size);
    [DllImport("kernel32.dll", EntryPoint = "GetProcessTimes", SetLastError = true)]
    private static extern bool GetProcessTimes(nint process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
    private static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint process, out uint exitCode);
    [DllImport("kernel32.dll", EntryPoint = "CreateToolhelp32Snapshot", SetLastError = true)]
    private static extern nint CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", EntryPoint = "Process32FirstW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(nint snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", EntryPoint = "Process32NextW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(nint snapshot, ref ProcessEntry entry);

    [DllImport("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Finds candidates by file name without extension, then accepts one only if its full image
    /// path equals the full path of executable, ignoring case, so a running app.exe from another
    /// folder does not match. Processes whose path cannot be read are skipped, and each Process
    /// object is disposed.
    /// </summary>
    public static bool IsImageRunning(string executable)
    {
        var name = Path.GetFileNameWithoutExtension(executable);
        var path = Path.GetFullPath(executable);
        foreach (var process in Process.GetProcessesByName(name))
            using (process)
            {
                var image = ImagePath(process.Id);
                if (image is not null && string.Equals(image, path, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        return false;
    }

    public static string? ImagePath(int id)
    {
        var handle = OpenProcess(QueryLimited, false, id);
        if (handle == IntPtr.Zero) return null;
        try
        {
            // size enters as the buffer capacity in characters and on success is overwritten with
            // the number of characters written, so ToString(0, size) drops the unused capacity.
            var size = 32768;
            var buffer = new StringBuilder(size);
            return QueryFullProcessImageNameW(handle, 0, buffer, ref size)
                ? buffer.ToString(0, size)
                : null;
        }
        finally { CloseHandle(handle); }
    }

    public static long? CreationTime(int id)
    {
        // A handle with synchronize rights allows liveness to be checked by a zero-timeout wait;
        // if that open is refused, the code reopens with query rights only and falls back to the
        // exit-code check.
        var settle = true;
        var handle = OpenProcess(Synchronize | QueryLimited, false, id);
        if (handle == IntPtr.Zero)
        {
            settle = false;
            handle = OpenProcess(QueryLimited, false, id);
        }

        if (handle == IntPtr.Zero) return null;
        try
        {
            // A zero-length wait that times out means the process is still running, while an
            // exited process gives null here even though its times could still be read.
            var alive = settle
                ? WaitForSingleObject(handle, 0) == WaitTimeout
                : GetExitCodeProcess(handle, out var code) && code == StillActive;
            // creation is the process start as a UTC file time in 100-nanosecond ticks.
            return alive && GetProcessTimes(handle, out var creation, out _, out _, out _)
                ? creation
                : null;
        }
        finally { CloseHandle(handle); }
    }

    public static IReadOnlyList<(int Id, int ParentId)> Snapshot()
    {
        var result = new List<(int, int)>();
        var snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
        // Both zero and -1 are treated as a failed snapshot and yield an empty list.
        if (snapshot == IntPtr.Zero || snapshot == new IntPtr(-1)) return result;
        try
        {
            // Size must hold the marshaled size of the struct before the first enumeration call.
            var entry = new ProcessEntry { Size = (uint)Marshal.SizeOf<ProcessEntry>() };
            // Entries are then read one by one until Process32NextW returns false.
            if (!Process32FirstW(snapshot, ref entry)) return result;
            do
            {
                result.Add(((int)entry.ProcessId, (int)entry.ParentProcessId));
            }
            while (Process32NextW(snapshot, ref entry));
            return result;
        }
        finally { CloseHandle(snapshot); }
    }

    /// <summary>Foreground activation is best effort.</summary>
    public static void AllowAnyForeground() => AllowSetForegroundWindow(-1);
}
