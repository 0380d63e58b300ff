/*
 * Wraps the dialog and support-channel services so that each use is written to the local
 * diagnostic log while the call still goes to the inner implementation. Most dialog methods call
 * the inner service first and then log the user's answer; Inform and ShowReleaseNotes log before
 * showing. Support methods that can throw log the failure and rethrow, except RevealFile, which
 * logs a warning and swallows it. ShowTerms, HasGuide, DataFolder and OpenDataFolder pass straight
 * through without logging.
 */
using System.Linq;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// Kullanıcı pencerelerindeki seçimleri yerel günlüğe işleyen dekoratör.
/// Dosya yolu yazılmaz; kaydetmelerde "kullanıcının seçtiği yere kaydedildi"
/// ya da "kaydedilmedi", açılan dosyada yalnızca uzantı ve boyut yazılır.
/// </summary>
public sealed class LoggedDialogs : IUserDialogs
{
    /// <summary>
    /// Every call is forwarded to inner; log receives one entry per logged call.
    /// </summary>
    private readonly IUserDialogs inner;
    private readonly IDiagnosticLog log;

    public LoggedDialogs(IUserDialogs inner, IDiagnosticLog log)
    {
        this.inner = inner;
        this.log = log;
    }

    public DialogResultKind Confirm(string title, string message, string confirmText)
    {
        // The inner call comes first so the entry records the user's actual answer. Only
        // DialogResultKind.Confirm is logged as the confirm text being chosen; any other result is
        // logged as cancelled.
        var result = inner.Confirm(title, message, confirmText);
        log.Write(DiagnosticLevel.Info, "pencere", $"“{title}” onayı: {(result == DialogResultKind.Confirm ? $"“{confirmText}” seçildi." : "Vazgeçildi.")}");
        return result;
    }

    public void Inform(string title, string message)
    {
        // Messages containing "(Kod:" are logged at Warning, all others at Info. Bodies longer
        // than 700 characters are cut to their first 700 plus " …", so a 1000-character message
        // logs 700 of them.
        log.Write(
            message.Contains("(Kod:", StringComparison.Ordinal) ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
            "pencere",
            $"“{title}” bilgisi: {(message.Length > 700 ? message[..700] + " …" : message)}");
        inner.Inform(title, message);
    }

    public DialogResultKind ConfirmDestructive(string title, string message, string confirmText)
    {
        var result = inner.ConfirmDestructive(title, message, confirmText);
        log.Write(DiagnosticLevel.Info, "pencere", $"“{title}” onayı: {(result == DialogResultKind.Confirm ? $"“{confirmText}” seçildi." : "Vazgeçildi.")}");
        return result;
    }

    public void ShowReleaseNotes(string title, string lead, ReleaseNotes notes)
    {
        // Count() enumerates notes.Items once just to report how many items there are.
        log.Write(DiagnosticLevel.Info, "pencere", $"“{title}” gösterildi ({lead}, {notes.Items.Count()} madde).");
        inner.ShowReleaseNotes(title, lead, notes);
    }

    /// <summary>
    /// Both terms dialogs pass through with no log entry.
    /// </summary>
    public DialogResultKind ShowTerms(bool acceptance) => inner.ShowTerms(acceptance);

    public DialogResultKind ShowTerms(bool acceptance, bool apps) => inner.ShowTerms(acceptance, apps);

    public void ShowShortcuts(string title, IReadOnlyList<(string Keys, string What)> rows)
    {
        log.Write(DiagnosticLevel.Info, "pencere", $"“{title}” gösterildi ({rows.Count} satır).");
        inner.ShowShortcuts(title, rows);
    }

    public DialogResultKind Preview(string title, string message, string content, string confirmText)
    {
        var result = inner.Preview(title, message, content, confirmText);
        log.Write(DiagnosticLevel.Info, "pencere", $"“{title}” önizlemesi: {(result == DialogResultKind.Confirm ? $"“{confirmText}” seçildi." : "Vazgeçildi.")}");
        return result;
    }

