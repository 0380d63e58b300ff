using System.Globalization;

namespace BraviVo.Core;

/// <summary>
/// Noktalı sayısal sürümleri ("1.4.0", "16.2") parça parça karşılaştırır; eksik parça sıfır sayılır.
/// Biçimsiz sürüm <see cref="FormatException"/> fırlatır.
/// </summary>
public static class NumericVersionComparer
{
    public static int Compare(string? left, string? right)
    {
        var a = Parts(left);
        var b = Parts(right);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            // Missing parts count as zero, so "1.4" equals "1.4.0".
            var c = (i < a.Length ? a[i] : 0).CompareTo(i < b.Length ? b[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    private static long[] Parts(string? version)
    {
        if (string.IsNullOrEmpty(version) || version.Length > 64)
            throw new FormatException("VERSION_INVALID");
        // Each part must have one to nine ASCII digits, so "1..2", "1.-2" and "v1" all throw.
        // Leading zeros do not count, so "1.02" equals "1.2".
        return version.Split('.').Select(p =>
            p.Length is > 0 and <= 9 && p.All(char.IsAsciiDigit)
                ? long.Parse(p, CultureInfo.InvariantCulture)
                : throw new FormatException("VERSION_INVALID")).ToArray();
    }
}
