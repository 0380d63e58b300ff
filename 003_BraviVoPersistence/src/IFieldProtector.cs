/*
 * Declares two byte-array transforms: Protect for plain bytes, Unprotect for blobs.
 */
namespace BraviVo.Persistence;

public interface IFieldProtector
{
    byte[] Protect(byte[] plain);
    byte[] Unprotect(byte[] blob);
}
