/*
 * Gathers the names, paths and kernel-object names the app uses, and lets one process-wide flag
 * switch them to a legacy set. The constants hold the new values. DataRoot, BrokerRoot and the
 * members of Active read the flag on each access and return either the new value or the legacy
 * one, with legacy paths taken from LegacyIdentity. Call UseLegacyIdentity before anything reads
 * these members, because values read earlier keep the new names.
 */
using System;
using System.IO;

namespace BraviVo.Core;

/// <summary>
/// Pusula kendi varlık yayını. Kopyaları ve yollar burada tutulur; ana açılış/mutex
/// adları da buradan türer, böylece Asistan ile çakışma olmaz.
/// </summary>
public static class AppIdentity
{
    /// <summary>Yayıncı klasörü — veri ve Aracı yolu bunu paylaşır.</summary>
    public const string VendorFolder = "BraviVo";
    /// <summary>Veri yolunun son parçası.</summary>
    public const string DataFolderName = "Pusula";
    public const string BrokerFolderName = "PusulaAraci";

    public const string InstallFolder = @"Programs\Calvavia Pusula";
    public const string StartupRunValueName = "Calvavia Pusula";
    public const string ExeName = "CalvaviaPusula.exe";
    public const string MainAssemblyFile = "CalvaviaPusula.dll";
    public const string InstanceNamePrefix = @"Local\BraviVo.Pusula";
    /// <summary>
    /// The Local\ prefix puts these named mutexes and events in the current session's namespace, so
    /// instances in different logon sessions do not see each other.
    /// </summary>
    public const string SingleInstanceMutex = @"Local\BraviVo.Pusula.SingleInstance";
    public const string ShowEvent = @"Local\BraviVo.Pusula.Show";
    public const string ExitEvent = @"Local\BraviVo.Pusula.Exit";
    public const string DemoSingleInstanceMutex = @"Local\BraviVo.Pusula.Demo.SingleInstance";
    public const string DemoShowEvent = @"Local\BraviVo.Pusula.Demo.Show";
    public const string DemoExitEvent = @"Local\BraviVo.Pusula.Demo.Exit";
    public const string OpenAppsEvent = @"Local\BraviVo.Pusula.OpenApps";
    public const string LinkScheme = "bravivo-pusula";
    public const string DpapiPurpose = "BraviVo-Pusula-Defter-v1";
    public const string ChannelProduct = "pusula";
    public const string UserAgentProduct = "CalvaviaPusula";
    public const string PackageNamePrefix = "CalvaviaPusula";

    /// <summary>
    /// Volatile so that a switch made on one thread is seen by reads on other threads. Nothing sets
    /// it back to false, so legacy mode lasts until the process ends.
    /// </summary>
    private static volatile bool _legacyMode;

    public static bool LegacyMode => _legacyMode;

    public static void UseLegacyIdentity() => _legacyMode = true;

    public static string DataRoot => LegacyMode ? LegacyIdentity.DataRoot : NewDataRoot;

    /// <summary>
    /// Resolves under the per-user local application data folder, for example
    /// %LOCALAPPDATA%\BraviVo\Pusula, whatever the flag says.
    /// </summary>
    public static string NewDataRoot => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), VendorFolder, DataFolderName);

    /// <summary>
    /// Puts the active data root in front of the given segments, so DataPath("a", "b") gives
    /// DataRoot\a\b. With no arguments it returns DataRoot itself.
    /// </summary>
    public static string DataPath(params string[] parts)
        => Path.Combine([DataRoot, .. parts]);

    /// <summary>
    /// Each member picks the legacy or the new name when it is read. The demo mutex and events have
    /// no counterpart here, so they stay the same in both modes.
    /// </summary>
    public static class Active
    {
        public static string SingleInstanceMutex =>
            LegacyMode ? @"Local\BraviVo.Asistan.SingleInstance" : AppIdentity.SingleInstanceMutex;

        public static string ShowEvent =>
            LegacyMode ? @"Local\BraviVo.Asistan.Show" : AppIdentity.ShowEvent;

        public static string ExitEvent =>
            LegacyMode ? @"Local\BraviVo.Asistan.Exit" : AppIdentity.ExitEvent;

        public static string OpenAppsEvent =>
            LegacyMode ? @"Local\BraviVo.Asistan.OpenApps" : AppIdentity.OpenAppsEvent;

        public static string InstallFolder =>
            LegacyMode ? @"Programs\BraviVo Asistan" : AppIdentity.InstallFolder;

        public static string StartupRunValueName =>
            LegacyMode ? "BraviVo Asistan" : AppIdentity.StartupRunValueName;

        public static string DpapiPurpose =>
            LegacyMode ? "BraviVo-Asistan-Defter-v1" : AppIdentity.DpapiPurpose;

        public static string ChannelProduct =>
            LegacyMode ? "asistan" : AppIdentity.ChannelProduct;

        public static string UserAgentProduct =>
            LegacyMode ? "BraviVo-Asistan" : AppIdentity.UserAgentProduct;

        public static string PackageNamePrefix =>
            LegacyMode ? "BraviVo-Asistan" : AppIdentity.PackageNamePrefix;

        public static string DownloadFolder =>
            LegacyMode ? "https://downloads.example/indir/asistan/" : "https://downloads.example/indir/pusula/";

        public static string InstallerAppId =>
            LegacyMode ? "{C6A18C72-D75F-4C7B-9435-A7C57FEA721C}" : "{B90B770F-39E5-4437-AC4F-01C62C285242}";
    }

    /// <summary>
    /// The new broker location is under Program Files, so it is shared by all users, unlike the
    /// per-user data root.
    /// </summary>
    public static string BrokerRoot => LegacyMode ? LegacyIdentity.BrokerRoot
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            VendorFolder, BrokerFolderName);
}
