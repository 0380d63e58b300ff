using System.Text.RegularExpressions;

namespace BraviVo.Core.Plugins;

/// <summary>Kurulu e-posta hesabinin kurallari: saglayici [a-z0-9-]{1,32}, host adi, bilinen port
/// ve guvenlik, kullanici ve gonderici adresi MailAddressRules.IsValid'le, gonderici adi temizlenmis
/// ve en fazla 100 karakter, bilinen kaynak.</summary>
public static partial class MailAccountRules
{
    /// <summary>
    /// Only these ports are accepted; any other port makes the whole account invalid.
    /// </summary>
    public static readonly IReadOnlyList<int> Ports = [25, 465, 587, 2525];
    public static readonly IReadOnlyList<string> Securities = ["ssl", "starttls"];
    public static readonly IReadOnlyList<string> Sources = ["pusula", "cetele-goc"];

    /// <summary>
    /// The lookahead caps the full host at 253 characters, and each label starts with a letter or
    /// digit and has at most 63 characters. A hyphen may end a label, and a trailing dot is
    /// rejected.
    /// </summary>
    [GeneratedRegex(@"\A(?=.{1,253}\z)[A-Za-z0-9](?:[A-Za-z0-9-]{0,62})(?:\.[A-Za-z0-9](?:[A-Za-z0-9-]{0,62}))*\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex Host();

    [GeneratedRegex(@"\A[a-z0-9-]{1,32}\z", RegexOptions.CultureInvariant)]
    private static partial Regex Provider();

    /// <summary>
    /// An empty sender address is allowed, but a sender name must already equal its Clean form. A
    /// name with CR, LF, NUL or outer spaces is rejected here rather than silently changed.
    /// </summary>
    public static bool IsValid(MailAccount a) =>
        Provider().IsMatch(a.Provider) && Host().IsMatch(a.Host)
        && Ports.Contains(a.Port) && Securities.Contains(a.Security)
        && MailAddressRules.IsValid(a.Username)
        && (a.SenderAddress.Length == 0 || MailAddressRules.IsValid(a.SenderAddress))
        && a.SenderName.Length <= 100 && a.SenderName == MailAddressRules.Clean(a.SenderName)
        && Sources.Contains(a.Source);

    /// <summary>Parola bos olmamali, en fazla 256 karakter olmali ve \r \n \0 icermemeli;
    /// icindeki bosluklar korunur.</summary>
    public static bool IsPassword(string? p) =>
        !string.IsNullOrEmpty(p) && p.Length <= 256 && p.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0;

    /// <summary>Gosterilen hesabin gonderici adresi gecerli ve kullanici adi (buyuk/kucuk harf
    /// duyarsiz) ayniysa o adres korunur; degilse bos dize.</summary>
    public static string KeptSenderAddress(MailAccount? shown, string username) =>
        shown is { } s && MailAddressRules.IsValid(s.SenderAddress)
        && string.Equals(s.Username, username, StringComparison.OrdinalIgnoreCase)
            ? s.SenderAddress : "";
}
