/*
 * Encrypts and decrypts byte arrays with Windows DPAPI through crypt32 P/Invoke, and mixes the
 * UTF-8 bytes of the given entropy string into every call. Crypt copies the input and the entropy
 * into unmanaged buffers and calls either the protect or the unprotect function. It then copies
 * the result out, and it wipes and frees the buffers whether or not the call succeeded.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BraviVo.Core.Plugins;

namespace BraviVo.Mail;

internal sealed class DpapiMailProtector : IMailSecretProtector
{
    /// <summary>
    /// 0x1 tells DPAPI never to show a prompt, so a call that would need user interaction fails
    /// instead.
    /// </summary>
    private const int UiForbidden = 0x1;
    private readonly byte[] _entropy;
    public DpapiMailProtector(string entropy) => _entropy = Encoding.UTF8.GetBytes(entropy);
    public byte[] Protect(byte[] plain) => Crypt(plain, true);
    public byte[] Unprotect(byte[] blob) => Crypt(blob, false);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob dataIn, string description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob dataOut);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob dataIn, IntPtr description, ref Blob entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob dataOut);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);

    private byte[] Crypt(byte[] data, bool protect)
    {
        var input = Blob.From(data);
        var entropy = Blob.From(_entropy);
        try
        {
            // No local-machine flag is passed, so blobs are tied to the current user; a false
            // return becomes a CryptographicException carrying only a code.
            if (!(protect ? CryptProtectData(ref input, null, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, out var output)
                          : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, UiForbidden, out output)))
                throw new CryptographicException(protect ? "DPAPI_PROTECT_FAILED" : "DPAPI_UNPROTECT_FAILED");
            try
            {
                var bytes = new byte[output.Size];
                Marshal.Copy(output.Data, bytes, 0, output.Size);
                return bytes;
            }
            finally
            {
                // DPAPI allocates the output buffer itself, so it is zeroed here and released with
                // LocalFree.
                for (var i = 0; i < output.Size; i++) Marshal.WriteByte(output.Data, i, 0);
                LocalFree(output.Data);
            }
        }
        finally { input.Free(); entropy.Free(); }
    }

    private struct Blob
    {
        public int Size;
        public IntPtr Data;
        public static Blob From(byte[] bytes)
        {
            // At least one byte is allocated so an empty array still gets a valid pointer, while
            // Size stays 0 and nothing is copied or wiped.
            var blob = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(Math.Max(1, bytes.Length)) };
            Marshal.Copy(bytes, 0, blob.Data, bytes.Length);
            return blob;
        }
        public readonly void Free()
        {
            for (var i = 0; i < Size; i++) Marshal.WriteByte(Data, i, 0);
            Marshal.FreeHGlobal(Data);
        }
    }
}
