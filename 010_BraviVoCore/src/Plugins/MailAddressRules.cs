using System.Text.RegularExpressions;

namespace BraviVo.Core.Plugins;

/// <summary>
/// E-posta adresi denetimi: tek `@`, bedende bosluk, `,`, `;`, `<>`, `()` ve `"` yok, yalniz
/// gorunur ASCII; alan adinda ilk karakterden sonra bir nokta ve noktadan sonra en az bir karakter.
/// Clean, gonderici adi icin \r \n \0 kosularini tek bosluga indirir — baslige satir sonu yazilmaz.
/// </summary>
public static partial class MailAddressRules
{
    /// <summary>Adresin en buyuk uzunlugu.</summary>
    public const int MaxLength = 254;

    /// <summary>
    /// Collapses each run of CR, LF or NUL to one space so a sender name can never carry a line
    /// break into a mail header.
    /// </summary>
    [GeneratedRegex(@"[\r\n\x00]+", RegexOptions.CultureInvariant)]
    private static partial Regex Breaks();

    [GeneratedRegex(@"\A[^\s@,;<>()""]+@[^\s@,;<>()""]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex Body();

    /// <summary>Her \r \n \0 kosusu TEK BOSLUK olur, sonra bas/son kirpilir; sekme korunur.</summary>
    public static string Clean(string? s) => Breaks().Replace(s ?? "", " ").Trim();

    public static bool IsValid(string? s)
    {
        // Any character outside printable ASCII, including space and tab, rejects the address
        // before the regex runs; null and anything over 254 characters are rejected too.
        if (s is null || s.Length > MaxLength || s.Any(c => c is < '!' or > '~')
            || !Body().IsMatch(s)) return false;
        // Body guarantees exactly one '@' with text on both sides, so this slice is never empty.
        var host = s[(s.IndexOf('@') + 1)..];
        // Searching from index 1 ignores a leading dot, so ".com" has no usable dot; "a.b" gives
        // dot 1 and passes.
        int dot = host.IndexOf('.', 1);
        // The dot must not be last: "ab." fails, while "ab.c" passes with dot 2 and length 4.
        return dot > 0 && dot < host.Length - 1;
    }
}
