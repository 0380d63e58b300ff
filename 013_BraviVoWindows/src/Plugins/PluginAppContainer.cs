using System.Runtime.InteropServices;

namespace BraviVo.Windows.Plugins;

/// <summary>Eklentinin Windows uygulama kabı (AppContainer) profili.</summary>
public static class PluginAppContainer
{
    private const int NotFound = unchecked((int)0x80070002);

    /// <summary>Kap adı; Windows en çok 64 karakter kabul eder, eklenti kimliği en çok 40'tır.</summary>
    public static string NameFor(string pluginId) => "Pusula.Eklenti." + pluginId;

    /// <summary>Profili siler; profil zaten yoksa da true döner.</summary>
    public static bool DeleteProfile(string name)
    {
        var result = DeleteAppContainerProfile(name);
        return result >= 0 || result == NotFound;
    }

    [DllImport("userenv.dll", CharSet = CharSet.Unicode)]
    private static extern int DeleteAppContainerProfile(string pszAppContainerName);
}
