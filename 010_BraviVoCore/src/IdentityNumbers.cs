namespace BraviVo.Core;

public static class IdentityNumbers
{
    public const string FirmFormatMessage = "Vergi numarası 10, T.C. kimlik numarası 11 rakam olmalı.";

    // A firm is registered against either its 10-digit VKN or its 11-digit T.C. kimlik
    // numarası; each has its own check digit.
    public static (VknState State, string Value) ValidateFirm(string? input)
    {
        var digits = new string(((input ?? "")).Where(c => c != ' ').ToArray());

        // Only exactly 11 ASCII digits go to the T.C. check; anything else, including malformed
        // input, gets the VKN rules and messages.
        return digits.Length == 11 && digits.All(char.IsAsciiDigit)
            ? Tckn.Validate(input)
            : Vkn.Validate(input);
    }

    public static string FirmMessage(VknState state, string value) => state switch
    {
        VknState.Format => FirmFormatMessage,
        VknState.Check => value.Length == 11 ? Tckn.CheckMessage : Vkn.CheckMessage,
        _ => ""
    };

    // KVKK: show only the last 4 digits of the number
    public static string Mask(string? number)
    {
        // Null and empty come back unchanged; seven stars are always used so the mask hides the
        // real length.
        return string.IsNullOrEmpty(number)
            ? number
            : new string('*', 7) + (number.Length > 4 ? number[^4..] : number);
    }
}
