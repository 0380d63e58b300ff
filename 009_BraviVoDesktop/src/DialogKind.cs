namespace BraviVo.Desktop;

/// <summary>What a <see cref="ConfirmDialog"/> asks or tells: its icon and its confirm button follow from it.</summary>
public enum DialogKind
{
    Confirm,
    Destructive,
    Error,
    Notice,
}
