/*
 * Verifies a signed catalog in a fixed order: envelope parse, name and positive sequence, content
 * digest, anchor key and its validity, detached signature, expiry against now, then rollback
 * against the stored CatalogState. Only a trusted result carries the digest, key id and expiry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraviVo.Core;

/// <summary>Anti-rollback state of a verified catalog: its last sequence and content digest.</summary>
public sealed record CatalogState(string Catalog, long Sequence, string Digest);

/// <summary>The outcome of a catalog check; only a trusted one may advance <see cref="CatalogState"/>.</summary>
public sealed record CatalogVerification(bool Trusted, string Code, string Catalog, long Sequence, string? Sha256)
{
    public string? KeyId { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>
/// Catalogs signed with the RSA catalog roots. The proof is a JSON envelope
/// (catalog, sequence, sha256, issuedAt, expiresAt, keyId, signature); the
/// RSA-PSS signature covers those values, one per line, in that order.
/// </summary>
public static partial class CatalogTrust
{
    public static CatalogVerification Verify(string name, ReadOnlySpan<byte> content, ReadOnlySpan<byte> envelope,
        IReadOnlyList<TrustedCatalogKey> anchors, CatalogState? state, DateTimeOffset now)
    {
        // The digest is lowercase hex and the comparison is ordinal, so the envelope's sha256 must
        // also be lowercase.
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        // Failures found before the envelope's sequence is known report -1; later failures echo
        // the claimed sequence.
        CatalogVerification Untrusted(string code, long sequence = -1) => new(false, code, name, sequence, null);
        string catalog, signedSha, keyId;
        long sequence;
        DateTimeOffset issued, expires;
        byte[] signature;
        try
        {
            using var doc = JsonDocument.Parse(envelope.ToArray());
            var root = doc.RootElement;
            catalog = root.GetProperty("catalog").GetString()!;
            sequence = root.GetProperty("sequence").GetInt64();
            signedSha = root.GetProperty("sha256").GetString()!;
            issued = root.GetProperty("issuedAt").GetDateTimeOffset();
            expires = root.GetProperty("expiresAt").GetDateTimeOffset();
            keyId = root.GetProperty("keyId").GetString()!;
            signature = Convert.FromBase64String(root.GetProperty("signature").GetString()!);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or NullReferenceException)
        {
            return Untrusted("CATALOG_PROOF_INVALID");
        }
        if (catalog != name || sequence <= 0) return Untrusted("CATALOG_PROOF_INVALID");
        if (!string.Equals(signedSha, sha, StringComparison.Ordinal)) return Untrusted("CATALOG_DIGEST_MISMATCH", sequence);
        var key = anchors.FirstOrDefault(k => k.KeyId == keyId);
        // The issue time, not the current time, must lie within the key's validity window.
        if (key is null || key.Revoked || issued < key.NotBefore || issued > key.ExpiresAt) return Untrusted("CATALOG_KEY_UNTRUSTED", sequence);
        // The signed text is five values joined by newlines, with both timestamps re-rendered in
        // round-trip O form, so the signer must produce identical text.
        var statement = string.Join('\n', catalog, sequence, signedSha, issued.ToString("O"), expires.ToString("O"));
        if (!ArtifactIntegrity.VerifyDetachedSignature(Encoding.UTF8.GetBytes(statement), signature, key.PublicKeyPem))
            return Untrusted("CATALOG_SIGNATURE_INVALID", sequence);
        if (expires <= now) return Untrusted("CATALOG_EXPIRED", sequence);
        // Example: with stored sequence 7, sequence 6 is rejected, and so is 7 with a different
        // content digest; 7 with the same digest, or 8, passes.
        if (state is not null && (sequence < state.Sequence || sequence == state.Sequence && state.Digest != sha))
            return Untrusted("CATALOG_ROLLBACK", sequence);
        return new CatalogVerification(true, "CATALOG_TRUSTED", name, sequence, sha) { KeyId = keyId, ExpiresAt = expires };
    }
}
