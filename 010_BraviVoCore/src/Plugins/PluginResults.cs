namespace BraviVo.Core.Plugins;

public sealed record PluginOperationResult(bool Ok, string Code);

public sealed record PluginPrepareResult(bool Ok, string Code, PluginPrepared? Prepared);

/// <summary>Doğrulanmış, hazırlık klasörüne açılmış ve onay bekleyen bir eklenti sürümü.</summary>
public sealed record PluginPrepared(
    PluginCatalogEntry Entry,
    PluginManifest Manifest,
    string Staging,
    PluginManifest? Previous,
    PluginConsentDelta? Delta,
    bool NeedsConsent)
{
    public bool IsUpdate => Previous is not null;

    public DateTimeOffset? VerifiedAt { get; init; }
}

/// <summary>Yedek aynasının sonucu; Code null ise başarılı.</summary>
public sealed record PluginMirrorOutcome(string? Code, int Added, int Removed);

/// <summary>Bir dosya aktarımının sonucu; Code null ise başarılı.</summary>
public sealed record PluginTransfer(string? Code, long Bytes)
{
    public bool Ok => Code is null;
}
