using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace BraviVo.Core;

/// <summary>
/// Bir dosyayı yalnız okuma paylaşımıyla açık tutar: açık kaldıkça yazılamaz, özeti ve imzası aynı
/// tutamaktan denetlenir.
/// </summary>
public sealed class HeldFile : IDisposable
{
    private HeldFile(string path, FileStream stream)
    {
        Path = path;
        Stream = stream;
    }

    public static HeldFile Open(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        return new(full, new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read));
    }

    public string Path { get; }

    public FileStream Stream { get; }

    public SafeFileHandle Handle => Stream.SafeFileHandle;

    /// <summary>Boyut ve küçük harfli onaltılık SHA-256 tutuyor mu; akış başa sarılı bırakılır.</summary>
    public bool HasSha256(string sha256, long size)
    {
        if (Stream.Length != size) return false;
        Stream.Position = 0;
        var hash = Convert.ToHexStringLower(SHA256.HashData(Stream));
        Stream.Position = 0;
        return string.Equals(hash, sha256, StringComparison.Ordinal);
    }

    public void Dispose() => Stream.Dispose();
}
