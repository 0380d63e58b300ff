using Microsoft.Win32;
using BraviVo.Core;
using BraviVo.Presentation;

namespace BraviVo.Desktop.Services;

/// <summary>
/// This process's Run-key entry: its value name, the command that starts it hidden in the tray,
/// and whether it is the installed copy (under %LOCALAPPDATA%\Programs), which alone may register.
/// </summary>
internal sealed record StartupRunEntry(string ValueName, string Command, bool IsInstalledCopy)
{
    public static StartupRunEntry ForCurrentProcess()
    {
        var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, AppIdentity.ExeName);
        var installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppIdentity.Active.InstallFolder) + Path.DirectorySeparatorChar;
        return new StartupRunEntry(AppIdentity.Active.StartupRunValueName, "\"" + exe + "\" --tray",
            Path.GetFullPath(exe).StartsWith(installRoot, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>Start with Windows through the current user's Run key.</summary>
internal sealed class WindowsStartupRegistration(StartupRunEntry entry) : IStartupRegistration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public bool IsInstalledCopy => entry.IsInstalledCopy;

    /// <summary>Registered only when the value starts this very copy.</summary>
    public bool IsRegistered
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return string.Equals(key?.GetValue(entry.ValueName) as string, entry.Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    public void Register()
    {
        if (!entry.IsInstalledCopy) throw new InvalidOperationException("STARTUP_NOT_INSTALLED_COPY");
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        key.SetValue(entry.ValueName, entry.Command, RegistryValueKind.String);
    }

    public void Unregister()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        key?.DeleteValue(entry.ValueName, throwOnMissingValue: false);
    }
}
