/*
 * Enums for the stages, states, choices and tones the presentation layer passes around. None sets
 * explicit values, so each member's number is its position counting from zero.
 */
namespace BraviVo.Presentation;

public enum ComponentNeed
{
    Register,
    Plugin,
}

public enum ComponentSetupStage
{
    Downloading,
    Verifying,
    Installing,
    PreparingDatabase,
    Migrating,
    Checking,
    Ready,
}

public enum DemoScenario
{
    Shared,
    Ready,
    Seal,
    None,
    Expired,
    Unknown,
    Multiple,
    Offline,
}

public enum DialogResultKind
{
    /// <summary>
    /// Cancel is the zero value, so a default DialogResultKind reads as Cancel.
    /// </summary>
    Cancel,
    Confirm,
}

public enum EventKind
{
    Scan,
    Repair,
    Portal,
    Settings,
    Update,
    Install,
    Support,
    Certificate,
    Template,
    Sync,
}

public enum PortalState
{
    /// <summary>
    /// NotChecked is default(PortalState).
    /// </summary>
    NotChecked,
    Unknown,
    Blocked,
    Selection,
    Attention,
    Ready,
}

public enum ReportChannel
{
    Email,
    WhatsApp,
}

public enum StatusTone
{
    Neutral,
    Success,
    Warning,
    Danger,
    Info,
}

public enum SyncRunKind
{
    Preview,
    Run,
    RunAndVerify,
    VerifyOnly,
}

public enum SyncSaveOutcome
{
    Saved,
    ConsentRefused,
    Invalid,
}

public enum SyncStartResult
{
    Started,
    TaskInvalid,
    ConsentNeeded,
    AlreadyRunning,
    CouldNotStart,
    TaskMissing,
}

public enum SyncTaskState
{
    Idle,
    Queued,
    Running,
    Unresponsive,
    Interrupted,
    Done,
    Warning,
    Red,
    Failed,
    Invalid,
    Paused,
    ConsentNeeded,
}

public enum UpdateAction
{
    InstallNow,
    Later,
    Cancel,
    Retry,
    Report,
    ConsentYes,
    ConsentNo,
    Notice,
}

public enum UpdateButtonStyle
{
    Primary,
    Secondary,
    Subtle,
}

public enum UpdatePhase
{
    /// <summary>
    /// Idle is the value of an uninitialized UpdatePhase. Inserting a member shifts the numbers of
    /// all members after it.
    /// </summary>
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    Starting,
    Failed,
}
