/*
 * Turns PluginMessage values into length-prefixed binary frames and reads them back from a stream.
 * A frame is a 4-byte little-endian length, then a kind byte, a 2-byte little-endian header
 * length, a UTF-8 JSON header and the raw body; the length counts everything after itself. Encode
 * checks the header and body size limits, and WriteAsync sends one frame and flushes. ReadAsync
 * returns null on end of stream, drains frames that are too large but within the hard limit so the
 * stream stays in step, and hands complete payloads to Decode.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BraviVo.Core.Plugins;

public static partial class PluginFrameCodec
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static byte[] Encode(PluginMessage message)
    {
        // Type "nabiz" is always a heartbeat, whatever its body; other messages are Json when the
        // body is empty and JsonWithBody otherwise.
        PluginFrameKind kind = message.Type == "nabiz"
            ? PluginFrameKind.Heartbeat
            : (message.Body.Length == 0 ? PluginFrameKind.Json : PluginFrameKind.JsonWithBody);
        using MemoryStream head = new();
        using (Utf8JsonWriter writer = new(head, new JsonWriterOptions()))
        {
            writer.WriteStartObject();
            writer.WriteString("t", message.Type);
            writer.WriteNumber("sira", message.Seq);
            foreach (KeyValuePair<string, JsonElement> field in message.Fields)
            {
                writer.WritePropertyName(field.Key);
                field.Value.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        // Checked after writing, because the header size is known only once it is serialized.
        if (head.Length > PluginChannelLimits.MaxHeader)
            throw new PluginProtocolException("EKLENTI_KANAL_COK_BUYUK", "baslik", recoverable: false);
        if (message.Body.Length > PluginChannelLimits.MaxBody)
            throw new PluginProtocolException("EKLENTI_KANAL_COK_BUYUK", "govde", recoverable: false);
        // Kind byte plus header length plus header plus body: a 20-byte header and a 10-byte body
        // give 33, and a 37-byte frame.
        int length = 1 + 2 + (int)head.Length + message.Body.Length;
        byte[] frame = new byte[4 + length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, (uint)length);
        frame[4] = (byte)kind;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(5), (ushort)head.Length);
        head.GetBuffer().AsSpan(0, (int)head.Length).CopyTo(frame.AsSpan(7));
        message.Body.CopyTo(frame, 7 + (int)head.Length);
        return frame;
    }

    public static async Task<PluginMessage?> ReadAsync(Stream stream, PluginSender sender, CancellationToken cancellationToken)
    {
        byte[] prefix = new byte[4];
        // End of stream before a full prefix is treated as the peer closing, not as an error.
        if (!await ReadExactlyOrEofAsync(stream, prefix, cancellationToken).ConfigureAwait(false)) return null;
        uint length = BinaryPrimitives.ReadUInt32LittleEndian(prefix);
        // Above the hard limit nothing is drained, and the error is marked unrecoverable.
        if (length > PluginChannelLimits.HardPayload)
            throw new PluginProtocolException("EKLENTI_KANAL_COK_BUYUK", "cerceve", recoverable: false);
        if (length > PluginChannelLimits.MaxPayload)
        {
            // Sınırı aşan çerçeve akıştan okunup atılır; böylece bağlantı kullanılabilir kalır.
            long left = (long)length;
            byte[] scratch = new byte[64 * 1024];
            while (left > 0)
            {
                // Drained in chunks of at most 64 KiB; end of stream partway through returns null.
                int part = await stream.ReadAsync(scratch.AsMemory(0, (int)Math.Min(scratch.Length, left)), cancellationToken).ConfigureAwait(false);
                if (part == 0) return null;
                left -= part;
            }
            throw new PluginProtocolException("EKLENTI_KANAL_COK_BUYUK", "cerceve", recoverable: true);
        }
        byte[] payload = new byte[(int)length];
        // A payload cut short by end of stream also returns null.
        if (!await ReadExactlyOrEofAsync(stream, payload, cancellationToken).ConfigureAwait(false)) return null;
        return Decode(payload, sender);
    }

    public static async Task WriteAsync(Stream stream, PluginMessage message, CancellationToken cancellationToken)
    {
        await stream.WriteAsync(Encode(message), cancellationToken).ConfigureAwait(false);
        // Flushing after every frame sends it at once instead of leaving it in a buffer.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> ReadExactlyOrEofAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked, so reading continues until the buffer
            // is full or the stream ends.
            int part = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false);
            if (part == 0) return false;
            total += part;
        }
        return true;
    }

    private static PluginProtocolException Schema(string detail) => new("EKLENTI_KANAL_SEMA", detail, recoverable: true);
}
