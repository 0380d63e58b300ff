using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>A first-use step folded into the installation list, told apart by its icon and state.</summary>
public sealed class FirstStepViewModel
{
    /// <summary>
    /// The done flag comes from the caller rather than the step, so the same step can be shown in
    /// either state.
    /// </summary>
    public FirstStepViewModel(FirstStep step, bool done, RelayCommand open)
    {
        Id = step.Id;
        Text = step.Text;
        Note = step.Note;
        IsDone = done;
        OpenCommand = open;
    }

    public string Id { get; }

    public string Text { get; }

    public string? Note { get; }

    public bool IsDone { get; }

    public RelayCommand OpenCommand { get; }

    /// <summary>A check circle once done, an arrow otherwise.</summary>
    public string IconKey => IsDone ? "onay-daire" : "sag";

    /// <summary>What a screen reader announces — the icon alone says nothing worth reading.</summary>
    public string AutomationName => IsDone ? Text + ": Tamamlandı" : Text;
}
