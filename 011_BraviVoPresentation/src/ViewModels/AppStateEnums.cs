namespace BraviVo.Presentation.ViewModels;

/// <summary>The state an app tab shows for its hosted app.</summary>
public enum AppTabStatus
{
    None,
    Starting,
    Running,
    /// <summary>
    /// Sleeping is a paused but live app; NotResponding means the process exists but is
    /// unresponsive.
    /// </summary>
    Sleeping,
    Failed,
    NotResponding
}

/// <summary>The app's colour theme.</summary>
public enum AppTheme
{
    /// <summary>
    /// System follows the operating system's light or dark setting instead of fixing one.
    /// </summary>
    System,
    Light,
    Dark
}

/// <summary>Where a scan is in its lifecycle.</summary>
public enum ScanPhase
{
    Idle,
    Scanning,
    Completed,
    /// <summary>
    /// Cancelled is kept apart from Failed so the user's own stop is never reported as an error.
    /// </summary>
    Cancelled,
    Failed
}

/// <summary>The kind of a toast notice.</summary>
public enum ToastKind
{
    Info,
    Success,
    Warning,
    Error
}
