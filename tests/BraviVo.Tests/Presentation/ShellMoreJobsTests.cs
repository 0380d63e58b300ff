/*
 * Exercises non-demo flows in which the certificate register starts behind a consent screen and
 * data goes out as files. Two fixtures stand for two computers in the backup round trip, and one
 * shared store carries terms acceptance from one shell to the next. A fixed identity number and
 * e-mail are planted in events and typed text, and every outgoing report, mail link and support
 * package is then checked for their absence. ZIP contents are read back as text through Entries.
 */
using System.IO.Compression;
using System.Text;
using BraviVo.Core;
using BraviVo.Core.Spreadsheet;
using BraviVo.Presentation;
using BraviVo.Presentation.ViewModels;
using Xunit;

namespace BraviVo.Tests.Presentation;

public class ShellMoreJobsTests
{
    /// <summary>
    /// These personal values are planted in typed text so the tests can assert they are absent from
    /// everything produced.
    /// </summary>
    private const string Tckn = "10000000146";
    private const string Email = "ali.veli@ornek.com.tr";

    /// <summary>
    /// Asserts the Intro mode first, so a fresh non-demo register is proven to start behind the
    /// consent step and to reach the list only after it is granted.
    /// </summary>
    private static CertificatesPageViewModel ConsentedRegister(ShellFixture f)
    {
        var page = f.Page<CertificatesPageViewModel>("certificates");
        Assert.Equal(CertificatesMode.Intro, page.Mode);
        page.ConsentChecked = true;
        page.GrantCommand.Execute(null);
        Assert.Equal(CertificatesMode.List, page.Mode);
        return page;
    }

