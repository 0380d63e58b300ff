/*
 * Low-level helpers that work on an open Win32 file handle rather than a path. Ac opens the
 * handle, and the other methods read its attributes, final path and identity, rename it, mark it
 * for deletion, or set its times. TutamacBilgisi holds one snapshot from Bilgi, and its flags are
 * derived from the stored attribute bits.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using static BraviVo.Esitleme.Windows.Yerel;

namespace BraviVo.Esitleme.Windows;

internal readonly record struct TutamacBilgisi(uint Ozellik, uint Etiket, long Boyut, long OlusmaZamani,
                                               long SonYazma, FileIdInfo Kimlik)
{
    public bool Klasor => (Ozellik & FILE_ATTRIBUTE_DIRECTORY) != 0;
    /// <summary>
    /// A reparse point counts as a link only when its tag is not one that Yerel.IzlenebilirEtiket
    /// accepts.
    /// </summary>
    public bool Baglanti => (Ozellik & FILE_ATTRIBUTE_REPARSE_POINT) != 0 && !Yerel.IzlenebilirEtiket(Etiket);
    public bool Bulutta => (Ozellik & (FILE_ATTRIBUTE_OFFLINE | FILE_ATTRIBUTE_RECALL_ON_OPEN |
                                        FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS)) != 0;
    public bool Sifreli => (Ozellik & FILE_ATTRIBUTE_ENCRYPTED) != 0;
}

internal static class Tutamac
{
    /// <summary>SYNCHRONIZE | FILE_READ_ATTRIBUTES.</summary>
    public const uint ErisimOzellik = 0x00100080;

    public static SafeFileHandle Ac(string genisYol, uint erisim, uint paylasim, bool klasor,
                                    bool baglantiyiAc = true)
    {
        // Backup semantics are needed to open a directory at all. Open-reparse-point opens a link
        // itself instead of its target.
        var bayrak = (klasor ? FILE_FLAG_BACKUP_SEMANTICS : 0) |
                     (baglantiyiAc ? FILE_FLAG_OPEN_REPARSE_POINT : 0);
        var h = CreateFileW(genisYol, erisim, paylasim, IntPtr.Zero, OPEN_EXISTING, bayrak, IntPtr.Zero);
        if (h.IsInvalid)
        {
            // The error is captured before Dispose so that no later call can change the last
            // error.
            var hata = DosyaIslemHatasi.Son();
            h.Dispose();
            throw hata;
        }
        return h;
    }

    public static TutamacBilgisi Bilgi(SafeFileHandle h)
    {
        // The four queries short-circuit. The first one that fails throws with its own error, and
        // the later ones are not run.
        if (!GetFileInformationByHandleEx(h, FileAttributeTagInfoClass,
                out FileAttributeTagInfo etiket, (uint)Marshal.SizeOf<FileAttributeTagInfo>()) ||
            !GetFileInformationByHandleEx(h, FileBasicInfoClass,
                out FileBasicInfo esas, (uint)Marshal.SizeOf<FileBasicInfo>()) ||
            !GetFileInformationByHandleEx(h, FileStandardInfoClass,
                out FileStandardInfo standart, (uint)Marshal.SizeOf<FileStandardInfo>()) ||
            !GetFileInformationByHandleEx(h, FileIdInfoClass,
                out FileIdInfo kimlik, (uint)Marshal.SizeOf<FileIdInfo>()))
        {
            throw DosyaIslemHatasi.Son();
        }
        // The tag is kept only when the reparse attribute is set; otherwise it is 0.
        var tur = (etiket.FileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0 ? etiket.ReparseTag : 0u;
        return new TutamacBilgisi(etiket.FileAttributes, tur, standart.EndOfFile, esas.CreationTime,
                                  esas.LastWriteTime, kimlik);
    }

    public static string SonYol(SafeFileHandle h)
    {
        var tampon = new char[32768];
        // Flags 0 request the normalized path with the drive-letter form. A result at least as
        // large as the buffer is the size the call needed, so it is treated as a failure.
        var sn = GetFinalPathNameByHandleW(h, tampon, (uint)tampon.Length, 0);
        if (sn == 0 || sn >= tampon.Length) throw DosyaIslemHatasi.Son();
        return new string(tampon, 0, (int)sn);
    }

    /// <summary>
    /// True only for a direct child. Example: for "C:\a", "C:\a\b" is true, "C:\a\b\c" is false,
    /// and "C:\a\" is false because it is no longer than the prefix.
    /// </summary>
    public static bool DogrudanIcinde(string ebeveyn, string cocuk)
    {
        var on = ebeveyn.TrimEnd('\\') + "\\";
        return cocuk.Length > on.Length && cocuk.StartsWith(on, StringComparison.OrdinalIgnoreCase) &&
               cocuk.IndexOf('\\', on.Length) < 0;
    }

    public static void YenidenAdlandir(SafeFileHandle h, string hedefGenis)
    {
        // The name must be an NT path, so the \\?\ prefix becomes \??\.
        var gercek = UzunYol.Nt(hedefGenis);
        // The buffer is laid out as the flags field padded to pointer size, then the root handle,
        // then a 4-byte name length in bytes, then the name. On 64-bit, boyutu is 16 and the name
        // starts at 20. A 10-char name gives 20 + 22 = 42 bytes.
        var boyutu = IntPtr.Size + IntPtr.Size; // Flags + RootDirectory: HANDLE genişliği
        var pad = boyutu + 4;
        var toplam = pad + (gercek.Length + 1) * 2;
        var ptr = Marshal.AllocHGlobal(toplam);
        try
        {
            // Zeroing leaves the flags at zero, so an existing target is not replaced. It also
            // leaves the root handle null and ends the name with a null char.
            for (var i = 0; i < toplam; i++) Marshal.WriteByte(ptr, i, 0);
            Marshal.WriteInt32(ptr, boyutu, gercek.Length * 2);
            Marshal.Copy(gercek.ToCharArray(), 0, ptr + pad, gercek.Length);
            if (!SetFileInformationByHandle(h, FileRenameInfoClass, ptr, (uint)toplam))
                throw DosyaIslemHatasi.Son();
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    /// <summary>
    /// Reports the error code instead of throwing, so the caller decides. Once marked, the file is
    /// removed when its last handle closes.
    /// </summary>
    public static bool Kaldir(SafeFileHandle h, out int hata)
    {
        var silmeBilgisi = new FileDispositionInfo { DeleteFile = 1 };
        if (SetFileInformationByHandle(h, FileDispositionInfoClass, ref silmeBilgisi,
                                       (uint)Marshal.SizeOf<FileDispositionInfo>()))
        {
            hata = 0;
            return true;
        }
        hata = Marshal.GetLastPInvokeError();
        return false;
    }

    public static void ZamanVeOzellik(SafeFileHandle h, long olusma, long sonYazma, uint ozellik)
    {
        var esas = new FileBasicInfo
        {
            CreationTime = olusma,
            LastWriteTime = sonYazma,
            FileAttributes = ozellik == 0 ? FILE_ATTRIBUTE_NORMAL : ozellik,
        };
        if (!SetFileInformationByHandle(h, FileBasicInfoClass, ref esas, (uint)Marshal.SizeOf<FileBasicInfo>()))
            throw DosyaIslemHatasi.Son();
    }

    /// <summary>
    /// A file is identified by its volume serial number together with the two halves of its file
    /// id.
    /// </summary>
    public static bool AyniDosya(FileIdInfo a, FileIdInfo b) =>
        a.VolumeSerialNumber == b.VolumeSerialNumber && a.IdLow == b.IdLow && a.IdHigh == b.IdHigh;
}
