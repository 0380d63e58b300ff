/*
 * Declares the value sets of helper catalog entries (runtime states, kinds, roles and install
 * roots), along with the helper and license records.
 */
namespace BraviVo.Core;

/// <summary>
/// InstallPostcheck.Detected counts a helper as present in every state except NotInstalled and
/// NotAvailable.
/// </summary>
public enum HelperRuntime
{
    NotInstalled,
    NotAvailable,
    Reachable,
    Live,
    Ready,
    JavaRequired,
    NotRunning,
    Stopped,
    Unmanaged,
    UnmanagedOutdated,
    RequirementUnknown,
}

public enum HelperKind
{
    Program,
    Service,
    BrowserBridge,
    BrowserExtension,
    BrowserExtensionBridge,
    Executable,
    HiddenPackage,
    JavaLaunch,
    Presence,
    Process,
    Runtime,
}

/// <summary>
/// Core is the only role and the default for HelperProfile.Role.
/// </summary>
public enum HelperRole
{
    Core,
}

/// <summary>
/// HelperProfile.Root is nullable, so a helper may name no install root.
/// </summary>
public enum HelperRoot
{
    LocalAppData,
    ProgramFiles,
    ProgramFilesX86,
}

/// <summary>Yardımcının lisans dosyası: ayrı dosya ya da bir arşivin içindeki kaynak.</summary>
public sealed record HelperLicenseSpec(string File, string? EmbeddedIn = null, string? EmbeddedResource = null);

/// <summary>Katalogdaki bir e-imza yardımcı programı.</summary>
public sealed record HelperProfile(
    string Id,
    string Name,
    HelperKind Kind,
    HelperRole Role = HelperRole.Core,
    HelperRoot? Root = null,
    string? RelativePath = null,
    string? ListenerRelativePath = null,
    int? ListenPort = null,
    string? Browser = null,
    string? HostName = null,
    string? ExtensionId = null,
    bool RequiresJava = false,
    bool RequiresElevation = false,
    IReadOnlyList<string>? PublisherSha256 = null,
    HelperLicenseSpec? License = null,
    string? InstallUrl = null,
    string? OfficialPage = null);

/// <summary>Sabitlenmiş Chrome çalışma zamanı.</summary>
public sealed record BrowserProgram;
