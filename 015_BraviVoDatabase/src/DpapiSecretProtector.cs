using System.Security.Cryptography;

namespace BraviVo.Database;

/// <summary>Windows DPAPI, yalnız geçerli kullanıcı için; bozuk ya da başka kullanıcının verisi null döner.</summary>
public sealed class DpapiSecretProtector : IPgSecretProtector
{
    private static readonly byte[] Entropy = "BraviVo.Pusula.pg-kimlik"u8.ToArray();

    public byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    public byte[]? Unprotect(byte[] blob)
    {
        try { return ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return null; }
    }
}
