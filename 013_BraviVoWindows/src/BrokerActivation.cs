namespace BraviVo.Windows;

/// <summary>
/// Privileged broker activation kill switch.
/// </summary>
public static class BrokerActivation
{
    /// <summary>Stable diagnostic code.</summary>
    public const string DisabledCode = "BROKER_DISABLED";

    /// <summary>Exit code: broker mode is explicitly inactive.</summary>
    public const int DisabledExitCode = 5;

    /// <summary>
    /// Always false. This value is not exposed as a command-line, environment, or registry
    /// override, so a standard user cannot re-enable privileged execution.
    /// </summary>
    public static bool Enabled => false;
}
