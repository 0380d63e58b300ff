using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// The problem report that goes to the support team by mail or WhatsApp: the words of trouble, a screenshot of the application
/// and the diagnostic record, four files in one archive.
/// </summary>
public sealed record ProblemTrigger(string Code, string Text);

/// <summary>
/// The trigger, report code, log text and summary arrive already made; Automatic and SyncOpen
/// default to false, so a plain call is a user-started report with synchronization closed.
/// </summary>
public sealed record ProblemReportRequest(
    ProblemTrigger Trigger,
    string ReportCode,
    string LogText,
    string SummaryJson,
    bool Automatic = false,
    bool SyncOpen = false);

/// <summary>
/// Screenshot is null when the person left it out; IncludeLog decides whether the log entry is
/// written at all.
/// </summary>
public sealed record ProblemReportAnswer(ReportChannel Channel, string Description, byte[]? Screenshot, bool IncludeLog);

public static class ProblemReport
{
    /// <summary>The past and no more: only the last day's record is put away.</summary>
    public static readonly TimeSpan LogWindow = TimeSpan.FromHours(24);

    public const int MaxDescriptionLength = 2000;

    public const string DescriptionEntry = "aciklama.txt";
    public const string ScreenshotEntry = "ekran-goruntusu.png";
    public const string LogEntry = "tanilama-kaydi.txt";
    public const string SummaryEntry = "teknik-ozet.json";

    /// <summary>The code shown on the card and in the file name, like "MO-20260817-4F2A": the moment, and four characters
    /// so two mails on the same minute are still told apart.</summary>
    public static string NewCode(DateTimeOffset utcNow)
    {
        // Invariant culture keeps the digits Western on any system locale. The suffix is 0 to
        // 65535 as four hex digits, so 255 gives "00FF"; two codes in one minute still collide one
        // time in 65536.
        return string.Create(CultureInfo.InvariantCulture,
            $"MO-{utcNow.UtcDateTime:yyyyMMdd-HHmm}-{RandomNumberGenerator.GetInt32(0, 0x10000):X4}");
    }

    public static string FileName(string code) => ExportFileName.ProblemReport(code, "zip");

    /// <summary>The words of the person, after the same mask the record gets. The length cap is here too, so a paste
    /// of a whole page is cut where it was taken.</summary>
    public static string RedactDescription(string text)
    {
        // The cut is made before masking, so a number split at character 2000 reaches the mask
        // only in part.
        var cut = text.Length > MaxDescriptionLength ? text[..MaxDescriptionLength] : text;
        // Line breaks become "\n" first, so the mask and the split below see one kind of break
        // whatever the paste used.
        var masked = ReportDescriptionMask.Apply(cut.Replace("\r\n", "\n").Replace('\r', '\n'));
        // Lines are joined back with "\r\n" for Windows readers; trailing spaces on each line and
        // blank lines at both ends are dropped, so text of only spaces gives an empty string.
        return string.Join("\r\n", masked.Split('\n').Select(line => line.TrimEnd())).Trim();
    }

    /// <summary>The description file that goes into the archive.</summary>
    public static string DescriptionFile(
        string code,
        DateTimeOffset utcNow,
        string appVersion,
        ProblemTrigger? trigger,
        string description,
        bool screenshot,
        bool log)
    {
        var text = new StringBuilder();
        text.Append("Calvavia Pusula sorun bildirimi\r\n");
        text.Append("Bildirim kodu: ").Append(code).Append("\r\n");
        // Invariant culture with a fixed pattern keeps the date as "17.08.2026 14:05" whatever the
        // user's locale is.
        text.Append("Tarih: ")
            .Append(ExportFileName.TurkeyTime(utcNow).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture))
            .Append(" (Türkiye saati)\r\n");
        text.Append("Uygulama: ").Append(appVersion).Append("\r\n");
        // The OS description goes through the same redaction as the log before it is written.
        text.Append("Windows: ")
            .Append(DiagnosticLine.Redact(RuntimeInformation.OSDescription))
            .Append(" · ")
            .Append(RuntimeInformation.OSArchitecture)
            .Append("\r\n");
        text.Append("Sorun: ")
            .Append(trigger is null ? "kullanıcı bildirdi" : trigger.Text + " (" + trigger.Code + ")")
            .Append("\r\n\r\n");
        text.Append("Kullanıcının açıklaması:\r\n")
            .Append(description.Length == 0 ? "(yazılmadı)" : description)
            .Append("\r\n\r\n");
        // The summary is always listed; the other two only when their flag is set, so these lines
        // should match what BuildZip is given.
        text.Append("Ekler: ")
            .Append(string.Join(", ", new[]
            {
                screenshot ? ScreenshotEntry : null,
                log ? LogEntry : null,
                SummaryEntry,
            }.Where(static e => e is not null)))
            .Append("\r\n");
        return text.ToString();
    }

    /// <summary>The whole report in one archive: the description, the screenshot and the record.</summary>
    public static byte[] BuildZip(string descriptionFile, byte[]? screenshot, string? logText, string summaryJson)
    {
        using var buffer = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed; the archive writes its
        // central directory on dispose, so ToArray must come after this block.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            // UTF-8 without a byte order mark, so the files start straight with text.
            Add(archive, DescriptionEntry, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(descriptionFile));
            // An empty screenshot array counts as no screenshot, while an empty log string still
            // gives an entry.
            if (screenshot is not null && screenshot.Length > 0) Add(archive, ScreenshotEntry, screenshot);
            if (logText is not null) Add(archive, LogEntry, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(logText));
            Add(archive, SummaryEntry, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(summaryJson));
        }

        return buffer.ToArray();
    }

    private static void Add(ZipArchive zip, string name, byte[] content)
    {
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // One fixed time on every entry keeps the local clock out of the archive, and the same
        // inputs give the same bytes.
        entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        using var stream = entry.Open();
        stream.Write(content);
    }

    public static string EmailBody(string code, ProblemTrigger? trigger, string description)
    {
        var line = trigger is null ? "" : $"Pusula şu sorunu gösterdi: {trigger.Text} ({trigger.Code})\r\n\r\n";
        // An empty description leaves no blank gap; the file name is the one FileName gives, which
        // the person attaches by hand.
        return "Merhaba,\r\n\r\n" + line + (description.Length == 0 ? "" : description + "\r\n\r\n") +
               "Bildirim dosyası: " + FileName(code) + " (lütfen e-postaya ekleyin)";
    }

    public static string WhatsAppText(string appVersion, string code, ProblemTrigger? trigger, string description)
    {
        var first = SupportContact.ReportWhatsAppLead(appVersion, code);
        // WhatsApp gets "\n" breaks where the mail body uses "\r\n".
        return $"{first}{(trigger is null ? "" : " " + trigger.Text)}{(description.Length == 0 ? "" : "\n" + description)}\nDosya: {FileName(code)}";
    }
}
