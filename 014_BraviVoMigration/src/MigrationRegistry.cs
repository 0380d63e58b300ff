/*
 * Puts the registry, process control, a cross-run lock, logging, shortcut targets and app instance
 * detection behind interfaces, so migration logic can run against substitutable implementations.
 */
namespace BraviVo.Migration;

/// <summary>
/// Exists tells a missing uninstall entry apart from one whose values are empty.
/// </summary>
public sealed record UninstallInfo(
    bool Exists,
    string UninstallString,
    bool UninstallStringExpandSz,
    string Windows,
    bool? NoModify,
    bool? NoRepair)
{
    public string? InstallLocation { get; init; }
    public string? DisplayVersion { get; init; }
}

public interface IMigrationRegistry
{
    UninstallInfo Uninstall(string appId);
    string? RunValue(string name);
    void SetRunValue(string name, string command);
    void DeleteRunValue(string name);
    string? LinkCommand(string scheme);
    void SetLink(string scheme, string description, string exePath);
}

public interface IMigrationProcesses
{
    Task<int> RunAndWaitAsync(string exe, IReadOnlyList<string> arguments,
        TimeSpan timeout, CancellationToken cancellationToken);
    void Start(string exe, IReadOnlyList<string> arguments, string workingDirectory);
    /// <summary>
    /// Takes a process id together with its start time. This is the same pair Current returns and
    /// MigrationState keeps as BridgeProcessId and BridgeStartedAt, so a reused id need not be
    /// mistaken for the awaited process.
    /// </summary>
    Task<bool> WaitForExitAsync(int processId, DateTimeOffset startedAt, TimeSpan timeout,
        CancellationToken cancellationToken);
    (int Id, DateTimeOffset StartedAt) Current { get; }
}

public interface IMigrationLock
{
    IDisposable? TryAcquire(TimeSpan wait);
}

public interface IMigrationLog
{
    void Write(string line);
}

public interface IShortcutReader
{
    string? Target(string path);
}

public interface IAppInstances
{
    bool IsRunning(string lockName);
    bool RequestExit(string exitEvent);
    IDisposable? Hold(string lockName);
}
