namespace BraviVo.Core.Plugins;

/// <summary>
/// Henüz açılmamış izinleri gizleyen geçici kapı.
/// </summary>
public static class PluginDeferredPermissions
{
    public const bool EnabledByDefault = false;

    public static bool Enabled => _enabled;

    /// <summary>Kapı kapalıyken ertelenen izinler gizlidir.</summary>
    public static bool IsHidden(string permission) => !_enabled && Codes.Contains(permission);

    internal static void SetForTests(bool enabled) => _enabled = enabled;

    public static readonly IReadOnlySet<string> Codes = new HashSet<string>(StringComparer.Ordinal) { "eposta.gonder", "yedek.klasor" };

    /// <summary>
    /// Volatile so that a flip made by the test hook is seen by other threads without locking.
    /// </summary>
    private static volatile bool _enabled = false;
}
