namespace BraviVo.Core;

/// <summary>İmzalı katalog ve SHA256SUMS zarflarını doğrulayan RSA açık anahtarı.</summary>
public sealed record TrustedCatalogKey(string KeyId, string PublicKeyPem, DateTimeOffset NotBefore, DateTimeOffset ExpiresAt, bool Revoked);
