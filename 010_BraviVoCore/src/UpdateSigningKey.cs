using System.Security.Cryptography;

namespace BraviVo.Core;

/// <summary>An Ed25519 public key in the exactly-checked SPKI DER subset.</summary>
public sealed record UpdateSigningKey(string Id, string Role, byte[] PublicKey)
{
    /// <summary>
    /// 12-byte DER header of an Ed25519 SPKI; the remaining 32 bytes are the raw key, 44 in total.
    /// </summary>
    static readonly byte[] Ed25519SpkiPrefix = Convert.FromHexString("302a300506032b6570032100");

    /// <summary>Accepts only a PEM Ed25519 SubjectPublicKeyInfo; RSA, ECDSA
    /// and any other key class are rejected before a verifier can compare it.</summary>
    public static UpdateSigningKey FromPem(string id, string role, string pem)
    {
        // Armour and all whitespace are dropped; invalid base64 throws FormatException from the
        // decode.
        var base64 = string.Concat(pem.Replace("-----BEGIN PUBLIC KEY-----", "")
            .Replace("-----END PUBLIC KEY-----", "").Where(c => !char.IsWhiteSpace(c)));
        var der = Convert.FromBase64String(base64);
        if (der.Length != 44 || !der.AsSpan(0, 12).SequenceEqual(Ed25519SpkiPrefix))
            throw new FormatException("ED25519_PUBLIC_KEY_INVALID");
        // Only the raw 32-byte key is kept; the fingerprint rebuilds the full SPKI from it.
        return new(id, role, der[12..]);
    }

    /// <summary>Fingerprints the exact SPKI bytes approved in the release.</summary>
    public string SpkiSha256 => Convert.ToHexStringLower(
        SHA256.HashData([.. Ed25519SpkiPrefix, .. PublicKey]));
}
