namespace BraviVo.Core;

/// <summary>Kurulumdan önce ve sonra sürüm karşılaştırmaları.</summary>
public static partial class InstallPostcheck
{
    /// <summary><paramref name="version"/> en az <paramref name="minimum"/> mı; biçimsiz sürüm false.</summary>
    public static bool AtLeast(string? version, string? minimum)
    {
        try { return NumericVersionComparer.Compare(version, minimum) >= 0; }
        catch (FormatException) { return false; }
    }
}
