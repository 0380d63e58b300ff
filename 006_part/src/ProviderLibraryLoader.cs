using System.Runtime.InteropServices;

namespace BraviVo.Providers;

/// <summary>
/// Loads a PKCS#11 module that <see cref="ProviderModuleGate"/> admitted, by its full path, with
/// the DLL search limited to the module's own folder and System32.
/// </summary>
public static class ProviderLibraryLoader
{
    const uint SearchDllLoadDir = 0x100, SearchSystem32 = 0x800;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetDefaultDllDirectories(uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectoryW(string path);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint LoadLibraryExW(string path, nint file, uint flags);

    /// <summary>
    /// Takes the current and application folders out of this process's DLL search, so a module's
    /// dependencies resolve from System32 only. There is no such search to narrow off Windows.
    /// </summary>
    public static void HardenProcess()
    {
        if (!OperatingSystem.IsWindows()) return;
        SetDefaultDllDirectories(SearchSystem32);
        SetDllDirectoryW("");
    }

    /// <summary>The module handle, or 0 and the reason code.</summary>
    public static (nint Module, string? Detail) Load(string module)
    {
        var handle = LoadLibraryExW(module, 0, SearchDllLoadDir | SearchSystem32);
        return handle == 0 ? (0, "MODULE_LOAD_FAILED") : (handle, null);
    }
}
