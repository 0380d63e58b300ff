/*
 * Builds mailto and wa.me links for support requests. The subject or opening text carries the app
 * version and, for problem reports, a report code. Each public builder passes its version, and its
 * code where it takes one, through Checked and CheckedCode. These throw FormatException with a
 * fixed code when the regex checks fail, so no link is built from values in the wrong shape.
 */
using System.Text.RegularExpressions;

namespace BraviVo.Core;

/// <summary>Destek kanalları ve sorun bildirimi kodları ("MO-20260817-1403-4F2A").</summary>
public static partial class SupportContact
{
    public const string Email = "destek@bravivo.example";
    public const string WhatsAppNumber = "908500000000";
    public const string WhatsAppDisplay = "0850 000 00 00";

    /// <summary>
    /// The last group allows only uppercase hex, so lowercase letters fail; the \A and \z anchors
    /// reject anything before or after the code.
    /// </summary>
    public static bool IsReportCode(string? code) => code is not null && ReportCode().IsMatch(code);

    public static bool IsVersion(string? version) => version is not null && Version().IsMatch(version);

    public static string EmailUri(string version) => Mail($"Pusula {Checked(version)} destek", "");

    public static string WhatsAppUri(string version) => WhatsApp($"Merhaba, Pusula {Checked(version)} hakkında destek istiyorum.");

    public static string ReportEmailUri(string version, string code, string body) =>
        Mail($"Pusula {Checked(version)} sorun bildirimi {CheckedCode(code)}", body);

    /// <summary>
    /// Code and version are validated so bad values throw as in the other builders, but the link
    /// text is the caller's text as given.
    /// </summary>
    public static string ReportWhatsAppUri(string version, string code, string text)
    {
        CheckedCode(code);
        Checked(version);
        return WhatsApp(text);
    }

    public static string ReportWhatsAppLead(string version, string code) =>
        $"Merhaba, Pusula {Checked(version)} sorun bildirimi {CheckedCode(code)}.";

    /// <summary>
    /// Subject and body are percent-encoded with Uri.EscapeDataString; an empty body leaves out the
    /// body parameter.
    /// </summary>
    private static string Mail(string subject, string body) =>
        "mailto:" + Email + "?subject=" + Uri.EscapeDataString(subject) + (body.Length == 0 ? "" : "&body=" + Uri.EscapeDataString(body));

    private static string WhatsApp(string text) => "https://wa.me/" + WhatsAppNumber + "?text=" + Uri.EscapeDataString(text);

    private static string Checked(string version) => IsVersion(version) ? version : throw new FormatException("MO_DESTEK_SURUM_GECERSIZ");

    private static string CheckedCode(string code) => IsReportCode(code) ? code : throw new FormatException("MO_DESTEK_KOD_GECERSIZ");

    [GeneratedRegex(@"\AMO-[0-9]{8}-[0-9]{4}-[0-9A-F]{4}\z")]
    private static partial Regex ReportCode();

    [GeneratedRegex(@"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z")]
    private static partial Regex Version();
}
