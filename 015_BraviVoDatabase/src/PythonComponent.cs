using System.Collections.ObjectModel;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Windows.Plugins;

namespace BraviVo.Database;

/// <summary>
/// Eklentilerin çalıştığı <c>python.exe</c> çalışma zamanı bileşeni.
/// </summary>
public static class PythonComponent
{
    public const string HealthMarker = "pusula-python-tamam";

    public static ComponentProfile Profile => ComponentProfile.Python;

    public static string StatePath(string coreFolder) => Path.Combine(coreFolder, Profile.StateFileName);

    public static string Executable(string versionDirectory) =>
        Path.Combine(versionDirectory, "python.exe");

    public static IComponentHealth Health(IPgToolRunner? runner = null) =>
        new ProcessComponentHealth(runner ?? PgToolRunner.Default, "python.exe",
            "-I -c \"import sqlite3,sys;print('" + HealthMarker + "',sys.version.split()[0])\"", HealthMarker);

    /// <summary>
    /// Eklenti süreci başlatma planı: Python ve kod dizini okunur; veri dizinine ve eklenti
    /// soketinin klasörüne yazılır.
    /// </summary>
    public static PluginLaunchPlan LaunchPlan(string pythonDirectory, PluginInstallation installation, PgLayout layout) =>
        new(
            Executable(pythonDirectory),
            "-I -B -X utf8 \"" + Path.Combine(pythonDirectory, PythonRuntime.RunnerFile) + "\"",
            installation.CodeDirectory,
            new ReadOnlyCollection<string>(new[] { pythonDirectory }),
            new ReadOnlyCollection<string>(new[] { installation.CodeDirectory }),
            new ReadOnlyCollection<string>(new[] { installation.DataDirectory, layout.PluginSocketDirectory }),
            installation.DataDirectory);
}
