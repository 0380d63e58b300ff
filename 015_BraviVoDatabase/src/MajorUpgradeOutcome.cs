/*
 * Holds a major upgrade's result: success flag, code and strategy, plus an optional host, old data
 * folder, dump file and detail, each defaulting to null.
 */
namespace BraviVo.Database;

public sealed record MajorUpgradeOutcome(
    bool Ok,
    string Code,
    MajorStrategy Strategy,
    PgServerHost? Host = null,
    string? OldDataFolder = null,
    string? DumpFile = null,
    string? Detail = null);
