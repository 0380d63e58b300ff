using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>Sertifika konu alanlarından ad ve kimlik numarası çıkarımı.</summary>
public static partial class CertificateSubject
{
    /// <summary>Denetim karakterleri atılmış, boşlukları teklenmiş, en çok <paramref name="max"/> karakterlik ad; boşsa null.</summary>
    public static string? CleanName(string? text, int max)
    {
        var clean = Spaces().Replace(new string((text ?? "").Where(c => !char.IsControl(c)).ToArray()), " ").Trim();
        if (clean.Length > max) clean = clean[..max].TrimEnd();
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>
    /// Konu seri numarasındaki kimlik: "PNOTR-12345678901", "TCKN12345678901" ya da yalın 11 hane bir
    /// T.C. kimlik numarasıdır; "VATTR-1234567890", "TINTR-…" ya da yalın 10 hane vergi kimlik numarasıdır.
    /// </summary>
    public static (string Number, bool TaxNumber)? Identity(string? serialNumber)
    {
        var match = Serial().Match((serialNumber ?? "").Trim().ToUpperInvariant());
        if (!match.Success) return null;
        var number = match.Groups["n"].Value;
        var prefix = match.Groups["p"].Value;
        var tax = number.Length == 10;
        if (prefix.Length > 0 && (prefix is "PNOTR-" or "TCKN" or "IDCTR-") == tax) return null;
        return (number, tax);
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\A(?<p>PNOTR-|IDCTR-|TCKN|VATTR-|TINTR-)?(?<n>[0-9]{10,11})\z")]
    private static partial Regex Serial();
}
