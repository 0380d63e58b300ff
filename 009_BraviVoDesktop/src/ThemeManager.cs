using System;
using System.Windows;
using System.Windows.Interop;
using BraviVo.Presentation.ViewModels;
using BraviVo.Windows;

namespace BraviVo.Desktop;

/// <summary>
/// The EFFECTIVE theme: preference + OS. Light uses <c>Tokens.xaml</c>, Dark uses <c>Tokens.Dark.xaml</c>;
/// whichever is active occupies the same slot in the application's merged dictionaries.
/// </summary>
public static class ThemeManager
{
    private const string LightName = "Themes/Tokens.xaml";
    private const string DarkName = "Themes/Tokens.Dark.xaml";

    private static ResourceDictionary _light;
    private static ResourceDictionary _dark;

    public static AppTheme Choice { get; private set; }
    public static bool IsDark { get; private set; }

    public static event EventHandler Changed;

    /// <param name="systemDark">OS said app-dark; defaults to the system query.</param>
    public static void Apply(AppTheme choice, Func<bool> systemDark = null)
    {
        Choice = choice;
        var dark = choice switch
        {
            AppTheme.Light => false,
            AppTheme.Dark => true,
            _ => (systemDark ?? WindowAppearance.SystemUsesDarkApps)()
        };
        SetDark(dark);
    }

    /// <summary>OS theme flipped — only the System mode tracks it; an explicit pick stays put.</summary>
    public static void SystemThemeChanged()
    {
        // Re-running Apply with System queries the OS again through the default system check.
        if (Choice == AppTheme.System)
            Apply(AppTheme.System);
    }

    private static void SetDark(bool dark)
    {
        // Without a running Application there are no resources to swap, so the call is a no-op and
        // IsDark stays unchanged.
        var app = Application.Current;
        if (app == null)
            return;

        var merged = app.Resources.MergedDictionaries;
        var at = -1;
        for (var i = 0; i < merged.Count; i++)
        {
            // Dictionaries without a Source compare as "", so they never match either theme.
            var src = merged[i].Source?.OriginalString ?? "";
            // tell the two theme dictionaries apart by SUFFIX ("Tokens.Dark" vs "Tokens") so a base-sounding check can't claim the dark one
            if (_light == null && src.EndsWith(LightName, StringComparison.OrdinalIgnoreCase))
                _light = merged[i];
            if (_dark == null && src.EndsWith(DarkName, StringComparison.OrdinalIgnoreCase))
                _dark = merged[i];
            // Remembers the index of whichever theme dictionary is currently merged, so it is
            // swapped in place rather than duplicated.
            if (merged[i] == _light || merged[i] == _dark)
                at = i;
        }

        // When neither file was merged at startup, it is loaded on first use and cached, so later
        // swaps reuse the same instance.
        var theme = dark
            ? _dark ??= new ResourceDictionary { Source = new Uri("/CalvaviaPusula;component/" + DarkName, UriKind.Relative) }
            : _light ??= new ResourceDictionary { Source = new Uri("/CalvaviaPusula;component/" + LightName, UriKind.Relative) };

        if (at < 0)
            merged.Insert(0, theme);            // BEFORE everything else so widget dictionaries layer over it
        else if (merged[at] != theme)
            merged[at] = theme;

        // Changed fires only on a real light/dark flip, while title bars are refreshed on every
        // call.
        var flipped = IsDark != dark;
        IsDark = dark;
        foreach (Window window in app.Windows)
            ApplyTitleBar(window);              // newly opened windows repeat this in their SourceInitialized

        if (flipped)
            Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Caption tiles belong to the Desktop Window Manager; they cannot be recoloured, only told
    /// whether they sit on a dark surface.</summary>
    public static void ApplyTitleBar(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Before SourceInitialized the handle is zero. Track covers that by reapplying once the
        // handle exists.
        if (hwnd != IntPtr.Zero)
            WindowAppearance.SetDarkTitleBar(hwnd, IsDark);
    }

    /// <summary>Call from each window's constructor.</summary>
    public static void Track(Window window)
    {
        window.SourceInitialized += (_, _) => ApplyTitleBar(window);
        ApplyTitleBar(window);
    }
}
