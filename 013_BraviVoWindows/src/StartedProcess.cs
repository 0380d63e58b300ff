/*
 * Starts a process and bundles its id, a start time in UTC file-time ticks and a task that
 * completes with its exit code; disposing it disposes the underlying Process.
 */
using System.Diagnostics;

namespace BraviVo.Windows;

/// <summary>Owns an OS process handle and its identity.</summary>
internal sealed class StartedProcess : IDisposable
{
    private readonly IDisposable? owner;

    public StartedProcess(int id, long startTime, Task<int> exit, IDisposable? owner)
    {
        this.owner = owner;
        Id = id;
        StartTime = startTime;
        Exit = exit;
    }

    public int Id { get; }

    /// <summary>UTC Windows file time.</summary>
    public long StartTime { get; }

    public Task<int> Exit { get; }

    public void Dispose() => owner?.Dispose();

    public static StartedProcess Start(ProcessStartInfo start)
    {
        var process = Process.Start(start)
            ?? throw new InvalidOperationException("PROCESS_NOT_STARTED");
        long startTime;
        try
        {
            // Tries the native creation time first, then Process.StartTime converted to UTC file
            // time; if this throws either listed error, the current UTC time is used.
            startTime = NativeProcesses.CreationTime(process.Id) ?? process.StartTime.ToUniversalTime().ToFileTimeUtc();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            startTime = DateTime.UtcNow.ToFileTimeUtc();
        }

        return new StartedProcess(process.Id, startTime, Wait(process), process);
    }

    internal static async Task<int> Wait(Process process)
    {
        await process.WaitForExitAsync();
        // ExitCode is read only after the wait completes, so the task result is the final exit
        // code.
        return process.ExitCode;
    }
}
