/*
 * A side-navigation entry whose active flag raises change notifications; its other values are
 * fixed at construction.
 */
using System.Windows.Input;
using BraviVo.Presentation.Mvvm;

namespace BraviVo.Presentation.ViewModels;

/// <summary>Yan gezinme öğesi.</summary>
public sealed class NavItemViewModel(string key, string label, ICommand command, string? icon = null) : ObservableObject
{
    private bool _isActive;

    public string Key { get; } = key;
    public string Label { get; } = label;
    /// <summary>
    /// An explicit icon wins; otherwise three keys map to other icon names, and any other key
    /// serves as its own icon name.
    /// </summary>
    public string IconKey { get; } = icon ?? key switch { "certificates" => "takvim", "templates" => "sablon", "sync" => "klasor", _ => key };
    public ICommand Command { get; } = command;
    public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
}
