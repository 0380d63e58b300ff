namespace BraviVo.Core;

/// <summary>What an official installer package run produced; Outcome is null when nothing was run.</summary>
public sealed record PackageRunResult(
    string Code,
    InstallOutcome? Outcome = null,
    int? ExitCode = null,
    string? Sha256 = null,
    string? LogPath = null,
    IReadOnlyList<string>? removed = null)
{
    /// <summary>Versions removed before the install; null when none was.</summary>
    public IReadOnlyList<string>? Removed { get; } = removed;
}

public enum InstallStage
{
    None,
    Checking,
    Downloading,
    Verifying,
    ExtractingHelpers,
    Running,
    Removing,
    Starting,
    Launched,
    Uninstalling,
}

/// <summary>A stage of an install; Fraction is known only while downloading.</summary>
public sealed record InstallProgress(InstallStage Stage, double? Fraction = null);
