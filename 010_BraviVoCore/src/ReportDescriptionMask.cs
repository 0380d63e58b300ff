/*
 * Hides personal data in free-text problem reports by replacing it with bullet strings. It covers
 * user names in home-directory paths, email addresses, IBANs, phone numbers, values after password
 * or PIN style labels, card-length digit runs and identity-like 10–11 digit numbers. Apply runs
 * these passes in a fixed order over one string. Before the label and digit passes, dates, lira
 * amounts and MO- codes are swapped for private-use placeholders so those passes cannot mask them,
 * and the placeholders are restored at the end.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BraviVo.Core;

public static partial class ReportDescriptionMask
{
    public const string Hidden = "••••";
    public const string PathHidden = "•••";
    public const string Warning = "Şifre, PIN ya da T.C. kimlik numarası yazmayın.";
    public const string PrivacyLine = "Gönderdiğiniz bilgiler yalnız sorununuzu çözmek için kullanılır.";
    public const string PrivacyNoticeLink = "Sorun bildirimi aydınlatma metni";

    public static string Apply(string? text)
    {
        // Stripping U+E000–U+F8FF first means the only placeholders that Restore later decodes are
        // the ones built below, so input text cannot forge one.
        var markers = PrivateUse().Replace(text ?? "", "");
        var output = HidePaths(markers);
        output = Email().Replace(output, Hidden);
        output = Block(Iban(), output);
        output = PhoneBlock(output);

        var beforeKeep = output;
        var kept = new List<string>();
        output = Protected().Replace(beforeKeep, match =>
        {
            // A protected match glued to a digit or letter is left inline, so the later label and
            // digit passes can still mask it.
            if (IsDigit(At(beforeKeep, match.Index - 1)) ||
                IsDigit(At(beforeKeep, match.Index + match.Length)) ||
                IsLetter(At(beforeKeep, match.Index - 1)) ||
                IsLetter(At(beforeKeep, match.Index + match.Length)))
            {
                return match.Value;
            }

            kept.Add(match.Value);
            return '\uE000' + ((char)(0xE100 + kept.Count - 1)).ToString() + '\uE001';
        });
        output = MaskLabels(output);

        output = Block(Card(), output);
        var beforeDigits = output;
        // Card has already hidden 13–19 digit runs. Here 10-digit runs are always hidden, and
        // other lengths are kept unless they have 11 digits with a nonzero first digit.
        output = Digits().Replace(beforeDigits, match =>
        {
            var len = match.Length;
            if (len == 10)
            {
                return Hidden;
            }

            if (len != 11 || match.Value[0] == '0')
            {
                return match.Value;
            }

            // An 11-digit run touching a letter is hidden only if it passes the identity checksum;
            // a free-standing one is always hidden.
            if ((IsLetter(At(beforeDigits, match.Index - 1)) ||
                 IsLetter(At(beforeDigits, match.Index + len))) &&
                !IdentityNumberHolds(match.Value))
            {
                return match.Value;
            }

            return Hidden;
        });

        return Restore().Replace(output, match =>
        {
            var index = match.Groups[1].Value[0] - 0xE100;
            // A marker whose index is outside kept is replaced by an empty string.
            return index >= 0 && index < kept.Count ? kept[index] : "";
        });
    }

    /// <summary>
    /// Expects exactly 11 digits. For 10000000146: evenSum=2, oddSum=0, d10=14%10=4 matches digit
    /// 10, and the first ten digits sum to 6, which matches the last digit, so it holds.
    /// </summary>
    private static bool IdentityNumberHolds(string digits)
    {
        var values = digits.Select(c => c - '0').ToArray();
        var evenSum = values[0] + values[2] + values[4] + values[6] + values[8];
        var oddSum = values[1] + values[3] + values[5] + values[7];
        // C# % keeps the dividend's sign, so adding 10 and taking %10 again keeps d10 in 0–9 when
        // oddSum exceeds evenSum*7.
        var d10 = (((evenSum * 7 - oddSum) % 10) + 10) % 10;
        return d10 == values[9] && values.Take(10).Sum() % 10 == values[10];
    }

    private static string MaskLabels(string input)
    {
        var output = new StringBuilder();
        // copiedUntil marks how much of input has already been appended to output, so each masked
        // span is replaced exactly once.
        int copiedUntil = 0;
        int position = 0;
        while (position <= input.Length && Label().Match(input, position) is { Success: true } label)
        {
            var value = label.Groups[3];
            // A label preceded by a letter is part of a longer word and is ignored. A ':' or '='
            // separator hides the whole value token. Other separators need a strict label form and
            // then defer to SecretPart.
            var valueSpan = IsLetter(At(input, label.Index - 1))
                ? null
                : label.Groups[2].Value.IndexOfAny(new[] { ':', '=' }) >= 0
                    ? (Start: 0, End: value.Length)
                    : StrictLabel().IsMatch(label.Groups[1].Value)
                        ? SecretPart(value.Value)
                        : null;

            if (valueSpan is not null)
            {
                output.Append(input, copiedUntil, value.Index + valueSpan.Value.Start - copiedUntil)
                    .Append(Hidden);
                copiedUntil = value.Index + valueSpan.Value.End;
                position = value.Index + value.Length;
            }
            else
            {
                // Resuming at the value rather than past it lets the value itself start another
                // label, as in "şifre pin 1234". Progress is kept because the value begins after
                // the label word.
                position = value.Index;
            }
        }

        return output.Append(input, copiedUntil, input.Length - copiedUntil).ToString();
    }

    /// <summary>
    /// Returns the span of value to hide, or null to leave it. Leading quotes and trailing
    /// punctuation are trimmed only to classify the token.
    /// </summary>
    private static (int Start, int End)? SecretPart(string value)
    {
        // A token holding a protected placeholder is never masked.
        if (value.Contains('\uE000')) return null;
        var opening = LeadingQuotes().Match(value).Length;
        var core = TrailingPunctuation().Replace(value[opening..], "");
        var number = NumberWithSuffix().Match(core);
        if (number.Success)
        {
            var digits = number.Groups[1].Length;
            // Only the 4–12 digits are hidden, keeping quotes and suffix. For “1234'tü” opening is
            // 1, so characters 1–4 become bullets.
            return digits is >= 4 and <= 12
                ? (opening, opening + number.Groups[1].Length)
                : null;
        }

        // A plain word such as a verb is ordinary prose, not a secret.
        if (PlainWord().IsMatch(core))
        {
            return null;
        }

        return core.Any(c => IsLetter(c) || IsDigit(c))
            ? (0, value.Length)
            : null;
    }

    /// <summary>
    /// A phone number glued to digits is kept. One preceded by a non-letter is hidden. When letters
    /// directly precede it, it is hidden only if those letters form a phone word, so
    /// "tel05321234567" is masked but "abc5321234567" is not.
    /// </summary>
    private static string PhoneBlock(string input) =>
        Phone().Replace(input, match =>
        {
            var before = At(input, match.Index - 1);
            if (IsDigit(before) || IsDigit(At(input, match.Index + match.Length)))
            {
                return match.Value;
            }

            if (!IsLetter(before))
            {
                return Hidden;
            }

            var start = match.Index;
            while (start > 0 && IsLetter(input[start - 1]))
            {
                start--;
            }

            return PhoneWord().IsMatch(input[start..match.Index]) ? Hidden : match.Value;
        });

    /// <summary>
    /// A match is hidden unless a letter or digit comes before it or a digit comes after it.
    /// Letters after the match do not block masking.
    /// </summary>
    private static string Block(Regex pattern, string input) =>
        pattern.Replace(input, match =>
        {
            var before = At(input, match.Index - 1);
            if (IsLetter(before) || IsDigit(before) || IsDigit(At(input, match.Index + match.Length)))
            {
                return match.Value;
            }

            return Hidden;
        });


    /// <summary>
    /// Group 1 keeps the drive or root and the Users folder, and only the user segment becomes
    /// bullets, so C:\Users\name\x yields C:\Users\•••\x.
    /// </summary>
    public static string HidePaths(string? text) =>
        UnixPath().Replace(WindowsPath().Replace(text ?? "", "$1•••"), "$1•••");

    /// <summary>
    /// Out-of-range positions yield '\0', which counts as neither digit nor letter.
    /// </summary>
    private static char At(string text, int index) =>
        index >= 0 && index < text.Length ? text[index] : '\0';

    private static bool IsDigit(char c) => c >= '0' && c <= '9';

    private static bool IsLetter(char c) => c != '\0' && char.IsLetter(c);

    [GeneratedRegex(@"[\uE000-\uF8FF]", RegexOptions.CultureInvariant)]
    private static partial Regex PrivateUse();

    /// <summary>
    /// An optional \\?\ prefix is allowed. A user segment with spaces ends at the next separator,
    /// and a final segment stops before trailing punctuation and whitespace.
    /// </summary>
    [GeneratedRegex(@"((?:\\\\\?\\)?[A-Za-z]:[\\/](?:Users|Kullanıcılar)[\\/])(?:([^\\/\s:]+(?: [^\\/\s:]+)*?)(?=[\\/])|([^\\/\s]+?)(?=[.,;:!?)\]""'\u201D\u2019\u00BB]*(?:\s|$)))", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex WindowsPath();

    [GeneratedRegex(@"(/(?:home|Users)/)(?:([^/\s:]+(?: [^/\s:]+)*?)(?=/)|([^/\s]+?)(?=[.,;:!?)\]""'\u201D\u2019\u00BB]*(?:\s|$)))", RegexOptions.CultureInvariant)]
    private static partial Regex UnixPath();

    [GeneratedRegex(@"MO-[0-9]{8}-[0-9]{4}-[0-9A-Fa-f]{4}|[0-9]{1,2}[./][0-9]{1,2}[./](?:[0-9]{4}|[0-9]{2})|[0-9]{4}-[0-9]{2}-[0-9]{2}|[0-9]{1,3}(?:\.[0-9]{3})+(?:,[0-9]{1,2})?(?:\s?(?:₺|TL|TRY))?|[0-9]{1,9},[0-9]{1,2}(?:\s?(?:₺|TL|TRY))?|[0-9]{1,9}\s?(?:₺|TL|TRY)|₺\s?[0-9]{1,9}(?:,[0-9]{1,2})?", RegexOptions.CultureInvariant)]
    private static partial Regex Protected();

    /// <summary>
    /// Group 1 is the label word with any suffix, group 2 the separator, and group 3 the value
    /// token to inspect.
    /// </summary>
    [GeneratedRegex(@"((?:[şs][iİıI]fre|parola|passw(?:or)?d|p[iİıI]n(?:\s+(?:kod|numara|no))?|puk(?:\s+kod)?|[iİıI][şs]lem\s+kod|do[ğg]rulama\s+kod|onay\s+kod|sms\s+kod|g[üu]venl[iİıI]k\s+kod)\p{L}*(?:['’]\p{L}+)?)(\s*[:=]\s*|\s*[-–]\s*|\s+(?:[iİıI]s|olarak)\s+|\s+|(?=[0-9]))(\S+)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Label();

    [GeneratedRegex(@"^(?:(?:[şs][iİıI]fre|parola)(?:m|n|s[iİıI]|m[iİıI]z|n[iİıI]z|m[iİıI]|y[iİıI]|ler|ler[iİıI]|lar|lar[iİıI])?|passw(?:or)?d|p[iİıI]n(?:[iİıI]m|[iİıI]n|[iİıI]|[iİıI]m[iİıI]z|[iİıI]n[iİıI]z)?(?:\s+(?:kod(?:u|um|un|umuz|unuz)?|numara(?:m|n|s[iİıI]|m[iİıI]z|n[iİıI]z)?|no))?|puk(?:\s+kod(?:u|um)?)?|(?:[iİıI][şs]lem|do[ğg]rulama|onay|sms|g[üu]venl[iİıI]k)\s+kod(?:u|um|un|umuz|unuz)?)(?:['’]\p{L}+)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex StrictLabel();

    [GeneratedRegex(@"^(?:tel|telefon|telefonum|cep|gsm|faks|fax|mob[iİıI]l)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PhoneWord();

    [GeneratedRegex(@"^[(""'“‘«]*", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingQuotes();

    [GeneratedRegex(@"[.,;:!?)\]""'”’»]+$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingPunctuation();

    [GeneratedRegex(@"^([0-9]+)(?:['’]\p{L}+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex NumberWithSuffix();

    [GeneratedRegex(@"^\p{L}+(?:['’-]\p{L}+)*$", RegexOptions.CultureInvariant)]
    private static partial Regex PlainWord();

    [GeneratedRegex(@"[^\s@<>()\[\]{}""',;:]+@[^\s@<>()\[\]{}""',;:]+\.\p{L}{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex Email();

    /// <summary>
    /// Matches TR followed by 24 digits, with single optional spaces between digits.
    /// </summary>
    [GeneratedRegex(@"[Tt][Rr]\s?[0-9]{2}(?:\s?[0-9]){22}", RegexOptions.CultureInvariant)]
    private static partial Regex Iban();

    /// <summary>
    /// Matches an optional +90, 0090, 90 or 0 prefix, then an area code starting with 2–5 or 8,
    /// then seven digits grouped in one of three ways.
    /// </summary>
    [GeneratedRegex(@"(?:(?:\+90|0090|90|0)[ .-]?)?(?:\(0?[2-58][0-9]{2}\)|[2-58][0-9]{2})[ .-]?(?:[0-9]{7}|[0-9]{3}[ .-][0-9]{4}|[0-9]{3}[ .-][0-9]{2}[ .-][0-9]{2})", RegexOptions.CultureInvariant)]
    private static partial Regex Phone();

    /// <summary>
    /// Matches 13 to 19 digits, each optionally separated by one space or hyphen.
    /// </summary>
    [GeneratedRegex(@"[0-9](?:[ -]?[0-9]){12,18}", RegexOptions.CultureInvariant)]
    private static partial Regex Card();

    [GeneratedRegex(@"[0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex Digits();

    [GeneratedRegex(@"\uE000(.)\uE001", RegexOptions.CultureInvariant)]
    private static partial Regex Restore();
}
