/*
 * Enumerates how a migration pass ends: continue, exit or busy.
 */
using BraviVo.Persistence;

namespace BraviVo.Migration;

public enum MigrationOutcome
{
    Continue,
    ContinueLegacy,
    ExitLaunchedNew,
    ExitStartedOld,
    Busy,
    ContinueFromOldFolder
}
