/*
 * Records with value equality: a plan pairing action with mode, and a run's result.
 */
using System.Security.Cryptography;
using BraviVo.Core;
using BraviVo.Persistence;

namespace BraviVo.Migration;

public sealed record MigrationPlan(MigrationAction Action, MigrationMode Mode);

/// <summary>
/// Code may be null; both flags default to false unless set.
/// </summary>
public sealed record MigrationRunResult(
    MigrationOutcome Outcome,
    string? Code,
    bool Failed = false,
    bool OldMissing = false);