    public ProblemReportAnswer? ReportProblem(ProblemReportRequest request)
    {
        var answer = inner.ReportProblem(request);
        // Logs the report code, the trigger code when there is one, the channel, whether a
        // screenshot and the log are attached, and only the length of the description. A null
        // answer counts as cancelled, and any channel other than Email is logged as WhatsApp.
        log.Write(DiagnosticLevel.Info, "pencere", $"“Sorun bildir” ({request.ReportCode}{(request.Trigger is null ? "" : ", " + request.Trigger.Code)}): {(answer is null ? "Vazgeçildi." : $"{(answer.Channel == ReportChannel.Email ? "e-posta" : "WhatsApp")} seçildi; ekran görüntüsü {(answer.Screenshot is null ? "yok" : "var")}, kayıt {(answer.IncludeLog ? "var" : "yok")}, açıklama {answer.Description.Length} karakter.")}");
        return answer;
    }

    public bool SaveSpreadsheet(string suggestedFileName, byte[] content)
    {
        var saved = inner.SaveSpreadsheet(suggestedFileName, content);
        // Only the byte count and the outcome are logged, not the suggested name.
        log.Write(DiagnosticLevel.Info, "pencere", $"Excel dosyası ({content.Length} bayt): {(saved ? "kullanıcının seçtiği yere kaydedildi." : "kaydedilmedi.")}");
        return saved;
    }

    public (string Name, byte[] Content)? OpenFile(string title, string filter)
    {
        var chosen = inner.OpenFile(title, filter);
        // For a chosen file, only its lower-cased extension and size are written: "Rapor.XLSX" is
        // logged as ".xlsx".
        log.Write(DiagnosticLevel.Info, "pencere", $"“{title}” dosyası: {(chosen is { } value ? $"{Path.GetExtension(value.Name).ToLowerInvariant()} seçildi ({value.Content.Length} bayt)." : "seçilmedi.")}");
        return chosen;
    }

    public bool OpenFolder(string path)
    {
        var opened = inner.OpenFolder(path);
        // The folder path is not logged, only whether it opened.
        log.Write(DiagnosticLevel.Info, "pencere", "Şablon klasörü: " + (opened ? "açıldı." : "açılamadı."));
        return opened;
    }

    public bool SaveBackup(string suggestedFileName, byte[] content)
    {
        var saved = inner.SaveBackup(suggestedFileName, content);
        log.Write(DiagnosticLevel.Info, "pencere", $"Defter yedeği ({content.Length} bayt): {(saved ? "kullanıcının seçtiği yere kaydedildi." : "kaydedilmedi.")}");
        return saved;
    }

    public string? AskPassword(string title, string message, bool confirm)
    {
        var password = inner.AskPassword(title, message, confirm);
        // The password itself is never written; only whether one was returned or the dialog
        // returned null.
        log.Write(DiagnosticLevel.Info, "pencere", $"“{title}” şifresi: {(password is null ? "Vazgeçildi." : "girildi.")}");
        return password;
    }

    public DialogResultKind ReviewPlan(PlanReview review)
    {
        var result = inner.ReviewPlan(review);
        log.Write(DiagnosticLevel.Info, "pencere", $"“{review.Title}” planı: {(result == DialogResultKind.Confirm ? "onaylandı." : "Vazgeçildi.")}");
        return result;
    }

    public bool SaveFile(string suggestedFileName, byte[] content)
    {
        var saved = inner.SaveFile(suggestedFileName, content);
        // Unlike the spreadsheet and backup saves, this entry includes the suggested file name.
        log.Write(DiagnosticLevel.Info, "pencere", $"{suggestedFileName}: {(saved ? "kullanıcının seçtiği yere kaydedildi." : "kaydedilmedi.")}");
        return saved;
    }
}

/// <summary>
/// Destek kanallarının (sorun bildirimi dosyası, pano, kullanım kılavuzu,
/// e-posta ve WhatsApp bağlantıları) kullanımını yerel günlüğe işleyen
/// dekoratör. Müşteriye giden metnin alıcısı ve içeriği yazılmaz.
/// </summary>
public sealed class LoggedSupportChannels : ISupportChannels
{
    private readonly ISupportChannels inner;
    private readonly IDiagnosticLog log;

    public LoggedSupportChannels(ISupportChannels inner, IDiagnosticLog log)
    {
        this.inner = inner;
        this.log = log;
    }

