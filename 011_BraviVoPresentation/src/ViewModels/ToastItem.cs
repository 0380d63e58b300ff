using System.Windows.Input;

namespace BraviVo.Presentation.ViewModels;

/// <summary>One notification. Errors stay until dismissed; others leave on their own.</summary>
public sealed class ToastItem
{
    public ToastItem(string text, ToastKind kind, ICommand dismiss)
    {
        Text = text;
        Kind = kind;
        DismissCommand = dismiss;
    }

    public string Text { get; }

    public ToastKind Kind { get; }

    /// <summary>
    /// Warnings share the error icon but are not errors, so they still leave on their own unless
    /// they carry an action.
    /// </summary>
    public bool IsError => Kind == ToastKind.Error;

    /// <summary>Icon key for the toast's kind.</summary>
    public string IconKey => Kind switch
    {
        ToastKind.Success => "onay-daire",
        ToastKind.Warning => "uyari",
        ToastKind.Error => "uyari",
        _ => "bilgi",
    };

    /// <summary>The toast's kind, as a word.</summary>
    public string KindLabel => Kind switch
    {
        ToastKind.Success => "Tamamlandı",
        ToastKind.Warning => "Uyarı",
        ToastKind.Error => "Hata",
        _ => "Bilgi",
    };

    /// <summary>What a screen reader announces — the word leads, so the kind is heard before the text.</summary>
    public string AutomationName => KindLabel + ": " + Text;

    public ICommand DismissCommand { get; }

    /// <summary>When it appeared.</summary>
    public DateTimeOffset ShownAt { get; init; }

    /// <summary>The band's button. Absent means dismiss only.</summary>
    public string? ActionLabel { get; init; }

    public ICommand? ActionCommand { get; init; }

    /// <summary>
    /// Both label and command are needed; a label alone shows no button and does not make the toast
    /// sticky.
    /// </summary>
    public bool HasAction => ActionLabel is not null && ActionCommand is not null;

    /// <summary>Errors and toasts with an action stay until dismissed.</summary>
    public bool IsSticky => IsError || HasAction;
}
