/*
 * Declares the kernel32 entry points and constants the handle helpers use. SetLastError is set on
 * every import so that Marshal.GetLastPInvokeError returns the error from the failing call. The
 * flag and attribute values are the standard Win32 bit masks and are OR-ed together by the
 * callers.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BraviVo.Esitleme.Windows;

/// <summary>P/Invoke.</summary>
internal static partial class Yerel
{
    public const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;
    public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    public const uint OPEN_EXISTING = 3;

    public const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
    public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    public const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
    public const uint FILE_ATTRIBUTE_OFFLINE = 0x00001000;
    public const uint FILE_ATTRIBUTE_ENCRYPTED = 0x00004000;
    public const uint FILE_ATTRIBUTE_RECALL_ON_OPEN = 0x00040000;
    public const uint FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x00400000;

    /// <summary>
    /// On failure this returns an invalid handle rather than throwing.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern SafeFileHandle CreateFileW(string ad, uint erisim, uint paylasim, IntPtr guvenlik,
        uint disposition, uint bayrak, IntPtr sablon);

    /// <summary>
    /// Returns the count of chars written without the terminator, the needed size when the buffer
    /// is too small, or 0 on error.
    /// </summary>
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, [Out] char[] tampon, uint boy, uint bicim);

    /// <summary>
    /// These are FILE_INFO_BY_HANDLE_CLASS values. Each one must be paired with the structure that
    /// class expects.
    /// </summary>
    public const int FileBasicInfoClass = 0;
    public const int FileStandardInfoClass = 1;
    public const int FileRenameInfoClass = 3;
    public const int FileDispositionInfoClass = 4;
    public const int FileAttributeTagInfoClass = 9;
    public const int FileIdInfoClass = 18;

    /// <summary>
    /// One overload for each output structure. Boy must be the size of that structure.
    /// </summary>
    [DllImport("kernel32", SetLastError = true)]
    public static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int sinif, out FileAttributeTagInfo i, uint boy);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int sinif, out FileBasicInfo i, uint boy);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int sinif, out FileStandardInfo i, uint boy);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool GetFileInformationByHandleEx(SafeFileHandle h, int sinif, out FileIdInfo i, uint boy);
}
