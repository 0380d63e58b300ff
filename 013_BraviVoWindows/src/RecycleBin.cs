/*
 * Sends one existing file to the Recycle Bin through the shell delete operation, with prompts and
 * error UI suppressed by the flag set.
 */
using System.Runtime.InteropServices;

namespace BraviVo.Windows;

/// <summary>Moves a file to the shell Recycle Bin.</summary>
internal static class RecycleBin
{
    const uint Delete = 3;
    const ushort Flags = 0x0454; // FOF_SILENT | FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_NOERRORUI

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FileOperation
    {
        public nint Window;
        public uint Function;
        public string From, To;
        public ushort Flags;
        [MarshalAs(UnmanagedType.Bool)] public bool Aborted;
        public nint NameMappings;
        public string Title;
    }

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperationW(ref FileOperation operation);

    public static bool Move(string path)
    {
        // A missing file returns false before any shell call is made.
        if (!File.Exists(path)) return false;
        var operation = new FileOperation
        {
            Function = Delete,
            From = Path.GetFullPath(path) + "\0",                            // double-null terminated list
            Flags = Flags
        };
        // Success needs a zero return, no abort reported back in the struct, and the file no
        // longer present at path.
        return SHFileOperationW(ref operation) == 0 && !operation.Aborted && !File.Exists(path);
    }
}
