using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BraviVo.Esitleme.Windows;

/// <summary>FILE_ID_INFO: birim seri numarası ve 128 bitlik dosya kimliği (24 bayt).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileIdInfo
{
    public ulong VolumeSerialNumber;
    public ulong IdLow;
    public ulong IdHigh;
}

/// <summary>FILE_BASIC_INFO (40 bayt). SetFileInformationByHandle'da 0 olan zaman değiştirilmez.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileBasicInfo
{
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    public long ChangeTime;
    public uint FileAttributes;
}

/// <summary>FILE_STANDARD_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileStandardInfo
{
    public long AllocationSize;
    public long EndOfFile;
    public uint NumberOfLinks;
    public byte DeletePending;
    public byte Directory;
}

/// <summary>FILE_ATTRIBUTE_TAG_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileAttributeTagInfo
{
    public uint FileAttributes;
    public uint ReparseTag;
}

/// <summary>FILE_DISPOSITION_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FileDispositionInfo
{
    public byte DeleteFile;
}

/// <summary>FindFirstFileExW tutamacı; FindClose ile kapanır.</summary>
internal sealed class AramaTutamaci : SafeHandleZeroOrMinusOneIsInvalid
{
    public AramaTutamaci() : base(true) { }

    protected override bool ReleaseHandle() => Yerel.FindClose(handle);
}

internal static partial class Yerel
{
    /// <summary>FILETIME: iki 32 bitlik yarı; Deger 100 ns'lik tek sayıdır.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DosyaZamani
    {
        public uint Dusuk;
        public uint Yuksek;
        public readonly long Deger => (long)(((ulong)Yuksek << 32) | Dusuk);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Win32FindData
    {
        public uint FileAttributes;
        public DosyaZamani CreationTime;
        public DosyaZamani LastAccessTime;
        public DosyaZamani LastWriteTime;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        /// <summary>Yeniden ayrıştırma noktasında etiketi taşır.</summary>
        public uint Reserved0;
        public uint Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern AramaTutamaci FindFirstFileExW(string ad, int bilgiDuzeyi, out Win32FindData veri,
        int aramaTuru, nint suzgec, int bayrak);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool FindNextFileW(AramaTutamaci h, out Win32FindData veri);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool FindClose(nint h);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetDiskFreeSpaceExW(string kok, out ulong kullaniciyaBos, out ulong toplam, out ulong toplamBos);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateDirectoryW(string ad, nint guvenlik);

    /// <summary>Kopyalama ilerlemesi; 1 döndürmek kopyayı iptal eder.</summary>
    public delegate uint CopyProgressRoutine(long toplamBoyut, long aktarilan, long akisBoyutu, long akisAktarilan,
        uint akisNo, uint neden, nint kaynak, nint hedef, nint veri);

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CopyFileExW(string kaynak, string hedef, CopyProgressRoutine ilerleme, nint veri,
        ref int iptal, uint bayrak);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool SetFileInformationByHandle(SafeFileHandle h, int sinif, nint tampon, uint boy);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool SetFileInformationByHandle(SafeFileHandle h, int sinif, ref FileDispositionInfo i, uint boy);

    [DllImport("kernel32", SetLastError = true)]
    public static extern bool SetFileInformationByHandle(SafeFileHandle h, int sinif, ref FileBasicInfo i, uint boy);

    /// <summary>
    /// Bağlantı sayılmayan, açıldığında sıradan dosya gibi davranan etiketler: bulut yer tutucuları
    /// (IO_REPARSE_TAG_CLOUD*), tekilleştirme ve sıkıştırma (DEDUP, WOF).
    /// </summary>
    public static bool IzlenebilirEtiket(uint tag) =>
        (tag & 0xFFFF0FFFu) == 0x9000001Au || tag is 0x80000013u or 0x80000017u;
}
