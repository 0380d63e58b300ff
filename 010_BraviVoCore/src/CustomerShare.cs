/*
 * Builds WhatsApp and mailto share links for a customer message and recognises such links again.
 * Recipients come from CustomerContact; an invalid phone or email leaves the recipient empty. Fit
 * percent-escapes the text and, when the link would exceed MaxUriLength, binary-searches the
 * longest cut text that still fits. IsShareUri accepts only links that have one of the two exact
 * prefixes and escaping in the form Uri.EscapeDataString produces. The decoded text must also
 * begin with a known greeting and contain Marker.
 */
using System.Text.RegularExpressions;

namespace BraviVo.Core;

// Müşteriye paylaşım adresleri: WhatsApp için wa.me, e-posta için mailto. Geçersiz telefon
// ya da e-postada adres alıcısız açılır; ileti adres üst sınırına sığacak biçimde kısaltılır.
public static partial class CustomerShare
{
    public const string Subject = "Sertifika yenileme hatirlatmasi";
    // Adres üst sınırı; aşan ileti kısaltılır.
    public const int MaxUriLength = 2000;

    // Paylaşılan her iletide bulunması gereken işaret.
    public const string Marker = "BraviVo aracılığıyla";

    /// <summary>
    /// Dropping the plus sign gives 90 followed by ten digits; for example, +905321234567 becomes
    /// 905321234567, which is the form SharePattern expects.
    /// </summary>
    public static string WhatsAppUri(string text, string? phone) =>
        Fit("https://wa.me/" + (CustomerContact.IsNormalizedPhone(phone) ? phone![1..] : "") + "?text=", text);

    public static string EmailUri(string text, string? email)
    {
        var address = CustomerContact.ValidateEmail(email) is (VknState.Valid, { } e) ? e : "";
        // The escaped subject encodes spaces as %20, which is the literal subject text
        // SharePattern requires.
        return Fit("mailto:" + address + "?subject=" + Uri.EscapeDataString(Subject) + "&body=", text);
    }

    public static bool IsShareUri(string? value)
    {
        if (value is null || value.Length > MaxUriLength) return false;
        var match = SharePattern().Match(value);
        // The text part must contain only unreserved characters and uppercase percent escapes.
        if (!match.Success || !EscapedText().IsMatch(match.Groups["text"].Value))
            return false;
        string decoded;
        try
        {
            decoded = Uri.UnescapeDataString(match.Groups["text"].Value);
        }
        catch (UriFormatException)
        {
            return false;
        }
        // Both the greeting prefix and the marker are compared ordinally after decoding.
        return (decoded.StartsWith("Sayın ", StringComparison.Ordinal) ||
                decoded.StartsWith("Merhaba,\n", StringComparison.Ordinal)) &&
               decoded.Contains(Marker, StringComparison.Ordinal);
    }

    private static string Fit(string prefix, string text)
    {
        var uri = prefix + Uri.EscapeDataString(text);
        if (uri.Length <= MaxUriLength) return uri;
        // The search keeps the invariant that lo characters fit. Because mid rounds up, lo = mid
        // always progresses; if even an empty cut overflows, lo stays 0 and the text becomes " …".
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            var mid = (lo + hi + 1) / 2;
            if ((prefix + Uri.EscapeDataString(Cut(text, mid))).Length <= MaxUriLength) lo = mid;
            else hi = mid - 1;
        }
        return prefix + Uri.EscapeDataString(Cut(text, lo));
    }

    private static string Cut(string text, int length)
    {
        // This steps back one character so a surrogate pair is not split. The appended " …" is
        // included in the length that Fit measures.
        if (length > 0 && char.IsHighSurrogate(text[length - 1])) length--;
        return text[..length].TrimEnd() + " …";
    }

    [GeneratedRegex(@"\A(?:https://wa\.me/(?:90[1-9]\d{9})?\?text=|mailto:(?:[^\s@?&#%/:]+@(?:[^\s@.?&#%/:]+\.)+[^\s@.?&#%/:]{2,})?\?subject=Sertifika%20yenileme%20hatirlatmasi&body=)(?<text>.*)\z",
        RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex SharePattern();

    // Yalnız ayrılmamış karakterler ve büyük harfli yüzde kaçışları kabul edilir.
    [GeneratedRegex(@"\A(?:[A-Za-z0-9\-._~]|%[0-9A-F]{2})*\z", RegexOptions.CultureInvariant)]
    private static partial Regex EscapedText();
}
