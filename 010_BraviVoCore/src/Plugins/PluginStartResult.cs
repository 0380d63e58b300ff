/*
 * Immutable start outcome: a success flag plus a string code, compared by value.
 */
namespace BraviVo.Core.Plugins;

public sealed record PluginStartResult(bool Ok, string Code);
