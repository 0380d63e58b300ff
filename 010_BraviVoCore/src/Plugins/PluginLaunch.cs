/*
 * Pairs a launched plugin process with its stream; the exception adds a string code.
 */
namespace BraviVo.Core.Plugins;

public sealed record PluginLaunch(IPluginProcess Process, Stream Channel);

public sealed class PluginLaunchException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
