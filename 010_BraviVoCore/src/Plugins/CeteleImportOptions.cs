using System.IO.Compression;
using System.Security.Cryptography;

namespace BraviVo.Core.Plugins;

/// <summary>
/// Everything the import needs from the platform: folders, the legacy
/// database, its secrets and the free disk space.
/// </summary>
public sealed class CeteleImportOptions
{
    public required Func<string> Documents { get; init; }
    public required Func<string> AppData { get; init; }
    public required ILegacyDbInspector Inspector { get; init; }
    public required ILegacySecretReader Secrets { get; init; }
    public required Func<byte[]> Key { get; init; }
    /// <summary>
    /// The mail account settings; may be null.
    /// </summary>
    public IMailAccountStore? Mail { get; init; }
    public Func<bool> LegacyRunning { get; init; } = () => false;
    public Func<string, long?> FreeSpace { get; init; } = DefaultFreeSpace;

    /// <summary>
    /// Returns null when the free space cannot be found, such as a path with no root or an
    /// unreadable drive.
    /// </summary>
    private static long? DefaultFreeSpace(string folder)
    {
        try
        {
            // Resolving to a full path first lets a relative folder give its drive root.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
    /// <summary>
    /// Can be swapped out so that waits do not take real time.
    /// </summary>
    public Func<int, CancellationToken, Task> Delay { get; init; } =
        (ms, ct) => Task.Delay(ms, ct);
}
