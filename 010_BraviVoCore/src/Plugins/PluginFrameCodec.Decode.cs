using System.Buffers.Binary;
using System.Text.Json;

namespace BraviVo.Core.Plugins;

public static partial class PluginFrameCodec
{
    /// <summary>
    /// Decodes one payload (everything after the length prefix) that <paramref name="sender"/> may
    /// send. A short or malformed header, an unknown type, a type of the other side, a missing,
    /// unknown or mistyped field, or a kind byte that does not fit the type and body is a
    /// recoverable schema error; the frame has been read whole, so the stream stays aligned.
    /// </summary>
    public static PluginMessage Decode(byte[] payload, PluginSender sender)
    {
        if (payload.Length < 3) throw Schema("cerceve");
        PluginFrameKind kind = (PluginFrameKind)payload[0];
        int headLength = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(1));
        if (headLength > PluginChannelLimits.MaxHeader || 3 + headLength > payload.Length) throw Schema("baslik");
        if (payload.Length - 3 - headLength > PluginChannelLimits.MaxBody)
            throw new PluginProtocolException("EKLENTI_KANAL_COK_BUYUK", "govde", recoverable: true);
        JsonDocument document;
        try
        {
            // Invalid UTF-8 is refused rather than replaced, duplicate keys are refused, and the
            // header may nest no deeper than the channel limit.
            StrictUtf8.GetString(payload, 3, headLength);
            document = JsonDocument.Parse(payload.AsMemory(3, headLength), new JsonDocumentOptions
            {
                MaxDepth = PluginChannelLimits.MaxJsonDepth, AllowDuplicateProperties = false,
            });
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException) { throw Schema("json"); }
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("t", out JsonElement t) || t.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("sira", out JsonElement s) || s.ValueKind != JsonValueKind.Number || !s.TryGetInt64(out long seq))
                throw Schema("baslik");
            string type = t.GetString()!;
            if (!PluginMessages.Definitions.TryGetValue(type, out PluginMessages.Def? definition) || !PluginMessages.MayBeSentBy(type, sender))
                throw Schema("tur");
            byte[] body = payload.AsSpan(3 + headLength).ToArray();
            // The kind byte is the one Encode would choose for this type and body.
            PluginFrameKind expected = type == PluginMessages.Heartbeat
                ? PluginFrameKind.Heartbeat
                : (body.Length == 0 ? PluginFrameKind.Json : PluginFrameKind.JsonWithBody);
            if (kind != expected || (body.Length > 0 && !definition.AllowBody)) throw Schema("govde");
            Dictionary<string, JsonElement> fields = new(StringComparer.Ordinal);
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (property.Name is "t" or "sira") continue;
                PluginMessages.Field? field = definition.Fields.FirstOrDefault(f => f.Name == property.Name);
                if (field is null || !PluginMessages.IsKind(property.Value, field.Kind)
                    || (field.Kind == PluginMessages.Kind.Str && property.Value.GetString()!.Length > field.Max))
                    throw Schema(property.Name);
                fields[property.Name] = property.Value.Clone();
            }
            if (definition.Fields.Any(f => f.Required && !fields.ContainsKey(f.Name))) throw Schema("alan");
            return new PluginMessage(type, seq, fields, body.Length == 0 ? PluginMessage.NoBody : body);
        }
    }
}
