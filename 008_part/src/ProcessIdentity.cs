using BraviVo.Windows;

/// <summary>Bir sürecin görüntü yolu (kernel32) ve yol karşılaştırması.</summary>
internal static class ProcessIdentity
{
    /// <summary>Null when the process cannot be opened or its image path cannot be read.</summary>
    public static string? ImagePath(int processId) => NativeProcesses.ImagePath(processId);

    /// <summary>Windows paths compare case-insensitively; an unknown image never matches.</summary>
    public static bool SamePath(string? image, string expected)
        => image is not null && string.Equals(image, expected, StringComparison.OrdinalIgnoreCase);
}
