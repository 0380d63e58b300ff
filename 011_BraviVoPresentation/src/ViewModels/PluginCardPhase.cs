namespace BraviVo.Presentation.ViewModels;

/// <summary>Where a plugin tile is in its lifecycle — drives the progress bar and the button states.</summary>
public enum PluginCardPhase
{
    Idle,
    Downloading,
    Verifying,
    Installing,
    /// <summary>
    /// Distinct from Installing because the tile waits on the component's own prompt rather than on
    /// progress.
    /// </summary>
    Component,   // a declared dependency component waiting on its own prompt
    Starting,
    Removing
}
