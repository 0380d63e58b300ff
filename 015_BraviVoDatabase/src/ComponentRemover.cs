/*
 * Removes a locally installed PostgreSQL component. It validates any data paths marked for
 * deletion, stops the server through its host, and kills leftover postgres processes running from
 * the component folder. It then deletes that folder, clears the component state, and deletes the
 * data paths last. The folder cannot be deleted while its executables run, and state is cleared
 * only once the folder is gone. Finding processes, ending them and the gone-check are injectable
 * delegates, with defaults built on System.Diagnostics.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace BraviVo.Database;

/// <summary>Owned data paths to delete only when removal with data is requested.</summary>
public sealed record ComponentDataPaths(
    IReadOnlyList<string> Directories,
    IReadOnlyList<string> Files);

/// <summary>Outcome of removing a managed database component.</summary>
public sealed record ComponentRemoveOutcome(
    bool Ok,
    string Code,
    int StoppedProcesses = 0);

public sealed class ComponentRemover
{
    private readonly ComponentState _state;
    private readonly string _root;
    private readonly Func<string, IReadOnlyList<int>> _processesUnder;
    private readonly Action<int> _end;
    /// <summary>
    /// Polled between kill rounds; by default it becomes true once no postgres process runs from
    /// the folder.
    /// </summary>
    private readonly Func<string, bool> _processGone;
    public ComponentRemover(
        ComponentState state,
        string root,
        Func<string, IReadOnlyList<int>>? processesUnder = null,
        Action<int>? end = null,
        Func<string, bool>? processGone = null)
    {
        _state = state;
        // Normalized once so the process lookups and the ancestor test in Guard all compare
        // against the same full path.
        _root = Path.GetFullPath(root);
        _processesUnder = processesUnder ?? PostgresProcessesUnder;
        _end = end ?? EndProcess;
        _processGone = processGone ?? (folder => PostgresProcessesUnder(folder).Count == 0);
    }

    /// <summary>
    /// Stops the locally managed PostgreSQL, then removes the component folder
    /// and clears its state. Owned data paths are deleted only when requested, validated.
    /// </summary>
    public async Task<ComponentRemoveOutcome> RemoveAsync(
        PgServerHost? host,
        bool deleteData,
        ComponentDataPaths? data,
        CancellationToken cancellationToken)
    {
        string[] directories = [];
        string[] files = [];
        // Paths are validated before anything is stopped, so an unsafe path fails the call with
        // nothing changed.
        if (deleteData && data is not null)
        {
            try
            {
                directories = data.Directories.Select(Guard).ToArray();
                files = data.Files.Select(Guard).ToArray();
            }
            catch (IOException)
            {
                return new ComponentRemoveOutcome(false, "COMPONENT_REMOVE_DATA_IO");
            }
        }

        if (host is not null)
        {
            // A failed stop aborts the removal and returns the host's own code.
            var stop = await host.StopAsync(cancellationToken).ConfigureAwait(false);
            if (!stop.Ok)
            {
                return new ComponentRemoveOutcome(false, stop.Code);
            }
        }

        var ended = 0;
        // Up to three rounds: each kills every matching PID, then polls the gone-check up to 50
        // times at 100 ms, so one round waits about 5 seconds at most.
        for (var round = 0; round < 3; round++)
        {
            var processes = _processesUnder(_root);
            if (processes.Count == 0)
            {
                break;
            }
            foreach (var pid in processes)
            {
                _end(pid);
                // Counts kill attempts, not confirmed exits, because EndProcess swallows failures.
                ended++;
            }
            for (var wait = 0; wait < 50 && !_processGone(_root); wait++)
            {
                // A cancelled token makes Task.Delay throw OperationCanceledException, which is
                // not caught here.
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }
        // A final check after the rounds; if any process survives, the folder and state are left
        // untouched.
        if (_processesUnder(_root).Count > 0)
        {
            return new ComponentRemoveOutcome(false, "PG_SERVER_IN_USE", ended);
        }

        try
        {
            if (Directory.Exists(_root))
            {
                ClearReadOnlyAndDelete(_root);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ComponentRemoveOutcome(false, "COMPONENT_REMOVE_IO", ended);
        }
        // Reached only after the folder is gone; if deletion threw, state still describes the
        // installed component.
        _state.Clear();

        // Data is deleted last, after state is cleared, so a failure here returns
        // COMPONENT_REMOVE_DATA_IO while the component itself is already removed.
        if (deleteData && data is not null)
        {
            try
            {
                foreach (var path in directories)
                {
                    ClearReadOnlyAndDelete(path);
                }
                foreach (var path in files)
                {
                    DeleteFile(path);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return new ComponentRemoveOutcome(false, "COMPONENT_REMOVE_DATA_IO", ended);
            }
        }
        return new ComponentRemoveOutcome(
            true,
            deleteData ? "COMPONENT_REMOVED_WITH_DATA" : "COMPONENT_REMOVED",
            ended);
    }

    /// <summary>
    /// Throws IOException for relative input, a bare drive root, or any ancestor of the component
    /// folder. With _root C:\pg\bin, C:\pg becomes C:\pg\ and is refused, while C:\pgdata passes.
    /// </summary>
    private string Guard(string path)
    {
        var fullPath = Path.GetFullPath(path);
        if (!Path.IsPathFullyQualified(path)
            || Path.GetPathRoot(fullPath) == fullPath
            || _root.StartsWith(fullPath.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("unsafe path");
        }
        return fullPath;
    }

    private static void DeleteFile(string path)
    {
        if (File.Exists(path))
        {
            // Clears the read-only attribute so File.Delete does not fail on it.
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
    }

    private static void ClearReadOnlyAndDelete(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }
        // A recursive Directory.Delete fails on read-only files, so their attribute is cleared
        // first; only files are changed, not directories.
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
        }
        Directory.Delete(directory, true);
    }

    /// <summary>
    /// PIDs of postgres.exe processes whose module lives under the folder. Module paths
    /// are only readable for processes the caller can open; others are skipped, as is
    /// a process that has already exited.
    /// </summary>
    public static IReadOnlyList<int> PostgresProcessesUnder(string folder)
    {
        // The trailing backslash stops C:\pg from matching a process under C:\pg2.
        var root = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
        var pids = new List<int>();
        // Only processes named postgres are considered, so other executables in the folder are
        // never found.
        foreach (var process in Process.GetProcessesByName("postgres"))
        {
            using (process)
            {
                try
                {
                    var path = process.MainModule?.FileName;
                    if (path is not null && Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        pids.Add(process.Id);
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                }
            }
        }
        return pids;
    }

    private static void EndProcess(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            // Kills the whole process tree so child processes go with the parent; a PID that has
            // exited or cannot be opened is ignored.
            process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
        }
    }
}

/// <summary>Installed PostgreSQL component.</summary>
public sealed record InstalledPgComponent(
    string Version,
    long Sequence,
    int PgMajor,
    DateTimeOffset ActivatedAt);
