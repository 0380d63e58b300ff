/*
 * Verifies a stream against an expected SHA-256 hex digest, and an RSA-PSS signature against a
 * pinned PEM key; every failure returns false.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace BraviVo.Core;
public static class ArtifactIntegrity {
 public static async Task<bool> VerifySha256Async(Stream content,string expectedHex,CancellationToken ct=default) {
  // The anchored pattern requires exactly 64 hex digits, so FromHexString below cannot throw.
  if(expectedHex is null || !Regex.IsMatch(expectedHex,"\\A[0-9a-fA-F]{64}\\z")) return false;
  byte[] actual=await SHA256.HashDataAsync(content,ct), expected=Convert.FromHexString(expectedHex);
  return CryptographicOperations.FixedTimeEquals(actual,expected);
 }
 public static bool VerifyDetachedSignature(byte[] exactPayloadBytes,byte[] signature,string pinnedPublicKeyPem) {
  // Keys under 3072 bits are refused, and bad PEM or signature input returns false through the
  // catches.
  try { using var rsa=RSA.Create(); rsa.ImportFromPem(pinnedPublicKeyPem); if(rsa.KeySize<3072) return false; return rsa.VerifyData(exactPayloadBytes,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pss); }
  catch(CryptographicException) { return false; } catch(ArgumentException) { return false; }
 }
}
