using System.Windows;

namespace BraviVo.Desktop;

/// <summary>Uygulamanın kapanma davranışıyla ilgili kararlar.</summary>
internal static class StartupPolicy
{
    /// <summary>
    /// Çıkış ya da demo kipi yoksa uygulama yalnızca açıkça kapatıldığında sonlanır.
    /// </summary>
    public static void ApplyShutdownMode(Application app, bool exit, bool demo)
    {
        // With exit or demo set, the shutdown mode stays at its current value, so closing windows
        // can still end the process.
        if (!exit && !demo)
            app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    /// <summary>
    /// Yakalanmamış bir hatadan sonra uygulamanın kapanıp kapanmayacağını söyler.
    /// </summary>
    public static bool EndsAfterUnhandled(bool startupComplete, Window? mainWindow) =>
        // Açılış bitmemişse ya da ana pencere henüz gösterilmemişse uygulama kapanır.
        !startupComplete || mainWindow is not MainWindow;
}
