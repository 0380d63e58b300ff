using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BraviVo.Windows;

/// <summary>
/// Uygulama penceresinin sistemle ayni renk düzenine girmesi. Pencere çubugu Windows'un kendi
/// çizdigi bir seridir, rengi ayrıca bildirilir.
/// </summary>
public static class WindowAppearance
{
    private const string PersonalizeKey =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);

    /// <summary>
    /// Windows'un sistem renk isteginin CurrentUser\Themes\Personalize deposundaki acik sonucu.
    /// Bilinmedigi yerde dogru varsayim ekranin acik kalmasidir; oyle de kalir.
    /// </summary>
    public static bool SystemUsesDarkApps()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            // A missing key, a missing value or a non-integer value all mean light. Only an
            // integer 0 means dark.
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
        catch (Exception e) when (e is System.Security.SecurityException
                                   or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Penceredeki koyu/acik görünümü Windows'a soylar. Yeni öznitelik tutmazsa eski derlemelerin
    /// numarasi denenir.
    /// </summary>
    public static bool SetDarkTitleBar(nint window, bool dark)
    {
        // A null handle returns false without calling into DWM.
        if (window == nint.Zero) return false;

        var value = dark ? 1 : 0;
        try
        {
            // Zero is the success result, and size 4 matches the int passed by reference. A
            // nonzero result for 20 falls through to 19.
            return DwmSetWindowAttribute(window, 20, ref value, 4) == 0
                   || DwmSetWindowAttribute(window, 19, ref value, 4) == 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}
