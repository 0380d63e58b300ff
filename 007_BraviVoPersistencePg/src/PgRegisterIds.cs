using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BraviVo.Persistence.Pg;

/// <summary>
/// Defter kimliklerini uuid değerlerine eşler: 32 haneli hex kimlikler doğrudan,
/// diğerleri ad tabanlı uuid olarak.
/// </summary>
public static class PgRegisterIds
{
    // Hex olmayan eski kimlikleri eşlemek için sabit ad alanı.
    private static readonly Guid Namespace = new("6f1b8a52-3c1e-4d0e-9a57-505553554c41");

    public static bool IsHexId(string id) =>
        id.Length == 32 && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// 32 lowercase hex ids round-trip exactly via FromRow; all others get a deterministic
    /// name-based uuid, and Legacy keeps their original text.
    /// </summary>
    public static Guid ToUuid(string id)
    {
        // Uydurma kimlik yerine belirlenimci ad tabanlı uuid: yeniden oluşturulunca
        // aynı kimlik üretilir, eşleme bozulmaz.
        return IsHexId(id) ? Guid.ParseExact(id, "N") : NameBased(id);
    }

    public static string? Legacy(string id) => IsHexId(id) ? null : id;

    public static string FromRow(Guid id, string? legacy) =>
        legacy ?? id.ToString("N");

    // uuid v5, el ile.
    private static Guid NameBased(string name)
    {
        // Namespace and result use big-endian byte order, as the uuid text form does; .NET's
        // default order would give different ids.
        var ns = Namespace.ToByteArray(bigEndian: true);
        var input = ns.Concat(Encoding.UTF8.GetBytes(name)).ToArray();
        var hash = SHA1.HashData(input).AsSpan(0, 16).ToArray();
        // Sets version 5 in the high nibble of byte 6 and the RFC 4122 variant (10xx) in byte 8.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash, bigEndian: true);
    }
}
