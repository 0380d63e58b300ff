/*
 * Declares the migration decision, mode and persisted step enums; MigrationState sorts steps into
 * before-commit and committed groups.
 */
namespace BraviVo.Migration;

public enum MigrationAction
{
    None,
    Legacy,
    Ask,
    Resume,
    RedirectToNew,
    RedirectToOld
}

public enum MigrationMode { None, Bridge, Setup }

public enum MigrationStep
{
    None,
    Started,
    Installed,
    Copying,
    Committing,
    Committed,
    Launched,
    Completed,
    BackupDeleted,
    RollingBack,
    Failed
}
