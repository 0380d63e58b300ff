/*
 * Immutable record pairing a target string with an optional AppUserModelId value.
 */
namespace BraviVo.Windows;

internal sealed record ShellLinkInfo(string Target, string? AppUserModelId);
