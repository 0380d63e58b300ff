/*
 * Wraps a Win32 error number in an IOException that carries an application error code, so callers
 * can branch on Kod rather than on raw numbers.
 */
namespace BraviVo.Esitleme.Windows;

/// <summary>Win32 hata numarasını uygulamanın hata koduna çevirir.</summary>
public sealed class DosyaIslemHatasi : IOException
{
    public string Kod { get; }
    public int Win32 { get; }

    public DosyaIslemHatasi(string kod, int win32 = 0) : base(kod)
    {
        Kod = kod;
        Win32 = win32;
        // With no Win32 number a fixed generic failure HRESULT is used; otherwise the number is
        // OR-ed into the Win32-facility failure HRESULT.
        HResult = win32 == 0 ? unchecked((int)0x80004005) : unchecked((int)0x80070000 | win32);
    }

    /// <summary>
    /// Any number not listed here, including 0, maps to ESIT_ERISIM_YOK.
    /// </summary>
    public static DosyaIslemHatasi Win32den(int hata) => hata switch
    {
        32 or 33 => new("ESIT_DOSYA_ACIK", hata),
        112 or 39 => new("ESIT_DISK_DOLU", hata),
        206 => new("ESIT_YOL_UZUN", hata),
        1235 => new("ESIT_IPTAL", hata),
        _ => new("ESIT_ERISIM_YOK", hata),
    };

    public static DosyaIslemHatasi Son() =>
        Win32den(System.Runtime.InteropServices.Marshal.GetLastPInvokeError());
}
