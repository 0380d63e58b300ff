/*
 * Gathers matching identity values for the legacy install and its renamed successor: display name,
 * installer id, install and data folders, executable, field entropy, startup value name, template
 * folder and instance names. It also exposes a bundled setup path.
 */
using BraviVo.Presentation;

namespace BraviVo.Migration;

public interface IMigrationIdentities
{
    string LegacyDisplayName { get; }
    string LegacyInstallerAppId { get; }
    string LegacyInstallFolder { get; }
    string LegacyExeName { get; }
    string LegacyDataFolder { get; }
    string LegacyFieldEntropy { get; }
    string LegacyRunValueName { get; }
    string LegacyLinkScheme { get; }
    IReadOnlyList<InstanceNames> LegacyInstances { get; }
    IReadOnlyList<string> LegacyShortcutNames { get; }
    string LegacyTemplateFolder { get; }

    string NewDisplayName { get; }
    string NewInstallerAppId { get; }
    string NewInstallFolder { get; }
    string NewExeName { get; }
    string NewDataFolder { get; }
    string NewFieldEntropy { get; }
    string NewRunValueName { get; }
    string NewTemplateFolder { get; }
    IReadOnlyList<InstanceNames> NewInstances { get; }

    string BundledSetup { get; }
}
