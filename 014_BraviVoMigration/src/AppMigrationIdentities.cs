using BraviVo.Core;
using BraviVo.Presentation;

namespace BraviVo.Migration;

/// <summary>Eski (<see cref="LegacyIdentity"/>) ve yeni (<see cref="AppIdentity"/>) adlar.</summary>
public sealed class AppMigrationIdentities : IMigrationIdentities
{
    public static AppMigrationIdentities Instance { get; } = new();

    private AppMigrationIdentities()
    {
    }

    public string LegacyDisplayName => LegacyIdentity.ProductName;
    public string LegacyInstallerAppId => LegacyIdentity.InstallerAppId;
    public string LegacyInstallFolder => LegacyIdentity.InstallFolder;
    public string LegacyExeName => LegacyIdentity.ExeName;
    public string LegacyDataFolder => Path.Combine(AppIdentity.VendorFolder, LegacyIdentity.DataFolderName);
    public string LegacyFieldEntropy => LegacyIdentity.DpapiPurpose;
    public string LegacyRunValueName => LegacyIdentity.StartupRunValueName;
    public string LegacyLinkScheme => LegacyIdentity.LinkScheme;
    public IReadOnlyList<InstanceNames> LegacyInstances { get; } =
    [
        new(LegacyIdentity.SingleInstanceMutex, LegacyIdentity.ShowEvent, LegacyIdentity.ExitEvent, true),
        new(LegacyIdentity.DemoSingleInstanceMutex, LegacyIdentity.DemoShowEvent, LegacyIdentity.DemoExitEvent, false),
    ];
    public IReadOnlyList<string> LegacyShortcutNames => LegacyIdentity.ShortcutNames;
    /// <summary>Both products keep invoice templates in the same Documents folder, so they are not moved.</summary>
    public string LegacyTemplateFolder => TemplateFolder;

    public string NewDisplayName => AppIdentity.StartupRunValueName;
    public string NewInstallerAppId => "{B90B770F-39E5-4437-AC4F-01C62C285242}";
    public string NewInstallFolder => AppIdentity.InstallFolder;
    public string NewExeName => AppIdentity.ExeName;
    public string NewDataFolder => Path.Combine(AppIdentity.VendorFolder, AppIdentity.DataFolderName);
    public string NewFieldEntropy => AppIdentity.DpapiPurpose;
    public string NewRunValueName => AppIdentity.StartupRunValueName;
    public string NewTemplateFolder => TemplateFolder;
    public IReadOnlyList<InstanceNames> NewInstances { get; } =
    [
        new(AppIdentity.SingleInstanceMutex, AppIdentity.ShowEvent, AppIdentity.ExitEvent, true),
        InstanceNames.Demo,
    ];

    /// <summary>The new program's setup inside the bridge release, listed in its SHA256SUMS.txt.</summary>
    public string BundledSetup => "kurulum/" + AppIdentity.PackageNamePrefix + "-Kurulum.exe";

    private static string TemplateFolder => Path.Combine(AppIdentity.VendorFolder, "Şablonlar");
}

/// <summary>Eski ve yeni kimlik birbirinden ayrılmazsa göç kapalı kalır.</summary>
public static class MigrationIdentityRules
{
    /// <summary>The name of the first value that the old and new program share, or null.</summary>
    public static string? FirstSameValue(IMigrationIdentities ids)
    {
        (string Name, string Legacy, string New)[] pairs =
        [
            ("InstallerAppId", ids.LegacyInstallerAppId, ids.NewInstallerAppId),
            ("InstallFolder", ids.LegacyInstallFolder, ids.NewInstallFolder),
            ("DataFolder", ids.LegacyDataFolder, ids.NewDataFolder),
            ("FieldEntropy", ids.LegacyFieldEntropy, ids.NewFieldEntropy),
            ("RunValueName", ids.LegacyRunValueName, ids.NewRunValueName),
        ];
        var same = pairs.FirstOrDefault(p => string.Equals(p.Legacy, p.New, StringComparison.OrdinalIgnoreCase)).Name;
        if (same is not null) return same;
        return ids.LegacyInstances.Any(old => ids.NewInstances.Any(now =>
            string.Equals(old.Lock, now.Lock, StringComparison.OrdinalIgnoreCase))) ? "Instances" : null;
    }
}
