namespace BraviVo.Core.Plugins;

/// <summary>dosya.ice_al</summary>
public static class FileInCapability
{
    /// <summary>A file token handed to a plugin stays valid this long.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);
}
