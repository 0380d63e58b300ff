using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using BraviVo.Core;
using Microsoft.Win32;

namespace BraviVo.Windows;

/// <summary>Yardımcı yoklamasının dokunduğu makine: dosyalar, imza, dinleyen işlemler, tarayıcı kayıtları.</summary>
internal interface IHelperHost
{
    string? RootDirectory(HelperRoot root);
    bool FileExists(string path);
    byte[]? ReadFile(string path, int maxBytes);
    /// <summary>Null: yol güvenilir; değilse nedenin kodu.</summary>
    string? PathTrust(string path, string root);
    AuthenticodeResult VerifySignature(string path);
    IReadOnlyList<int> ListeningProcesses(int port);
    string? ProcessImagePath(int processId);
    IEnumerable<string> NativeMessagingManifests(string? browser, string? hostName);
    bool BrowserExtensionPresent(string? browser, string? extensionId);
    string? JavaHome();
    /// <summary>Null: taşıyıcı okunamadı; (false, null): kaynak yok; (true, null): kaynak sınırdan büyük.</summary>
    (bool, byte[]?)? ReadManifestResource(string carrier, string? name, int maxBytes);
}

/// <summary>Windows üzerindeki gerçek makine.</summary>
internal sealed class NativeHelperHost : IHelperHost
{
    public static readonly NativeHelperHost Instance = new();

    private const int TcpTableOwnerPidListener = 3;

    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable")]
    private static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int family, int tableClass, uint reserved);

    public string? RootDirectory(HelperRoot root) => Environment.GetFolderPath(root switch
    {
        HelperRoot.LocalAppData => Environment.SpecialFolder.LocalApplicationData,
        HelperRoot.ProgramFilesX86 => Environment.SpecialFolder.ProgramFilesX86,
        _ => Environment.SpecialFolder.ProgramFiles,
    }) is { Length: > 0 } folder ? folder : null;

    public bool FileExists(string path) => File.Exists(path);

    public byte[]? ReadFile(string path, int maxBytes)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > maxBytes) return null;
            var bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public string? PathTrust(string path, string root) => ProtectedPathTrust.Check(path, root);

    public AuthenticodeResult VerifySignature(string path)
    {
        try
        {
            using var held = HeldFile.Open(path);
            return Authenticode.VerifyOnline(held.Handle, held.Path, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(false, null, "SIGNATURE_INVALID");
        }
    }

    /// <summary>IPv4 ve IPv6 dinleyici tablolarından porttaki işlemler.</summary>
    public IReadOnlyList<int> ListeningProcesses(int port) =>
        Listeners((int)AddressFamily.InterNetwork, 24, 8, 20, port)
            .Concat(Listeners((int)AddressFamily.InterNetworkV6, 56, 20, 52, port)).Distinct().ToArray();

    /// <summary>MIB_TCPROW_OWNER_PID / MIB_TCP6ROW_OWNER_PID: port in network order, then the owning pid.</summary>
    private static IEnumerable<int> Listeners(int family, int rowSize, int portOffset, int pidOffset, int port)
    {
        var size = 0;
        GetExtendedTcpTable(0, ref size, false, family, TcpTableOwnerPidListener, 0);
        var table = Marshal.AllocHGlobal(size);
        try
        {
            if (GetExtendedTcpTable(table, ref size, false, family, TcpTableOwnerPidListener, 0) != 0) return [];
            var found = new List<int>();
            var rows = Marshal.ReadInt32(table);
            for (var i = 0; i < rows; i++)
            {
                var row = table + 4 + i * rowSize;
                var local = Marshal.ReadInt32(row, portOffset);
                if (((local & 0xFF) << 8 | (local >> 8) & 0xFF) == port) found.Add(Marshal.ReadInt32(row, pidOffset));
            }
            return found;
        }
        finally { Marshal.FreeHGlobal(table); }
    }

    public string? ProcessImagePath(int processId) => NativeProcesses.ImagePath(processId);

    /// <summary>Kullanıcı ve makine kaydındaki yerel ileti ana bilgisayarı bildirimleri.</summary>
    public IEnumerable<string> NativeMessagingManifests(string? browser, string? hostName)
    {
        if (string.IsNullOrEmpty(hostName)) yield break;
        var key = BrowserKey(browser) + @"\NativeMessagingHosts\" + hostName;
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var entry = hive.OpenSubKey(key);
            if (entry?.GetValue(null) is string manifest && manifest.Length > 0) yield return manifest;
        }
    }

    /// <summary>Tarayıcının herhangi bir profilinde eklentinin klasörü var mı.</summary>
    public bool BrowserExtensionPresent(string? browser, string? extensionId)
    {
        if (string.IsNullOrEmpty(extensionId)) return false;
        var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            BrowserKey(browser)["Software\\".Length..], "User Data");
        try
        {
            return Directory.Exists(data) && Directory.EnumerateDirectories(data)
                .Any(profile => Directory.Exists(Path.Combine(profile, "Extensions", extensionId)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static string BrowserKey(string? browser) =>
        string.Equals(browser, "edge", StringComparison.OrdinalIgnoreCase) ? @"Software\Microsoft\Edge" : @"Software\Google\Chrome";

    /// <summary>Makine kaydındaki güncel Java Runtime'ın JavaHome değeri.</summary>
    public string? JavaHome()
    {
        using var runtime = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\JavaSoft\Java Runtime Environment");
        if (runtime?.GetValue("CurrentVersion") is not string version) return null;
        using var current = runtime.OpenSubKey(version);
        return current?.GetValue("JavaHome") as string;
    }

    /// <summary>Bir .NET derlemesinin gömülü kaynağını derlemeyi yüklemeden okur.</summary>
    public (bool, byte[]?)? ReadManifestResource(string carrier, string? name, int maxBytes)
    {
        try
        {
            using var pe = new PEReader(new FileStream(carrier, FileMode.Open, FileAccess.Read, FileShare.Read));
            if (!pe.HasMetadata) return null;
            var metadata = pe.GetMetadataReader();
            foreach (var handle in metadata.ManifestResources)
            {
                var resource = metadata.GetManifestResource(handle);
                if (!resource.Implementation.IsNil || metadata.GetString(resource.Name) != name) continue;
                var directory = pe.PEHeaders.CorHeader!.ResourcesDirectory;
                var block = pe.GetSectionData(directory.RelativeVirtualAddress).GetReader(
                    (int)resource.Offset, directory.Size - (int)resource.Offset);
                var length = block.ReadInt32();
                return length > maxBytes ? (true, null) : (true, block.ReadBytes(length));
            }
            return (false, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or BadImageFormatException
                                   or ArgumentOutOfRangeException or InvalidOperationException)
        {
            return null;
        }
    }
}
