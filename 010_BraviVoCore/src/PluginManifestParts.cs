namespace BraviVo.Core;

// =====================================================================================
//  Plugin Manifeste — tek socket + Data Access Engine
// =====================================================================================

/// <summary>Manifest okuma sonucu: başarı, kod, ayrıntı ve (varsa) okunan manifest.</summary>
public sealed record PluginManifestResult(bool Ok, string Code, string? Detail, PluginManifest? Manifest);

/// <summary>Bileşen-bildirimli çalışma zamanı.</summary>
public sealed record PluginRuntime(string Kind, string Version, string? Component, string? MinComponent);

/// <summary>Saklama bildirimi (Veri Denetçisi uyarıları için).</summary>
public sealed record PluginRetention(string Table, string DateColumn, int? Days, bool Personal);

/// <summary>Veri: şema + migration klasörü + saklama + silme politikası.</summary>
public sealed record PluginData(string Schema, int SchemaVersion, string MigrationsFolder,
                                IReadOnlyList<PluginRetention> Retention, string OnRemoval)
{
    /// <summary>
    ///     KR-033 — Anonim/Yerel Çalışma Alanı tablo-izolasyon öneki.
    /// </summary>
    public const string LocalPrefix = "yerel_";

    /// <summary>
    ///     Veri motoru. Opsiyonel — manifestte YOKSA <c>null</c> kalır.
    /// </summary>
    public AppDataEngine? Engine { get; init; }

    /// <summary>Şema adı <see cref="LocalPrefix" /> ile başlıyor ve önekten uzunsa yerel çalışma alanı şemasıdır.</summary>
    public static bool IsLocalSchema(string? schema)
        => schema != null
           && schema.Length > LocalPrefix.Length
           && schema.StartsWith(LocalPrefix, StringComparison.Ordinal);
}

/// <summary>requires[] — başka eklentiye bağımlılık ve o eklentinin verisine erişim beyanları.</summary>
public sealed record PluginDependency(string Id, string Range, IReadOnlyList<PluginDataAccess> Access);

/// <summary>KR-026 — Okunan eklentinin bir nesnesine erişim beyanı: nesne adı ve haklar.</summary>
public sealed record PluginDataAccess(string Object, IReadOnlyList<string> Rights);

/// <summary>İzin isteği — kod, zorunluluk ve gerekçe.</summary>
public sealed record PluginPermission(string Code, bool Required, string? Reason);
