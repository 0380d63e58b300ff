using BraviVo.Core;
using BraviVo.Esitleme;
using BraviVo.Esitleme.Depo;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// One row of the synchronization list. The row object is kept and refreshed
/// through <see cref="Update"/> rather than replaced.
/// </summary>
public sealed class SyncTaskRowViewModel : ObservableObject
{
    private SyncTaskInfo _info;
    private bool _isSelected;

    public SyncTaskRowViewModel(SyncTaskInfo info)
    {
        _info = info;
    }

    /// <summary>
    /// Replaced wholesale by Update, so callers should not hold onto a previous Info expecting it
    /// to change.
    /// </summary>
    public SyncTaskInfo Info => _info;

    public Guid Id => _info.Id;

    public string Name => _info.Name;

    /// <summary>Whether the row is selected in the list.</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string ModeText => SyncTexts.ModeNameOf(_info.Record.Gorev);

    public string StateText => _info.StateText;

    public string LastRunText => _info.LastRunText;

    public string NextRunText => _info.NextRunText;

    public string AutomationName => _info.AutomationName;

    /// <summary>Decorative glyph per state. The state text is the truth.</summary>
    public string StateIcon => _info.State switch
    {
        SyncTaskState.Done => "onay-daire",
        SyncTaskState.Queued or SyncTaskState.Running => "saat",
        SyncTaskState.Failed or SyncTaskState.Invalid => "carpi",
        SyncTaskState.Idle => "klasor",
        _ => "uyari",
    };

    /// <summary>
    /// Unlisted states such as Idle, Done, Queued and Running are not problems, even where their
    /// icon is a warning.
    /// </summary>
    public bool IsProblem =>
        _info.State is SyncTaskState.Unresponsive or SyncTaskState.Interrupted
            or SyncTaskState.Warning or SyncTaskState.Red
            or SyncTaskState.Failed or SyncTaskState.Invalid or SyncTaskState.ConsentNeeded;

    public bool IsRunning => _info.IsRunning;

    /// <summary>Byte progress when the total is known; otherwise the file fraction.</summary>
    public double Percent
    {
        get
        {
            var progress = _info.Progress;
            if (progress is null)
                return 0;
            // Bytes take priority; files are the fallback, and with neither total known the bar
            // stays at zero.
            if (progress.ToplamBayt > 0)
                return 100.0 * progress.BitenBayt / progress.ToplamBayt;
            return progress.ToplamDosya > 0 ? 100.0 * progress.BitenDosya / progress.ToplamDosya : 0;
        }
    }

    /// <summary>
    /// A running task shows an indeterminate bar whenever the file total is unknown, even if a byte
    /// total exists.
    /// </summary>
    public bool Indeterminate => _info.IsRunning
        && (_info.Progress is null || _info.Progress.ToplamDosya <= 0);

    /// <summary>
    /// Refreshes the displayed state without replacing the row object; all
    /// derived properties are announced as changed.
    /// </summary>
    public void Update(SyncTaskInfo info)
    {
        _info = info;
        // An empty property name tells WPF bindings every property may have changed, so no derived
        // property has to be listed by name.
        OnPropertyChanged(string.Empty);
    }
}
