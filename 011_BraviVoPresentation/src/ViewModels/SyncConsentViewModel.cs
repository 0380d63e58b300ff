/*
 * View models for a sync consent dialog and for weekday toggle options. The consent dialog shows
 * the legal paragraphs for one service and keeps Continue disabled until the user ticks Accepted.
 * It ends in one of two outcomes: Continue sets Confirmed to true and Cancel sets it to false.
 * Both set Closed and announce it, so the host can close the window and then read Confirmed.
 */
using System.Collections.Generic;
using System.Windows.Input;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>
/// One checkable weekday. Only IsChecked can change, so it is the only member that raises change
/// notifications; both texts follow the fixed Day.
/// </summary>
public sealed class SyncDayOption : ObservableObject
{
    private bool _checked;

    public SyncDayOption(System.DayOfWeek dayOfWeek, bool isChecked)
    {
        _checked = isChecked;
        Day = dayOfWeek;
    }

    public System.DayOfWeek Day { get; }
    public string Label => SyncTexts.DayShort(Day);
    public string AutomationName => SyncTexts.DayLong(Day);
    public bool IsChecked
    {
        get => _checked;
        set => SetProperty(ref _checked, value);
    }
}

public sealed class SyncConsentViewModel : ObservableObject
{
    private readonly ISyncSystem _system;
    private bool _accepted;

    public SyncConsentViewModel(string service, ISyncSystem system)
    {
        Service = service;
        _system = system;
        Paragraphs = SyncLegalTexts.ConsentParagraphs(service);
        ShowNoticeCommand = new RelayCommand(system.ShowNotice);
        ContinueCommand = new RelayCommand(() =>
        {
            // Checked again here because Execute can be called without consulting CanExecute
            // first.
            if (!_accepted)
            {
                return;
            }
            // Confirmed is set before Closed is announced, because only Closed raises a
            // notification and a listener reads Confirmed when that notification fires.
            Confirmed = true;
            Closed = true;
            OnPropertyChanged(nameof(Closed));
        }, () => _accepted);
        CancelCommand = new RelayCommand(() =>
        {
            Confirmed = false;
            Closed = true;
            OnPropertyChanged(nameof(Closed));
        });
    }

    public string Service { get; }
    public string Title => "Bu klasör yurt dışına veri aktarımı olabilir";
    public IReadOnlyList<string> Paragraphs { get; }
    public string CheckText =>
        "Uyarıyı okudum. Bu klasördeki dosyaların yurt dışına aktarılabileceğini ve sorumluluğun bende olduğunu biliyorum.";

    public bool Accepted
    {
        get => _accepted;
        set
        {
            // SetProperty reports whether the value actually changed, so the Continue command's
            // enabled state is re-queried only on a real toggle.
            if (SetProperty(ref _accepted, value))
            {
                ContinueCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool Confirmed { get; private set; }
    public bool Closed { get; private set; }

    public bool ShowDraftMark => SyncLegalTexts.HasPlaceholders;
    public string DraftMark => "TASLAK · Köşeli parantezli yerler hukukçu tarafından doldurulmadan bu bölüm yayımlanmaz.";

    public ICommand ShowNoticeCommand { get; }
    public RelayCommand ContinueCommand { get; }
    public ICommand CancelCommand { get; }
}
