using System.Security.Cryptography;
using System.Text;

namespace BraviVo.Core;

/// <summary>
/// Sertifika defterinde kullanılan özetler: seri ve sahip için SHA-256,
/// anahtarlı karşılaştırma için HMAC-SHA256.
/// </summary>
public static class RegisterHash
{
    /// <summary>
    /// Yayıncı adı ve seri numarasından kartın özeti. Aynı kart her zaman
    /// aynı değeri üretir.
    /// </summary>
    public static string SerialDigest(string issuerName, ReadOnlySpan<byte> serialNumber) =>
        Digest("bravivo.sertifika-defteri.seri.v1\n" + issuerName + "\n" + Convert.ToHexStringLower(serialNumber));

    /// <summary>
    /// Sahibin özeti. Sahip seri numarası yoksa ya da kullanılamıyorsa özet
    /// de yoktur; böylece ilgisiz kişiler aynı özette birleşmez.
    /// </summary>
    public static string? HolderDigest(string? subjectSerialNumber)
    {
        // Null or blank input gives no digest, so records without a holder serial never match each
        // other as one holder.
        if (string.IsNullOrWhiteSpace(subjectSerialNumber))
        {
            return null;
        }

        // "PNOTR-12345678901" ile "12345678901" biçim farkı yüzünden iki kez
        // hatırlanmaz — ikisi de tek kişi, tek özet.
        if (CertificateSubject.Identity(subjectSerialNumber) is (var identity, _))
        {
            // Both serial forms are hashed under the same prefix, so a parsed identity and the
            // plain form share one digest space.
            return Digest("bravivo.sertifika-defteri.sahip.v1\n" + identity);
        }

        // Falls back to the text with whitespace and control characters removed and upper-cased,
        // so differences in spacing or case do not split one holder.
        var normalized = new string(
            subjectSerialNumber
                .Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c))
                .ToArray())
            .ToUpperInvariant();

        // Empty or over 64-character values yield no digest.
        return normalized.Length is > 0 and <= 64
            ? Digest("bravivo.sertifika-defteri.sahip.v1\n" + normalized)
            : null;
    }

    /// <summary>
    /// Firma vergi numarasının özeti; numara geçerli değilse null.
    /// </summary>
    public static string? VknDigest(string? vkn)
    {
        // Only a valid number or one in the Check state is hashed, reusing the holder digest so
        // the same identity gives the same value.
        var (state, identity) = IdentityNumbers.ValidateFirm(vkn);
        return state is VknState.Valid or VknState.Check
            ? HolderDigest(identity)
            : null;
    }

    /// <summary>
    /// Özetin anahtarlı (HMAC-SHA256) biçimi. Anahtar en az 32 bayt olmalıdır.
    /// </summary>
    public static string Keyed(ReadOnlySpan<byte> key, string digest)
    {
        // Keys shorter than 32 bytes are refused outright rather than padded.
        if (key.Length < 32)
        {
            throw new ArgumentException("REGISTER_KEY_TOO_SHORT", nameof(key));
        }

        return Convert.ToHexStringLower(
            HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(digest)));
    }

    /// <summary>
    /// Biçim denetimi: 64 küçük onaltılık haneden oluşan bir özet mi.
    /// </summary>
    public static bool IsDigest(string? value) =>
        value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);

    /// <summary>
    /// The versioned prefixes in the callers keep serial and holder digests apart even for
    /// identical input text.
    /// </summary>
    private static string Digest(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
