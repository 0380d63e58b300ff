using System.Text.RegularExpressions;

namespace BraviVo.Core;

// Müşteri iletişim bilgisinin (e-posta, telefon) doğrulanması ve biçimlenmesi. Geçerli
// olmayan değer Format durumuyla, girildiği haliyle döner.
public static partial class CustomerContact
{
    public const string EmailMessage = "E-posta adresi geçerli değil.";
    public const string PhoneMessage = "Telefon numarasını alan koduyla yazın.";

    public const int MaxEmail = 254;

    public static (VknState State, string Normalized) ValidateEmail(string? input)
    {
        var text = (input ?? "").Trim();
        if (text.Length == 0) return (VknState.Empty, "");
        // Yalnız ASCII büyük harfler küçültülür; adres büyük/küçük harf ayırt etmeden
        // karşılaştırılabilir.
        var normalized = new string(text.Select(c => c is >= 'A' and <= 'Z' ? (char)(c + 32) : c).ToArray());
        // The 254 limit applies to the lowered, trimmed text; on failure the trimmed input is
        // returned unchanged.
        return normalized.Length <= MaxEmail && EmailPattern().IsMatch(normalized)
            ? (VknState.Valid, normalized)
            : (VknState.Format, text);
    }

    public static (VknState State, string Normalized) NormalizePhone(string? input)
    {
        var text = (input ?? "").Trim();
        if (text.Length == 0) return (VknState.Empty, "");
        // The plus sign is noted before stripping, since only a leading + makes a bare 90 prefix
        // the country code.
        var plus = text.StartsWith('+');
        var digits = new string(text.Where(c => c is not ' ' and not '(' and not ')' and not '+' and not '-' and not '.').ToArray());
        if (!digits.All(char.IsAsciiDigit)) return (VknState.Format, text);
        if (plus && digits.StartsWith("90", StringComparison.Ordinal))
            digits = digits[2..];
        else if (digits.StartsWith("0090", StringComparison.Ordinal))
            digits = digits[4..];
        else if (digits.Length == 12 && digits.StartsWith("90", StringComparison.Ordinal))
            digits = digits[2..];
        else if (digits.Length == 11 && digits[0] == '0')
            digits = digits[1..];
        // Example: "0 (532) 123 45 67" becomes 05321234567, then 5321234567, then +905321234567.
        return digits.Length == 10 && digits[0] != '0'
            ? (VknState.Valid, "+90" + digits)
            : (VknState.Format, text);
    }

    public static string DisplayPhone(string normalized) =>
        normalized.Length == 13
            ? "0 (" + normalized[3..6] + ") " + normalized[6..9] + " " + normalized[9..11] + " " + normalized[11..13]
            : normalized;

    public static bool IsNormalizedPhone(string? value) =>
        value is { Length: 13 } && value.StartsWith("+90", StringComparison.Ordinal) &&
        value[3..].All(char.IsAsciiDigit) && value[3] != '0';

    // Yerel bölüm ve alan adı boşluk, @ ve açılı ayraç taşıyamaz; alan adı en az bir nokta
    // içerir ve son etiketi en az iki karakterdir.
    [GeneratedRegex(@"\A[^\s@<>]+@(?:[^\s@<>.]+\.)+[^\s@<>.]{2,}\z", RegexOptions.CultureInvariant)]
    private static partial Regex EmailPattern();
}
