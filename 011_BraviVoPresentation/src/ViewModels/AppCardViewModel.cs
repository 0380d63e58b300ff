using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;

namespace BraviVo.Presentation.ViewModels;

/// <summary>What an app card's primary / secondary button fires.</summary>
public enum AppCardAction
{
    /// <summary>
    /// None means the button is hidden rather than disabled.
    /// </summary>
    None,
    Install,
    Reinstall,
    Open,
    Focus,
    Update,
    CancelDownload,
    /// <summary>Remove a transferring or waiting custom file from the transfer list.</summary>
    Dequeue
}

/// <summary>Where a "my app" tile is in its lifecycle — drives the progress bar and the button states.</summary>
public enum AppCardPhase
{
    Idle,
    /// <summary>
    /// Only custom files pass through Queued; catalogue installs go straight to Downloading.
    /// </summary>
    Queued,        // custom file waiting for its turn in the queue
    Downloading,
    Verifying,
    Installing,
    Opening,
    Uninstalling,
    /// <summary>
    /// Shown when the watched install began in an earlier run, so this run has no progress of its
    /// own to display.
    /// </summary>
    EarlierRun     // an install from a previous app run is still being watched
}

/// <summary>How an installed app gets its update.</summary>
public enum AppUpdateRoute
{
    /// <summary>
    /// None means no update route is known, and the card offers no update button.
    /// </summary>
    None,
    ProductUpdater,
    VerifiedReinstall,
    DownloadPage
}

/// <summary>
/// The one card contract ("my app" and "new app" are the same thing): glyph, name, one short
/// description, a status chip from <see cref="StatusInfo"/>, one bar, one line of help text, one
/// primary button and one secondary button, and a details disclosure that expands downward.
/// </summary>
public interface IAppCard : INotifyPropertyChanged
{
    string Id { get; }
    string Name { get; }
    string Description { get; }
    string? ProductId { get; }
    bool HasProductTile { get; }
    /// <summary>Non-empty only for a custom file that needs opening again — names the file for Narrator.</summary>
    string OpeningText { get; }
    /// <summary>True when this card is a "my app" rather than a "new app".</summary>
    bool InMyApps { get; }
    /// <summary>
    /// Null when the card has no favourite toggle to show.
    /// </summary>
    FavoriteToggle? Favorite { get; }
    bool IsHighlighted { get; }

    StatusInfo StatusInfo { get; }
    string StatusText { get; }
    /// <summary>
    /// Keeps the chip hidden when there is nothing worth showing in StatusText.
    /// </summary>
    bool ShowStatusChip { get; }

    bool HasProgress { get; }
    double ProgressPercent { get; }
    /// <summary>
    /// While true, the bar animates and ProgressPercent is not meaningful.
    /// </summary>
    bool IsIndeterminate { get; }
    string ProgressText { get; }
    string ProgressAutomationName { get; }

    string Hint { get; }
    bool HasHint { get; }
    string Message { get; }
    bool HasMessage { get; }
    bool MessageIsError { get; }

    string PrimaryLabel { get; }
    ICommand PrimaryCommand { get; }
    /// <summary>
    /// The Has flags gate visibility so a blank label never shows as an empty button.
    /// </summary>
    bool HasPrimary { get; }
    string PrimaryAutomationName { get; }

    string SecondaryLabel { get; }
    ICommand SecondaryCommand { get; }
    bool HasSecondary { get; }
    string SecondaryAutomationName { get; }

    /// <summary>The disclosure strip's spoken states, flipped in step with <see cref="IsExpanded"/>.</summary>
    string DetailsLabel { get; }
    string DetailsAutomationName { get; }
    ICommand ToggleDetailsCommand { get; }

    /// <summary>
    /// Setting this flips DetailsLabel and DetailsAutomationName along with it.
    /// </summary>
    bool IsExpanded { get; set; }
    /// <summary>Version, when it arrived, where it is installed, …</summary>
    IReadOnlyList<AppDetailLine> DetailLines { get; }
    /// <summary>The expandable panel's buttons.</summary>
    IReadOnlyList<AppDetailAction> DetailActions { get; }
    /// <summary>The app's own page, when its catalogue entry has one.</summary>
    bool HasWebLink { get; }
    string WebLinkLabel { get; }
    string WebLinkAutomationName { get; }
    ICommand OpenWebCommand { get; }

    /// <summary>Spoken once for the whole card.</summary>
    string AutomationName { get; }
}
