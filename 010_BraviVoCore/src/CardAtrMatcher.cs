using System.Globalization;

namespace BraviVo.Core;

/// <summary>
/// Reader-independent smartcard recognition by ATR.
///
/// <para>
/// <b>Consistency, not authenticity.</b> This checks a pattern *against a byte
/// string observed in the card's answer to a reset* — that the answer has the
/// family's shape. It does **not** establish that the card is what it says it is:
/// ATRs are public, short, and low-entropy, so this is the evidence most easily
/// forged, and it must never outweigh a pinned anchor.
/// </para>
///
/// <para>Nothing here performs a read — identifying the card does not
/// authenticate the person holding it.</para>
/// </summary>
public static class CardAtrMatcher
{
    /// <summary>
    /// ATR minimum length. A card's answer shorter than this simply isn't recognized.
    /// </summary>
    private const int MinimumAtrLength = 2;

    /// <summary>
    /// ATR maximum length (the PC/SC specification's ceiling). The bound exists to
    /// refuse an answer no card could have produced — not to change how recognition
    /// works on one in spec.
    /// </summary>
    private const int MaximumAtrLength = 33;

    /// <summary>
    /// The family whose pattern matches <paramref name="atr"/>, or <c>null</c> — also
    /// when two *different* families match it, because an ambiguous answer is not an
    /// answer.
    /// </summary>
    public static string? Family(ReadOnlySpan<byte> atr, IReadOnlyList<CardFamilyAtrs> families)
    {
        // The bounds are checked before any pattern is tried, so an out-of-range answer is null
        // even when a pattern of that length exists.
        if (atr.Length < MinimumAtrLength || atr.Length > MaximumAtrLength)
            return null;

        string? found = null;

        foreach (var family in families)
        {
            bool matched = false;

            // A family with no patterns never matches.
            foreach (var pattern in family.AtrPatterns)
            {
                if (Matches(atr, pattern))
                {
                    matched = true;

                    break;
                }
            }

            // A family counts once however many of its patterns match, so the first hit is enough.
            if (!matched)
                continue;

            // The same family appearing twice in the list is not ambiguity; only a second,
            // different family name refuses the answer.
            if (found is not null && found != family.Family)

                return null; // Ambiguous: refuse rather than take the first.

            found = family.Family;
        }

        return found;
    }

    /// <summary>
    /// Whether <paramref name="atr"/> matches a hex pattern, <c>"??"</c> standing for
    /// any byte.
    ///
    /// <para>
    /// A length mismatch is a <b>non-match</b>, not an error: a pattern describes a
    /// fixed-length answer, and an answer of another length is a different answer.
    /// And the comparison is per byte — never a prefix — so <c>"61??4F"</c>'s middle
    /// wildcard matches exactly one byte.
    /// </para>
    /// </summary>
    public static bool Matches(ReadOnlySpan<byte> atr, string pattern)
    {
        // Two hex characters per byte: a 3-byte answer needs a 6-character pattern such as
        // "3B??11", and an empty pattern never matches because the answer is at least two bytes.
        if (pattern.Length != atr.Length * 2)
            return false; // A different-length answer is a different answer: a non-match, not an error.

        for (int i = 0; i < atr.Length; i++)
        {
            var p = pattern.AsSpan(i * 2, 2);

            if (p.SequenceEqual("??"))
                continue; // One byte, not a prefix: a single middle wildcard matches exactly one byte.

            // TryParse with AllowHexSpecifier reads the two characters as one hex byte in either
            // case, so "4f" and "4F" both match 0x4F; anything else, including a lone "?", fails
            // the match.
            if (!byte.TryParse(p, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out byte want) || want != atr[i])

                return false; // An unparseable byte in a catalog is a non-match, not a crash.
        }

        return true;
    }
}