    /// <summary>
    /// Every entry, including binary ones, is read as UTF-8 text keyed by its full name;
    /// ToDictionary throws on a repeated name.
    /// </summary>
    private static Dictionary<string, string> Entries(byte[] zip)
    {
        using var archive = new ZipArchive(new MemoryStream(zip));
        return archive.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open(), Encoding.UTF8).ReadToEnd());
    }

    [Fact]
    public void Certificate_register_import_export_renewal_step_backup_and_restore()
    {
        var f = new ShellFixture(demo: false);
        var page = ConsentedRegister(f);

        // The import wizard: a spreadsheet with two good rows and one the checker rejects.
        var book = new XlsxWorkbook();
        var sheet = book.Sheet("Liste");
        // The header row names the columns the import maps; a date may come as a date cell, as for
        // ALFA, or as "dd.MM.yyyy" text, as for BETA.
        sheet.Row(XlsxCell.Of("Firma"), XlsxCell.Of("Tür"), XlsxCell.Of("Bitiş tarihi"), XlsxCell.Of("E-posta"));
        sheet.Row(XlsxCell.Of("ALFA LTD. ŞTİ."), XlsxCell.Of("NES"), XlsxCell.Of(new DateOnly(2027, 3, 1)), XlsxCell.Of(Email));
        sheet.Row(XlsxCell.Of("BETA A.Ş."), XlsxCell.Of("Mali mühür"), XlsxCell.Of("15.06.2027"), XlsxCell.Of(""));
        // This GAMA row is the one left out, since only the ALFA and BETA rows are found in the
        // register afterwards.
        sheet.Row(XlsxCell.Of("GAMA"), XlsxCell.Of("fatura"), XlsxCell.Of("15.06.2027"), XlsxCell.Of(""));
        f.Dialogs.File = ("liste.xlsx", book.ToBytes());
        page.ImportCommand.Execute(null);
        // The wizard runs in order: open the import, choose the file served by the fake dialog,
        // see the mapping, check it, then run it.
        page.ChooseFileCommand.Execute(null);
        Assert.True(page.IsImportMapping);
        page.CheckImportCommand.Execute(null);
        Assert.Equal(CertificateTexts.CheckSummary(ok: 2, warning: 0, error: 1, skipped: 0), page.CheckSummary);
        page.RunImportCommand.Execute(null);
        Assert.Equal(CertificateTexts.ImportResult(added: 2, skipped: 0, error: 1), page.ResultText);
        Assert.Equal("certificates.imported", f.Shell.Events[0].Code);
        var alfa = Assert.Single(f.Shell.CertificateRecords, r => r.FirmName == "ALFA LTD. ŞTİ.");
        Assert.Equal((RegisterKind.Nes, new DateOnly(2027, 3, 1), Email), (alfa.Kind, alfa.ValidUntil, alfa.ContactEmail));
        Assert.Equal(RegisterKind.MaliMuhur, f.Shell.CertificateRecords.Single(r => r.FirmName == "BETA A.Ş.").Kind);

        // One renewal step advanced from the record's detail.
        page.BackCommand.Execute(null);
        page.Rows.Single(r => r.FirmName == "ALFA LTD. ŞTİ.").OpenCommand.Execute(null);
        // Completing a step from the record's detail moves its renewal step to 1.
        page.CompleteStepCommand.Execute(null);
        Assert.Equal(1, f.Shell.CertificateRecords.Single(r => r.Id == alfa.Id).RenewalStep);
        Assert.Equal("certificates.step_changed", f.Shell.Events[0].Code);

        // The export reads back as a table: the header under the title block, then both records.
        page.BackCommand.Execute(null);
        page.ExportCommand.Execute(null);
        var (name, bytes) = Assert.Single(f.Dialogs.Saved);
        var table = TableReader.Read(name, bytes);
        Assert.True(table.Ok, table.Code);
        // The export puts a title block above the table, so rows are skipped until the first cell
        // is "Firma"; that row is the header and the rest are records.
        var rows = table.Rows.SkipWhile(r => r.Count == 0 || r[0] != "Firma").ToArray();
        var header = rows[0].ToList();
        rows = rows[1..];
        Assert.Equal(["ALFA LTD. ŞTİ.", "BETA A.Ş."], rows.Select(r => r[0]).Order());
        // The column is found by its header name rather than by position.
        Assert.Equal(CertificateTexts.StepName(1), rows.Single(r => r[0] == "ALFA LTD. ŞTİ.")[header.IndexOf("Yenileme adımı")]);

        // A password-protected backup, restored into another computer's empty register.
        f.Dialogs.Saved.Clear();
        // The backup is protected with this password; restoring with a wrong one adds nothing, and
        // the right one brings back the same records, compared after sorting by Id.
        f.Dialogs.Password = "uzun-bir-sifre-2027";
        page.BackupCommand.Execute(null);
        var backup = Assert.Single(f.Dialogs.Saved);
        Assert.Equal("certificates.backup_saved", f.Shell.Events[0].Code);

        var other = new ShellFixture(demo: false);
        var empty = ConsentedRegister(other);
        Assert.Empty(other.Shell.CertificateRecords);
        other.Dialogs.File = backup;
        other.Dialogs.Password = "yanlis-sifre-0000";
        empty.RestoreCommand.Execute(null);
        Assert.Empty(other.Shell.CertificateRecords);
        other.Dialogs.Password = "uzun-bir-sifre-2027";
        empty.RestoreCommand.Execute(null);
        Assert.Equal("certificates.backup_restored", other.Shell.Events[0].Code);
        Assert.Equal(f.Shell.CertificateRecords.OrderBy(r => r.Id), other.Shell.CertificateRecords.OrderBy(r => r.Id));
        Assert.Equal(2, empty.Rows.Count);
    }

    [Fact]
    public void Problem_report_masks_what_was_typed_and_the_support_package_holds_no_personal_values()
    {
        var f = new ShellFixture(demo: false);
        f.Shell.AddEvent("certificates.record_added", $"ALİ VELİ {Tckn} {Email}", EventKind.Certificate);
        // The description carries both planted values, the bytes stand in as a screenshot, and the
        // log is asked for.
        f.Dialogs.Report = new ProblemReportAnswer(ReportChannel.Email,
            $"Kart okunmuyor. Adresim {Email}, T.C. kimlik {Tckn}.", [0x89, 0x50, 0x4E, 0x47], IncludeLog: true);

        f.Shell.ReportProblemCommand.Execute(null);
        var (file, zip) = Assert.Single(f.Support.Reports);
        Assert.EndsWith(".zip", file);
        var entries = Entries(zip);
        // No diagnostic log folder stands behind the null log, so no log entry is written.
        Assert.Equal([ProblemReport.DescriptionEntry, ProblemReport.ScreenshotEntry, ProblemReport.SummaryEntry], entries.Keys);
        var description = entries[ProblemReport.DescriptionEntry];
        Assert.Contains("Kart okunmuyor.", description);
        // The mask's Hidden marker appears where the personal values were typed.
        Assert.Contains(ReportDescriptionMask.Hidden, description);
        // The mail body carries the masked words too; the file itself goes by hand.
        var mail = Assert.Single(f.Support.Opened);
        // The mail link is checked both raw and unescaped, since a value could hide in
        // percent-encoding.
        foreach (var text in new[] { description, entries[ProblemReport.SummaryEntry], mail, Uri.UnescapeDataString(mail) })
        {
            Assert.DoesNotContain(Tckn, text);
            Assert.DoesNotContain(Email, text);
        }
        Assert.Equal("support.report_prepared", f.Shell.Events[0].Code);

        // The support package: previewed, then saved; its JSON keeps the event's code, not its text.
        f.Page<SettingsPageViewModel>("settings").SupportPreviewCommand.Execute(null);
        Assert.Equal("Destek paketi önizlemesi", f.Dialogs.Shown[^1]);
        var json = Entries(Assert.Single(f.Dialogs.Saved).Content)["destek-paketi.json"];
        Assert.Contains("certificates.record_added", json);
        Assert.DoesNotContain(Tckn, json);
        Assert.DoesNotContain(Email, json);
        Assert.DoesNotContain("VELİ", json);
    }

    [Fact]
    public void Terms_accepted_once_are_not_asked_again_and_a_refusal_is_reported()
    {
        var store = new InMemoryAppStore("store.memory");
        var f = new ShellFixture(demo: false, store: store);
        // Each shell is marked as on screen before ShowPendingWhatsNew; the first shell asks for
        // the terms once and stores the accepted version.
        f.Shell.IsWindowOnScreen = true;
        f.Shell.ShowPendingWhatsNew();
        Assert.Equal("Kullanım koşulları (kabul)", Assert.Single(f.Dialogs.Shown));
        Assert.True(TermsTexts.Accepts(store.LoadSettings().TermsAcceptedVersion!));
        Assert.NotNull(f.Shell.TermsAcceptance);

        // The second shell on the same store finds that version accepted and asks nothing.
        var again = new ShellFixture(demo: false, store: store);
        again.Shell.IsWindowOnScreen = true;
        again.Shell.ShowPendingWhatsNew();
        Assert.Empty(again.Dialogs.Shown);
        Assert.False(again.Shell.TermsAcceptanceNeeded);

        var refusing = new ShellFixture(demo: false);
        // Refusal raises TermsDeclined once and leaves acceptance still needed.
        refusing.Dialogs.Answer = DialogResultKind.Cancel;
        var declined = 0;
        refusing.Shell.TermsDeclined += (_, _) => declined++;
        refusing.Shell.IsWindowOnScreen = true;
        refusing.Shell.ShowPendingWhatsNew();
        Assert.Equal(1, declined);
        Assert.Null(refusing.Shell.TermsAcceptance);
        Assert.True(refusing.Shell.TermsAcceptanceNeeded);
    }

    [Fact]
    public void The_data_folder_reaches_the_support_channels_behind_their_log()
    {
        var f = new ShellFixture(demo: false);
        f.Support.DataFolder = @"C:\Kullanıcı\Pusula";
        // The shell's folder text and its open command both reach the support fake through the
        // logged decorator.
        Assert.Equal(f.Support.DataFolder, f.Shell.DataFolderText);
        Assert.True(f.Shell.CanOpenDataFolder);
        f.Shell.OpenDataFolderCommand.Execute(null);
        Assert.Equal(1, f.Support.DataFolderOpened);
    }
}