    public string SaveReport(string fileName, byte[] content)
    {
        // A failure is logged at Error with the file name and rethrown with throw;, which keeps
        // the stack trace and lets callers still see the exception.
        try
        {
            var saved = inner.SaveReport(fileName, content);
            log.Write(DiagnosticLevel.Info, "destek", $"Sorun bildirimi dosyası hazırlandı: {fileName} ({content.Length} bayt).");
            return saved;
        }
        catch (Exception exception)
        {
            log.Write(DiagnosticLevel.Error, "destek", $"Sorun bildirimi dosyası yazılamadı: {fileName} · {DiagnosticLine.Describe(exception)}");
            throw;
        }
    }

    public bool CopyFile(string path)
    {
        var copied = inner.CopyFile(path);
        // A false result is treated as a busy clipboard and logged at Warning.
        log.Write(copied ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "destek", copied ? "Sorun bildirimi dosyası panoya kopyalandı." : "Pano meşguldü; bildirim dosyası kopyalanamadı.");
        return copied;
    }

    public void RevealFile(string path)
    {
        // A failure to reveal is only logged at Warning and not rethrown, so callers never see
        // exceptions from this method.
        try
        {
            inner.RevealFile(path);
        }
        catch (Exception exception)
        {
            log.Write(DiagnosticLevel.Warning, "destek", $"Bildirim dosyası klasörde gösterilemedi: {DiagnosticLine.Describe(exception)}");
        }
    }

    public bool HasGuide => inner.HasGuide;

    public bool OpenGuide()
    {
        var opened = inner.OpenGuide();
        log.Write(opened ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "destek", opened ? "Kullanım kılavuzu açıldı." : "Kullanım kılavuzu açılamadı.");
        return opened;
    }

    public string? DataFolder => inner.DataFolder;

    public bool OpenDataFolder() => inner.OpenDataFolder();

    public void Open(string contactUri)
    {
        // The check is ordinal and case-sensitive, so anything not starting with exactly "mailto:"
        // is labelled as the browser/WhatsApp channel.
        var channel = contactUri.StartsWith("mailto:", StringComparison.Ordinal) ? "E-posta programına" : "Varsayılan tarayıcıya (WhatsApp)";
        // Customer share links are logged under "sertifika takibi" without the URI, so neither the
        // recipient nor the text reaches the log. Failures are logged at Warning and rethrown.
        if (CustomerShare.IsShareUri(contactUri))
        {
            try
            {
                inner.Open(contactUri);
                log.Write(DiagnosticLevel.Info, "sertifika takibi", "Müşteri metni " + channel + " iletildi (alıcı ve metin yazılmaz).");
            }
            catch (Exception exception)
            {
                log.Write(DiagnosticLevel.Warning, "sertifika takibi", "Müşteri metni " + channel + " iletilemedi · " + DiagnosticLine.Describe(exception));
                throw;
            }

            // Returning here keeps the general branch below from opening the same URI a second
            // time.
            return;
        }

        try
        {
            inner.Open(contactUri);
            // Other URIs are logged only through DiagnosticText.SafeUrl, never raw. Failures are
            // logged at Error and rethrown.
            log.Write(DiagnosticLevel.Info, "destek", channel + " iletildi: " + DiagnosticText.SafeUrl(contactUri));
        }
        catch (Exception exception)
        {
            log.Write(DiagnosticLevel.Error, "destek", $"{channel} iletilemedi: {DiagnosticText.SafeUrl(contactUri)} · {DiagnosticLine.Describe(exception)}");
            throw;
        }
    }

    public bool Copy(string text)
    {
        // The copied text is never logged. A false result means a busy clipboard, and an exception
        // is logged at Error and rethrown.
        try
        {
            var copied = inner.Copy(text);
            log.Write(copied ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "destek", copied ? "Destek bilgisi panoya kopyalandı." : "Pano meşguldü; destek bilgisi kopyalanamadı.");
            return copied;
        }
        catch (Exception exception)
        {
            log.Write(DiagnosticLevel.Error, "destek", "Panoya kopyalanamadı: " + DiagnosticLine.Describe(exception));
            throw;
        }
    }
}
