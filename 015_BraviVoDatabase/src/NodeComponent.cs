/*
 * Describes the Node runtime component that plugins run under: where its state file and node.exe
 * live, and how its health is checked by running a smoke script that uses an in-memory node:sqlite
 * database and prints a marker. LaunchPlan puts together the sandbox command line, the heap cap
 * and the process mitigation flags. In that plan the Node and code directories are listed for
 * reading, and the data directory is the only one listed for writing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using BraviVo.Core;
using BraviVo.Core.Plugins;
using BraviVo.Windows;
using BraviVo.Windows.Plugins;

namespace BraviVo.Database;

/// <summary>
/// Node bileşeni güncellemesinin sonucu.
/// </summary>
public sealed record NodeComponentUpdate(
    bool Ok,
    string Code,
    string? Version = null,
    bool Pending = false);

/// <summary>
/// Eklentilerin çalıştığı <c>node.exe</c> çalışma zamanı bileşeni.
/// </summary>
public static class NodeComponent
{
    public const string Product = "pusula-node";
    public const string RunnerFile = "pusula_calistir.js";

    /// <summary>
    /// The first word the smoke script prints; it is passed to ProcessComponentHealth together with
    /// the smoke arguments.
    /// </summary>
    public const string HealthMarker = "pusula-node-tamam";

    /// <summary>Yerleşik node:sqlite modülü sınanır ve sürüm yazdırılır.</summary>
    public const string SmokeScript = "const s=require('node:sqlite');const d=new s.DatabaseSync(':memory:');d.exec('create table t(x)');d.close();console.log('pusula-node-tamam',process.versions.node)";

    public static ComponentProfile Profile => ComponentProfile.Node;

    public static string StatePath(string coreFolder) => Path.Combine(coreFolder, Profile.StateFileName);

    public static ComponentState LoadState(string coreFolder) => ComponentState.Load(StatePath(coreFolder), Profile);

    public static string Executable(string versionDirectory) =>
        Path.Combine(versionDirectory, "node.exe");

    /// <summary>
    /// Sağlık denetiminde kullanılan komut satırı; bkz. <see cref="Health"/>.
    /// </summary>
    public static string SmokeArguments => "--jitless --no-addons -e \"" + SmokeScript + "\"";

    /// <summary>
    /// Uses PgToolRunner.Default when no runner is given; the smoke command runs with the same
    /// --jitless and --no-addons flags as the sandbox.
    /// </summary>
    public static IComponentHealth Health(IPgToolRunner? runner = null) =>
        new ProcessComponentHealth(runner ?? PgToolRunner.Default, "node.exe",
            SmokeArguments, HealthMarker);

    public static InstalledPgComponent? ReadMarker(string versionDirectory) =>
        ComponentMarker.Read(versionDirectory, Profile);

    /// <summary>
    /// V8 yığın tavanı, eklentinin bellek payının dörtte üçüdür.
    /// </summary>
    public static int HeapMb(int memoryMb) => memoryMb * 3 / 4;

    /// <summary>
    /// Each path is made absolute, stripped of a trailing separator and quoted. --permission turns
    /// on Node's permission model: code, Node and data directories are readable, and only data is
    /// writable. The heap cap comes from HeapMb, which is integer three-quarters of the plugin's
    /// memory, so 512 gives 384. The runner script path comes last.
    /// </summary>
    public static string SandboxArguments(string nodeDirectory, string codeDirectory, string dataDirectory, int heapMb)
    {
        static string Q(string path) =>
            "\"" + Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + "\"";

        return "--preserve-symlinks --preserve-symlinks-main --jitless --no-addons --no-warnings " +
               "--disable-proto=throw --disallow-code-generation-from-strings --permission " +
               "--allow-worker " +
               $"--allow-fs-read={Q(nodeDirectory)} --allow-fs-read={Q(codeDirectory)} " +
               $"--allow-fs-read={Q(dataDirectory)} --allow-fs-write={Q(dataDirectory)} " +
               $"--max-old-space-size={heapMb.ToString(CultureInfo.InvariantCulture)} " +
               $"{Q(Path.Combine(Path.TrimEndingDirectorySeparator(nodeDirectory), RunnerFile))}";
    }

    /// <summary>
    /// Eklenti süreci başlatma planı: Node dizini ve kod dizini okunur, yalnız veri
    /// dizinine yazılır.
    /// </summary>
    public static PluginLaunchPlan LaunchPlan(string nodeDirectory, PluginInstallation installation) =>
        new(
            Executable(nodeDirectory),
            SandboxArguments(nodeDirectory, installation.CodeDirectory, installation.DataDirectory,
                HeapMb(installation.Manifest.Lifecycle.MemoryMb)),
            installation.CodeDirectory,
            new ReadOnlyCollection<string>(new[] { nodeDirectory }),
            new ReadOnlyCollection<string>(new[] { installation.CodeDirectory }),
            new ReadOnlyCollection<string>(new[] { installation.DataDirectory }),
            installation.DataDirectory)
        {
            // The plan takes the static flag pair declared below.
            Mitigations = Mitigations
        };

    /// <summary>
    /// Node süreci için süreç azaltma ilkesi bayrakları.
    /// </summary>
    public static readonly (ulong Block, ulong Mitigations) Mitigations =
        (0x1111111101111100UL, 0x111011010UL);
}
