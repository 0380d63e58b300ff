using System.Text.Json;

namespace BraviVo.Core.Plugins;

/// <summary>Protokol/bütünlük hatası: bağlantı düşürülür (+ true ise oturum gömülür).</summary>
public sealed class PluginProtocolException(string code, string message, bool recoverable) : Exception(message)
{
    /// <summary>
    /// Stable code for the failure, separate from the human-readable message.
    /// </summary>
    public string Code { get; } = code;
    public bool Recoverable { get; } = recoverable;
}

/// <summary>Çözülmüş protokol mesajı (Plugins §14.2).</summary>
public sealed record PluginMessage(string Type, long Seq, IReadOnlyDictionary<string, JsonElement> Fields, byte[] Body)
{
    public static readonly byte[] NoBody = [];

    /// <summary>
    /// Returns null when the field is absent or not a JSON string, so callers cannot tell the two
    /// apart.
    /// </summary>
    public string? Str(string name) => Fields.TryGetValue(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    /// <summary>
    /// Numbers outside the Int64 range or with a fraction yield null rather than throwing.
    /// </summary>
    public long? Int(string name) => Fields.TryGetValue(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : null;
}

/// <summary>
/// Kanal sınırları: gövde, başlık, çerçeve, JSON derinliği, zaman aşımları ve eşzamanlılık.
/// </summary>
public static class PluginChannelLimits
{
    public const int MaxBody = 8_388_608;
    public const int MaxHeader = 16_384;
    /// <summary>
    /// One frame carries a full body plus a full header plus three extra bytes: 8388608 + 16384 + 3
    /// = 8404995.
    /// </summary>
    public const int MaxPayload = MaxBody + MaxHeader + 3;
    /// <summary>Ham çerçeve üst sınırı (64 MiB).</summary>
    public const int HardPayload = 67_108_864;
    public const int MaxJsonDepth = 8;
    public static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(5), HeartbeatInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Three missed heartbeats at the five-second interval reach this fifteen-second deadline.
    /// </summary>
    public static readonly TimeSpan HeartbeatDeadline = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Matches the 32 MiB upper bound on an export's declared total.
    /// </summary>
    public const int MaxInFlightBytes = 33_554_432;
    public const int MaxConcurrentCapabilityCalls = 8, MaxConcurrentUiRequests = 16;
}
