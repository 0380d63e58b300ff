namespace BraviVo.Core;

/// <summary>
/// Identity preserved from the 2026-07-06 pre-release, which shipped to real users.
/// Every legacy product *address* in clause S3.6 must stay byte-identical across all future
/// releases: a changed name, folder, shortcut, registry key or `AppUserModelID` would make
/// that user's data or automation invisible instead of upgraded.
///
/// Deliberately NOT listed here: the legacy signing certificate (NFR-15 - retired, not
/// preserved), the `client.secret` value itself, and the userSetup.e file format (NFR-16 -
/// it must keep READING, may stop WRITING).
///
/// This list is documented, not enforced: renaming any static here without a successor
/// migration (PM-7) falsifies the client's identity claim.
/// </summary>
public static class LegacyIdentity
{
    /// <summary>Product name. Also the start menu folder name.</summary>
    public const string ProductName = "e-Dönüşüm Asistanı";

    /// <summary>ASCII form of the product name.</summary>
    public const string ProductNameAscii = "e-Donusum Asistani";

    /// <summary>Shortcut and display name of the installer-era product. Release 1 reintroduced
    /// this exact title; releases L2-L7 reuse it further, still unchanged.</summary>
    public const string OlderShortcutName = "BraviVo Asistan";

    /// <summary>Legacy `AppUserModelID`. The Windows notification platform correlates a toast
    /// back to this shortcut through it, so it must still be stamped onto shortcuts.</summary>
    public const string InstallerAppId = "{C6A18C72-D75F-4C7B-9435-A7C57FEA721C}";

    /// <summary>Install folder under %LOCALAPPDATA%.</summary>
    public const string InstallFolder = @"Programs\BraviVo Asistan";

    /// <summary>Data folder name. Essential data lives under the `BraviVo` PARENT, not under
    /// this child alone, so an upgrade/rollback leaves machine-local data untouched.</summary>
    public const string DataFolderName = "Asistan";

    /// <summary>Broker root folder name under Program Files. One per-machine Broker program
    /// serves every installed channel: it is intercom, not product state, so it lives outside
    /// the per-user channel roots and is NOT part of any release package.</summary>
    public const string BrokerFolderName = "AsistanAraci";

    /// <summary>Per-instance object name prefix. Profiles get `Local\&lt;prefix&gt;.&lt;instance-id&gt;.*`
    /// names so each data set stays an independent single-instance scope.</summary>
    public const string InstanceNamePrefix = @"Local\BraviVo.Asistan";

    /// <summary>Legacy single-instance mutex (H-044: not `Global\`).</summary>
    public const string SingleInstanceMutex = @"Local\BraviVo.Asistan.SingleInstance";

    /// <summary>Named event: signal the running OFFICIAL instance to show its window.</summary>
    public const string ShowEvent = @"Local\BraviVo.Asistan.Show";

    /// <summary>Named event: signal the running OFFICIAL instance to exit.</summary>
    public const string ExitEvent = @"Local\BraviVo.Asistan.Exit";

    /// <summary>Demo-profile mutex. The demo is its own single-instance scope so it can run
    /// beside the official instance and beside another demo.</summary>
    public const string DemoSingleInstanceMutex = @"Local\BraviVo.Asistan.Demo.SingleInstance";

    /// <summary>Demo-profile show event.</summary>
    public const string DemoShowEvent = @"Local\BraviVo.Asistan.Demo.Show";

    /// <summary>Demo-profile exit event.</summary>
    public const string DemoExitEvent = @"Local\BraviVo.Asistan.Demo.Exit";

    /// <summary>Shared: signal a running official instance (any profile) to open Apps.</summary>
    public const string OpenAppsEvent = @"Local\BraviVo.Asistan.OpenApps";

    /// <summary>Startup Run-key value name.</summary>
    public const string StartupRunValueName = "BraviVo Asistan";

    /// <summary>Process image name. Release 1 replaces the installer-era image with a
    /// byte-identical copy under the same name (S7.2), so the legacy startup Run value still
    /// resolves to an existing file.</summary>
    public const string ExeName = "BraviVo.Desktop.exe";

    /// <summary>Desktop assembly file name.</summary>
    public const string MainAssemblyFile = "BraviVo.Desktop.dll";

    /// <summary>Custom URL scheme for per-user alias activation.</summary>
    public const string LinkScheme = "bravivo-asistan";

    /// <summary>DPAPI entropy string for the defter envelope.
    /// Reusing it is what makes a legacy `userSetup.e` decrypt under the new app.</summary>
    public const string DpapiPurpose = "BraviVo-Asistan-Defter-v1";

    /// <summary>Download folder on the product site.</summary>
    public const string DownloadFolder = "https://bravivo.example/indir/asistan/";

    /// <summary>Installer-era channel product token in the update-channel URL. R1 v2.0.4
    /// hand-rolled <c>Mali%20Ofis%20Asistan</c> byte-identically; L2+ reuse the
    /// identical site path with a lowercase product token, per the approved U-08 Addendum.</summary>
    public const string ChannelProduct = "asistan";

    /// <summary>User-Agent product token for the passive update client.</summary>
    public const string UserAgentProduct = "BraviVo-Asistan";

    /// <summary>Installer file-name prefix (Technical-SDD §38).</summary>
    public const string PackageNamePrefix = "BraviVo-Asistan";

    /// <summary>Essential data folder name under its {manufacturer} parent.</summary>
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BraviVo",
        DataFolderName);

    /// <summary>The per-machine Broker root under %ProgramFiles%.</summary>
    public static string BrokerRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "BraviVo",
        BrokerFolderName);

    /// <summary>Every start-menu shortcut name, current then legacy. Release 1 reinstates the
    /// installer-era titles for BOTH products: production and demo. Each demo shortcut targets
    /// the CURRENT executable with the demo profile's arguments; no demo-named executable,
    /// install folder or AppUserModelID ever exists (S7.6).</summary>
    public static readonly IReadOnlyList<string> ShortcutNames =
    [
        ProductName,
        $"{ProductName} (Demo)",
        OlderShortcutName,
        $"{OlderShortcutName} (Demo)",
    ];
}
