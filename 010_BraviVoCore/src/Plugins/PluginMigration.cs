/*
 * Record type holding one plugin migration's version, path, SQL and hash.
 */
namespace BraviVo.Core.Plugins;

public sealed record PluginMigration(int Version, string Path, string Sql, string Sha256);
