using System.Globalization;
using System.Numerics;

namespace BraviVo.Core.InvoiceTemplates;

/// <summary>
/// Validates a Turkish IBAN — 26 characters beginning with "TR" followed by digits — for whether
/// its mod-97 check digit checks out, and hands back both a usable compact form and the
/// grouped form Turkish banks use when printing one by hand (<c>TR33 0006 1005 …</c>).
/// </summary>
public static class Iban
{
    /// <summary>
    /// Validation on save uses FormatMessage but writes its own text for a check-digit failure.
    /// </summary>
    public const string FormatMessage = "IBAN TR ile başlamalı ve 26 karakter olmalı.";
    public const string CheckMessage = "IBAN doğrulanamadı (kontrol basamağı tutmuyor). Yine de kaydedilsin mi?";

    public static (IbanState State, string Compact, string Shown) Validate(string? input)
    {
        string text = (input ?? "").Trim();
        // Spaces are removed anywhere, so the grouped form typed back in validates the same as the
        // compact one.
        string compact = new(text.Where(c => c != ' ').ToArray());
        compact = compact.ToUpperInvariant();
        if (compact.Length == 0)
            return (IbanState.Empty, "", "");
        if (compact.Length != 26 || !compact.StartsWith("TR", StringComparison.Ordinal)
            || !compact[2..].All(char.IsAsciiDigit))
            return (IbanState.Format, text, text);
        // Only the 26-character TR form reaches here, so the grouping is always six groups of four
        // and one of two.
        return (Mod97(compact) == 1 ? IbanState.Valid : IbanState.Check, compact, Group(compact));
    }

    /// <summary>Four-by-four grouping — the way a Turkish bank prints an IBAN on a letterhead.</summary>
    public static string Group(string compact) =>
        string.Join(' ', compact.Chunk(4).Select(c => new string(c)));

    /// <summary>
    /// ISO 13616 mod-97: move the first four characters (TR + digit pair) to the end,
    /// read letters as 10–35 digits, treat the stream as one huge number, and its
    /// remainder is always 1 for a valid Turkish IBAN.
    /// </summary>
    private static int Mod97(string iban)
    {
        // "TR" becomes "2927" and moves behind the digits, giving a 28-digit number; BigInteger
        // holds it without overflow.
        string digits = string.Concat(
            (iban[4..] + iban[..4]).Select(c => char.IsAsciiLetter(c)
                ? (c - 'A' + 10).ToString(CultureInfo.InvariantCulture)
                : c.ToString()));
        return (int)(BigInteger.Parse(digits, CultureInfo.InvariantCulture) % 97);
    }
}
