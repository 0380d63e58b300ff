namespace BraviVo.Core.Plugins;

/// <summary>Gonderimin sonucu: Code null ise basarili.</summary>
public sealed record PluginMailOutcome(string? Code, string? MessageId = null)
{
    /// <summary>
    /// Success is only a null code; a MessageId alone does not mean success.
    /// </summary>
    public bool Ok => Code is null;
}
