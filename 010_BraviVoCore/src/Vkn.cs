/*
 * Checks 10-digit tax numbers. Validate strips spaces and returns Empty, Format, Check or Valid,
 * with the check digit computed by CheckDigitHolds.
 */
namespace BraviVo.Core;

public static class Vkn
{
    public const string FormatMessage = "Vergi numarası 10 rakam olmalı.";
    public const string CheckMessage = "Vergi numarası doğrulanamadı (kontrol basamağı tutmuyor). Yine de kaydedilsin mi?";

    public static (VknState State, string Value) Validate(string? input)
    {
        var text = (input ?? "").Trim();
        var digits = new string(text.Where(c => c != ' ').ToArray());

        if (digits.Length == 0)
            return (VknState.Empty, "");

        if (digits.Length != 10 || !digits.All(char.IsAsciiDigit))
            return (VknState.Format, text);

        var state = CheckDigitHolds(digits) ? VknState.Valid : VknState.Check;
        return (state, digits);
    }

    public static bool CheckDigitHolds(string vkn)
    {
        if (vkn.Length != 10 || !vkn.All(char.IsAsciiDigit))
            return false;

        var sum = 0;
        for (var i = 0; i < 9; i++)
        {
            var tmp = (vkn[i] - '0' + 9 - i) % 10;
            // Shift binds looser than subtraction, so the weight is 2^(9-i). A nonzero tmp whose
            // product is divisible by 9 counts as 9; for example, digit 0 at i=0 gives tmp 9.
            var p = tmp * (1 << 9 - i) % 9;
            if (tmp != 0 && p == 0) p = 9;
            sum += p;
        }

        // For 1000000000 the nine terms sum to 40, so the check digit is 0.
        var check = (10 - sum % 10) % 10;
        return check == vkn[9] - '0';
    }
}
