/*
 * Immutable records for a component dependency node, a repair step naming its affected profiles,
 * and one installed package entry.
 */
namespace BraviVo.Core;

public sealed record ComponentNode(string Id, IReadOnlyList<string> Dependencies);

public sealed record RepairStep(string ComponentId, IReadOnlyList<string> AffectedProfiles);

public sealed record InstalledComponent(
    string PackageId,
    string DisplayName,
    string Version,
    string Scope,
    string RegistryView);
