namespace BraviVo.Core.Plugins;

/// <summary>
/// Sonuç <see cref="IPluginLoader.RefreshCatalogAsync"/> — UI durum satırında gösterilir (<see cref="Code"/>:
/// <c>ok</c>, <c>unauthorized</c>, <c>requires_https</c>, <c>counter_expectation_failed</c>, <c>http_NNN</c>, <c>empty</c>,
/// <c>network_error</c>).
/// </summary>
public sealed record PluginCatalogRefresh(bool Ok, string Code, bool Changed);
