/*
 * Creates random 32-byte secrets and nonces and computes an HMAC-SHA256 over a handshake message
 * built from a fixed label, the nonce, the plugin id, version and manifest hash, and the process
 * id. Verify recomputes the MAC from the same inputs and compares it with the received one.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Eklenti el sıkışması: etiket, tek kullanımlık sayı, kimlik, sürüm,
/// bildirim özeti ve süreç numarası üzerinden hesaplanan HMAC.
/// </summary>
public static class PluginHandshake
{
    public const string Label = "pusula-eklenti-v1";
    public const int SecretBytes = 32;
    public const int NonceBytes = 32;

    public static byte[] NewSecret() => RandomNumberGenerator.GetBytes(SecretBytes);
    public static byte[] NewNonce() => RandomNumberGenerator.GetBytes(NonceBytes);

    public static byte[] ComputeMac(
        ReadOnlySpan<byte> secret,
        ReadOnlySpan<byte> nonce,
        string id, string version, string manifestSha256, int pid)
    {
        using MemoryStream buffer = new();
        // Both sides must build identical bytes: the ASCII label, the raw nonce, then each string
        // with a 2-byte little-endian length prefix, then the pid as 4 bytes little-endian.
        buffer.Write(Encoding.ASCII.GetBytes(Label));
        buffer.Write(nonce);
        foreach (string part in new[] { id, version, manifestSha256 })
        {
            byte[] bytes = Encoding.UTF8.GetBytes(part);
            byte[] length = new byte[2];
            // The length prefix keeps field boundaries fixed, so id "ab" with version "c" hashes
            // differently from id "a" with version "bc".
            BinaryPrimitives.WriteUInt16LittleEndian(length, (ushort)bytes.Length);
            buffer.Write(length);
            buffer.Write(bytes);
        }
        byte[] pidBytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(pidBytes, pid);
        buffer.Write(pidBytes);
        return HMACSHA256.HashData(secret, buffer.ToArray());
    }

    public static bool Verify(
        ReadOnlySpan<byte> secret, ReadOnlySpan<byte> nonce,
        string id, string version, string manifestSha256, int pid,
        ReadOnlySpan<byte> mac)
        => CryptographicOperations.FixedTimeEquals(ComputeMac(secret, nonce, id, version, manifestSha256, pid), mac);
}
