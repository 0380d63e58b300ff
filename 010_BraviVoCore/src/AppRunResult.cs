namespace BraviVo.Core;

/// <summary>What launching an application produced.</summary>
public sealed record AppRunResult(
    string Code,
    InstallOutcome? Outcome = null,
    int? ExitCode = null,
    string? Sha256 = null,
    string? StartMenu = null);

/// <summary>An application operation that is pending, with whether the app is running.</summary>
public sealed record PendingAppOperation(string AppId, AppOperation Operation, bool Running);
