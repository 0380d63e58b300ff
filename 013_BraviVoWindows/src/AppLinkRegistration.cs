using BraviVo.Core;
using Microsoft.Win32;

namespace BraviVo.Windows;

/// <summary>
/// The <c>bravivo-pusula</c> URL scheme, with its legacy <c>bravivo-asistan</c>
/// name, registered for the current user through <c>HKCU\Software\Classes</c>.
///
/// No administrator rights and nothing written under <c>HKLM</c>.
/// </summary>
public sealed class AppLinkRegistration(string exePath, bool legacyOnly = false)
{
    public const string ClassesKey = @"Software\Classes\bravivo-pusula";
    public const string LegacyClassesKey = @"Software\Classes\bravivo-asistan";

    /// <summary>
    /// Returns the hive to write under; set through init to point at a different root than the
    /// current user's.
    /// </summary>
    internal Func<RegistryKey> Root { get; init; } = () => Registry.CurrentUser;

    /// <summary>
    /// Both parts are quoted so an exe path with spaces stays whole and the link reaches the client
    /// as one argument after --baglanti.
    /// </summary>
    public string Command => $"\"{exePath}\" --baglanti \"%1\"";

    /// <summary>
    /// The legacy scheme is always required; legacyOnly only skips the current one.
    /// </summary>
    public bool IsRegistered =>
        (legacyOnly || IsRegisteredAt(ClassesKey)) && IsRegisteredAt(LegacyClassesKey);

    private bool IsRegisteredAt(string classesKey)
    {
        using var key = Root().OpenSubKey(classesKey);
        using var command = Root().OpenSubKey(classesKey + @"\shell\open\command");
        // A command pointing at another exe path counts as unregistered, so EnsureRegistered
        // rewrites it after the client moves.
        return key?.GetValue("URL Protocol") is string &&
               command?.GetValue(null) is string value &&
               string.Equals(value.Trim(), Command, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only writes what is missing or wrong, so a launch does not touch the
    /// registry every time. Returns whether anything was written.
    /// </summary>
    public bool EnsureRegistered()
    {
        var changed = false;
        if (!legacyOnly && !IsRegisteredAt(ClassesKey))
        {
            Write(ClassesKey);
            changed = true;
        }

        if (!IsRegisteredAt(LegacyClassesKey))
        {
            Write(LegacyClassesKey);
            changed = true;
        }

        return changed;
    }

    private void Write(string classesKey)
    {
        using var key = Root().CreateSubKey(classesKey, writable: true);
        key.SetValue(null, "URL:Calvavia Pusula", RegistryValueKind.String);
        // The empty "URL Protocol" value marks the key as a URL scheme; IsRegisteredAt only checks
        // that it exists as a string.
        key.SetValue("URL Protocol", "", RegistryValueKind.String);
        using (var icon = key.CreateSubKey("DefaultIcon", writable: true))
        {
            icon.SetValue(null, $"\"{exePath}\",0", RegistryValueKind.String);
        }
        using var command = key.CreateSubKey(@"shell\open\command", writable: true);
        command.SetValue(null, Command, RegistryValueKind.String);
    }
}
