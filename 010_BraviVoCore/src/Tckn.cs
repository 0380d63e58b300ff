/*
 * Checks Turkish identity numbers. Validate strips spaces and sorts the input into empty, bad
 * format, failed check or valid, relying on CheckDigitsHold for the last two digits.
 */
namespace BraviVo.Core;

public static class Tckn
{
    public const string FormatMessage = "T.C. kimlik numarası 11 rakam olmalı ve 0 ile başlamamalı.";
    public const string CheckMessage = "T.C. kimlik numarası doğrulanamadı (kontrol basamağı tutmuyor). Yine de kaydedilsin mi?";

    public static (VknState State, string Value) Validate(string? input)
    {
        var text = (input ?? "").Trim();
        var digits = new string(text.Where(c => c != ' ').ToArray());

        if (digits.Length == 0)
            return (VknState.Empty, "");

        // Format returns the trimmed input as typed, with its spaces kept, rather than the
        // stripped digits.
        if (digits.Length != 11 || !digits.All(char.IsAsciiDigit) || digits[0] == '0')
            return (VknState.Format, text);

        return (CheckDigitsHold(digits) ? VknState.Valid : VknState.Check, digits);
    }

    public static bool CheckDigitsHold(string tckn)
    {
        if (tckn.Length != 11 || !tckn.All(char.IsAsciiDigit) || tckn[0] == '0')
            return false;

        var d = tckn.Select(c => c - '0').ToArray();
        var odd = d[0] + d[2] + d[4] + d[6] + d[8];
        var even = d[1] + d[3] + d[5] + d[7];

        // For 10000000078: odd is 1 and even is 0, so 7 matches d[9], and the first ten digits sum
        // to 8, which matches d[10]. Adding 10 keeps a negative remainder in range.
        return ((odd * 7 - even) % 10 + 10) % 10 == d[9]
            && Enumerable.Sum(d.Take(10)) % 10 == d[10];
    }
}
