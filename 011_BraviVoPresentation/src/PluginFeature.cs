/*
 * Compile-time constants: the plugin feature's default, which is off, and an argument string.
 */
namespace BraviVo.Presentation;

public static class PluginFeature
{
    public const bool EnabledByDefault = false;
    public const string Argument = "--eklentiler";
}
