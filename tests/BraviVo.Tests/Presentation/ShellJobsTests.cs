/*
 * Drives the shell view model through ShellFixture as a user would: navigate, type into page
 * properties, run commands, and answer dialogs through the fake. Each test checks three traces,
 * namely the current page's type, the latest entry in the shell's Events (read at index 0), and
 * the titles and files the dialogs recorded. Most tests run in demo mode on the embedded catalog.
 * The ones that pass demo false share an InMemoryAppStore between fixtures to show what a later
 * shell reads back. The form calculator theory is fed from one table of typed inputs and expected
 * result lines.
 */
using BraviVo.Core;
using BraviVo.Core.InvoiceTemplates;
using BraviVo.Presentation;
using BraviVo.Presentation.Mvvm;
using BraviVo.Presentation.ViewModels;
using Xunit;

namespace BraviVo.Tests.Presentation;

public class ShellJobsTests
{
    [Fact]
    public void Home_scan_search_and_first_steps()
    {
        var f = new ShellFixture();
        var shell = f.Shell;
        var home = Assert.IsType<HomePageViewModel>(shell.CurrentPage);
        // The four first steps appear in this order, and the summary counts finished steps over
        // the total.
        Assert.Equal(["kontrol", "guncelleme", "yildiz", "kilavuz"], shell.FirstStepItems.Select(s => s.Id));
        Assert.Equal("0 / 4 tamamlandı", shell.FirstStepsSummary);

        // The scan step re-evaluates the demo scenario and never reaches the machine's scanner.
        shell.FirstStepItems[0].OpenCommand.Execute(null);
        Assert.Equal("diagnostic.demo_reevaluated", shell.Events[0].Code);
        Assert.StartsWith("DEMO · ", shell.Events[0].Text);

        home.SearchText = "e-fatura portal";
        // Exactly one search group must carry this title, and the portal must be among its items.
        var jobs = Assert.Single(home.SearchGroups, g => g.Title == "İşlemler");
        Assert.Contains(jobs.Items.OfType<PortalItemViewModel>(), t => t.Id == "gib-efatura");

        // The star step leads to the jobs, and starring one there completes it and fills Home.
        shell.OpenFirstStep("yildiz");
        var page = Assert.IsType<JobsPageViewModel>(shell.CurrentPage);
        // Sections are flattened to find the tile by id, and toggling its favorite is what
        // completes the star step.
        page.Sections.SelectMany(s => s.Items).First(i => i.Id == "gib-efatura").Favorite.ToggleCommand.Execute(null);
        Assert.True(shell.FirstStepItems.Single(s => s.Id == "yildiz").IsDone);
        Assert.Equal("1 / 4 tamamlandı", shell.FirstStepsSummary);
        // Home is fetched again after navigating so that its favorites reflect the toggle.
        home = f.Page<HomePageViewModel>("home");
        Assert.Equal("gib-efatura", Assert.IsType<PortalItemViewModel>(Assert.Single(home.Favorites)).Id);

        // Hiding the first-steps card turns on a help item instead.
        shell.HideFirstStepsCommand.Execute(null);
        Assert.False(shell.ShowFirstSteps);
        Assert.True(shell.ShowFirstStepsHelpItem);
    }

    [Fact]
    public async Task Jobs_show_readiness_repair_and_hand_over_to_the_official_login()
    {
        var f = new ShellFixture();
        var jobs = f.Page<JobsPageViewModel>("jobs");
        // ToDictionary throws on a repeated id, so together with the count check this proves each
        // catalog profile has exactly one tile.
        var tiles = jobs.Sections.SelectMany(s => s.Items).ToDictionary(i => i.Id);
        Assert.Equal(f.Shell.Catalog.Profiles.Count, tiles.Count);
        // The demo's first scenario is a broken shared driver: signing jobs need attention, the
        // user-code login does not sign and is ready.
        Assert.Equal((PortalState.Attention, "PREREQUISITE_FAILED"), (tiles["gib-efatura"].Assessment.State, tiles["gib-efatura"].Assessment.Code));
        Assert.Equal(PortalState.Ready, tiles["gib-earsiv-interaktif"].Assessment.State);

        // The command is awaited through ExecuteAsync so that the assertions below run after it
        // has finished.
        await ((AsyncRelayCommand)tiles["gib-efatura"].OpenCommand).ExecuteAsync();
        var detail = Assert.IsType<PortalDetailViewModel>(f.Shell.CurrentPage);
        Assert.Equal("Düzeltme planını incele", detail.PrimaryActionLabel);

        // With the default Confirm answer, the plan review is accepted, the demo portal becomes
        // ready, and the same button turns into the official-login action.
        detail.PrimaryAction.Execute(null);
        Assert.Equal("Düzeltme planını inceleyin", f.Dialogs.Shown[^1]);
        Assert.True(detail.Assessment.IsReady);
        Assert.Equal("Resmî girişi aç", detail.PrimaryActionLabel);

        // Demo mode shows the handoff and opens no page: the launcher is not reached.
        await ((AsyncRelayCommand)detail.PrimaryAction).ExecuteAsync();
        Assert.Equal("Resmî girişe devir", f.Dialogs.Shown[^1]);
        Assert.Equal("official_login.handoff_shown", f.Shell.Events[0].Code);
        Assert.Empty(f.Launcher.Opened);
    }

    [Fact]
    public async Task Outside_demo_the_official_page_opens_only_after_consent()
    {
        // With demo off, the launcher fake is actually reached.
        var f = new ShellFixture(demo: false);
        f.Shell.OpenPortal("public-edevlet");
        var detail = Assert.IsType<PortalDetailViewModel>(f.Shell.CurrentPage);
        var open = (AsyncRelayCommand)detail.OpenOfficialOnlyCommand;

        // Cancel first: the consent is refused and nothing opens. A second run with Confirm then
        // opens exactly one official URL.
        f.Dialogs.Answer = DialogResultKind.Cancel;
        await open.ExecuteAsync();
        Assert.Empty(f.Launcher.Opened);

        f.Dialogs.Answer = DialogResultKind.Confirm;
        await open.ExecuteAsync();
        Assert.Equal(["https://giris.turkiye.gov.tr/Giris/Elektronik-Imza"], f.Launcher.Opened);
        Assert.Equal("official_login.open_requested", f.Shell.Events[0].Code);
    }

    [Fact]
    public void Declined_repair_plan_changes_nothing()
    {
        // In this demo scenario the portal starts in Attention, so its primary action is the
        // repair plan that is declined here.
        var f = new ShellFixture();
        f.Shell.OpenPortal("public-edevlet");
        var detail = Assert.IsType<PortalDetailViewModel>(f.Shell.CurrentPage);
        f.Dialogs.Answer = DialogResultKind.Cancel;
        detail.PrimaryAction.Execute(null);
        Assert.Equal("consent.cancelled", f.Shell.Events[0].Code);
        // Declining leaves the assessment and the demo's repaired flag as they were.
        Assert.Equal(PortalState.Attention, f.Shell.Assess(detail.Profile).State);
        Assert.False(f.Shell.DemoRepaired);
    }

    [Fact]
    public void Certificate_register_add_edit_delete_and_reminder()
    {
        var f = new ShellFixture();
        var page = f.Page<CertificatesPageViewModel>("certificates");
        // The demo register opens straight on the list with four records; a non-demo register
        // starts on the consent intro instead.
        Assert.Equal(CertificatesMode.List, page.Mode);
        Assert.Equal(4, page.Rows.Count);

        page.AddCommand.Execute(null);
        page.FirmText = "YENİ BÜRO LTD. ŞTİ.";
        // Dates are typed as day.month.year, as the later check of "15.04.2027" against 15 April
        // 2027 shows.
        page.UntilText = "01.03.2027";
        page.SaveCommand.Execute(null);
        Assert.Equal(CertificatesMode.List, page.Mode);
        var row = Assert.Single(page.Rows, r => r.FirmName == "YENİ BÜRO LTD. ŞTİ.");
        Assert.Equal("certificates.record_added", f.Shell.Events[0].Code);

        // Editing an existing row changes its date without adding a record: four demo records plus
        // the new one make five.
        row.EditCommand.Execute(null);
        Assert.True(page.IsEditor);
        page.UntilText = "15.04.2027";
        page.SaveCommand.Execute(null);
        Assert.Equal(new DateOnly(2027, 4, 15), f.Shell.CertificateRecords.Single(r => r.FirmName == "YENİ BÜRO LTD. ŞTİ.").ValidUntil);
        Assert.Equal(5, f.Shell.CertificateRecords.Count);

        // The delete asks first, and the default Confirm answer lets it go through.
        page.Rows.Single(r => r.FirmName == "YENİ BÜRO LTD. ŞTİ.").DeleteCommand.Execute(null);
        Assert.Equal("Kayıt silinsin mi?", f.Dialogs.Shown[^1]);
        Assert.Equal(4, page.Rows.Count);
        Assert.Equal("certificates.record_deleted", f.Shell.Events[0].Code);

        // The daily reminder: the demo register holds one expired and two nearing records.
        string? raised = null;
        f.Shell.CertificateNoticeRaised += (_, text) => raised = text;
        // The returned notice and the text raised through the event are the same string.
        var notice = f.Shell.RunCertificateCheck(atStart: true);
        Assert.Contains("süresi doldu", notice);
        Assert.Equal(notice, raised);
        Assert.Equal("certificates.notified", f.Shell.Events[0].Code);
        // The same day is not checked twice, and a notice once given is not repeated at start.
        Assert.Null(f.Shell.RunCertificateCheck(atStart: false));
        Assert.Null(f.Shell.RunCertificateCheck(atStart: true));
    }

    [Fact]
    public void Certificate_editor_reports_its_mistakes_and_saves_nothing()
    {
        var f = new ShellFixture();
        var page = f.Page<CertificatesPageViewModel>("certificates");
        page.AddCommand.Execute(null);
        page.VknText = "123";
        // The firm name is left empty, the tax number is too short, and 31 February does not
        // exist; all three errors show at once and no record is added.
        page.UntilText = "31.02.2027";
        page.SaveCommand.Execute(null);
        Assert.Equal("Firma adını yazın.", page.FirmError);
        Assert.NotNull(page.VknError);
        Assert.NotNull(page.UntilError);
        Assert.True(page.IsEditor);
        Assert.Equal(4, f.Shell.CertificateRecords.Count);

        // Leaving a filled form asks first; "stay" keeps the editor.
        page.FirmText = "TASLAK";
        // Cancel here means "stay", so navigation is refused and the editor remains the current
        // page.
        f.Dialogs.Answer = DialogResultKind.Cancel;
        f.Shell.Navigate("home");
        Assert.Same(page, f.Shell.CurrentPage);
        Assert.Equal("Kaydetmeden çıkılsın mı?", f.Dialogs.Shown[^1]);
    }

    /// <summary>
    /// Each row gives the calculator key, its inputs as key=value, the label of the line to check,
    /// and its expected text. Worked examples: KDV on 10 000 at 20% gives 2.000,00, and stamp duty
    /// at 9.48 per thousand gives 10 000 × 0.00948 = 94,80. Amounts are written with a dot for
    /// thousands and a comma for decimals.
    /// </summary>
    public static TheoryData<string, string[], string, string> Forms => new()
    {
        { "kdv", ["tutar=10000"], "Hesaplanan KDV (%20)", "2.000,00 ₺" },
        { "smm", ["tutar=10000"], "Net ücret", "8.000,00 ₺" },
        { "mustahsil", ["tutar=10000"], "Çiftçiye ödenecek", "9.600,00 ₺" },
        { "kira", ["tutar=10000"], "Kiraya verene ödenecek net kira", "8.000,00 ₺" },
        { "damga", ["tutar=10000"], "Damga vergisi (binde 9,48)", "94,80 ₺" },
        { "pos", ["tutar=10000", "oran=2,49"], "Hesaba geçen", "9.738,55 ₺" },
        { "kidem", ["giris=01.02.2015", "cikis=01.02.2025", "ucret=50000"], "Toplam net", "541.764,93 ₺" },
        { "izin", ["giris=01.02.2015", "tarih=01.03.2025"], "Yıllık ücretli izin (10. hizmet yılı için)", "20 gün" },
        { "gecikme", ["tutar=10000", "vade=01.01.2025", "odeme=01.03.2025"], "Gecikme zammı", "900,00 ₺" },
        { "ceza", ["tur=352-2", "grup=ikinci-sinif"], "İkinci derece usulsüzlük cezası", "2.800,00 ₺" },
        { "sure", ["tarih=01.10.2025"], "Kurala göre son gün", "08.10.2025 Çarşamba" },
        { "zorunluluk", ["hasilat2024=5000000", "hasilat2025=5000000"], "e-Fatura", "Zorunlu · başlangıç 01.07.2025" },
    };

    [Theory]
    [MemberData(nameof(Forms))]
    public void Each_form_calculator_computes_what_is_typed_and_exports_it(string key, string[] typed, string label, string text)
    {
        var f = new ShellFixture();
        f.Shell.OpenCalculator(key);
        var page = Assert.IsType<FormCalculatorViewModel>(f.Shell.CurrentPage);
        // Each typed entry is split at its first '=', so "oran=2,49" becomes the key "oran" and
        // the value "2,49".
        foreach (var (input, value) in typed.Select(t => (t[..t.IndexOf('=')], t[(t.IndexOf('=') + 1)..])))
        {
            // Single throws if the key names no input, so a renamed input fails the test; inputs
            // of other kinds are left untouched.
            switch (page.Inputs.Single(i => i.Key == input))
            {
                case AmountInputViewModel a: a.Field.Text = value; break;
                case DateInputViewModel d: d.Field.Text = value; break;
                // Choice inputs are selected by option key, such as "352-2".
                case ChoiceInputViewModel c: c.Selected = c.Options.Single(o => o.Key == value); break;
            }
        }
        // Non-breaking spaces in the page's text are turned into plain ones, so the expected texts
        // in the table can use ordinary spaces.
        Assert.Equal(text, page.Lines.First(l => l.Label == label).Text.Replace('\u00A0', ' '));

        page.ExportCommand.Execute(null);
        var (name, bytes) = Assert.Single(f.Dialogs.Saved);
        Assert.EndsWith(".xlsx", name);
        // An .xlsx file is a ZIP archive, whose data begins with the bytes "PK".
        Assert.Equal("PK"u8.ToArray(), bytes[..2]);
    }

    [Fact]
    public void Payroll_fills_the_year_from_one_month_and_reports_an_unreadable_month()
    {
        var f = new ShellFixture();
        f.Shell.OpenCalculator("ucret");
        var page = Assert.IsType<PayrollCalculatorViewModel>(f.Shell.CurrentPage);
        page.Rows[0].Gross.Text = "50000";
        // January's gross carries into the untouched months: 12 × 50 000 × %14 employee SGK.
        Assert.Equal("84.000,00", page.Totals.EmployeeSgk);
        // Row index 3 is the fourth month, which is why the warning names April.
        page.Rows[3].Gross.Text = "elli bin";
        Assert.StartsWith("Nisan: tutar okunamadı", Assert.Single(page.Warnings));
    }

    [Fact]
    public void An_empty_field_is_reported_and_typed_amounts_are_not_dropped_unasked()
    {
        var f = new ShellFixture();
        f.Shell.OpenCalculator("pos");
        var page = Assert.IsType<FormCalculatorViewModel>(f.Shell.CurrentPage);
        ((AmountInputViewModel)page.Inputs.Single(i => i.Key == "tutar")).Field.Text = "10000";
        Assert.False(page.HasLines);
        Assert.Equal("Komisyon oranını yüzde olarak yazın (örneğin 2,49).", Assert.Single(page.Warnings));
        page.ExportCommand.Execute(null);
        Assert.Empty(f.Dialogs.Saved);

        // Typed amounts count as unsaved input, so leaving asks first, and Cancel keeps the page.
        f.Dialogs.Answer = DialogResultKind.Cancel;
        f.Shell.Navigate("home");
        Assert.Same(page, f.Shell.CurrentPage);
        Assert.Equal("Tutarlar silinsin mi?", f.Dialogs.Shown[^1]);
    }

    [Fact]
    public async Task Invoice_template_design_test_save_and_reopen()
    {
        var f = new ShellFixture();
        // A zero delay and a throwaway folder keep preview refreshes immediate and saved templates
        // isolated; the folder is deleted in the finally block even when an assertion fails.
        f.Shell.TemplateRefreshDelay = TimeSpan.Zero;
        var root = Directory.CreateTempSubdirectory("bravivo-sablon-").FullName;
        f.Shell.TemplateStore = new TemplateStore(root);
        try
        {
            var page = f.Page<InvoiceTemplatesPageViewModel>("templates");
            // Pending is awaited after each change, before errors or the preview are read.
            await page.Pending;
            // A new design without a name is checked and previewed, but can't be saved.
            Assert.True(page.HasErrors);
            Assert.False(page.CanSave);
            Assert.NotEmpty(page.PreviewHtml);

            page.Name = "Büro şablonu";
            page.AccentColor = "#2255AA";
            await page.Pending;
            Assert.False(page.HasErrors);
            Assert.Null(page.PreviewError);
            Assert.Contains("#2255AA", page.PreviewHtml, StringComparison.OrdinalIgnoreCase);

            await page.SaveCommand.ExecuteAsync();
            Assert.Equal("template.saved", f.Shell.Events[0].Code);
            // Saved templates may sit in subfolders, hence the recursive search.
            Assert.NotEmpty(Directory.GetFiles(page.SavedFolder, "*.xslt", SearchOption.AllDirectories));

            // Coming back to the page reopens the newest saved template as it was designed.
            f.Shell.Navigate("home");
            var reopened = f.Page<InvoiceTemplatesPageViewModel>("templates");
            await reopened.Pending;
            Assert.Equal("Büro şablonu", reopened.Name);
            Assert.Equal("#2255AA", reopened.AccentColor, ignoreCase: true);
            Assert.False(reopened.HasUnsavedForm);
            Assert.Null(reopened.OpenWarning);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void History_clears_only_when_confirmed_and_theme_is_kept_in_the_store()
    {
        var f = new ShellFixture();
        // In demo mode the scan only re-evaluates the scenario, which puts its event at the top of
        // the history.
        f.Shell.ScanCommand.Execute(null);
        var history = f.Page<HistoryPageViewModel>("history");
        Assert.Equal("diagnostic.demo_reevaluated", history.Events[0].Code);

        // The first clear is refused and keeps the events; the second is confirmed and empties
        // both the shell and the page.
        f.Dialogs.Answer = DialogResultKind.Cancel;
        history.ClearCommand.Execute(null);
        Assert.NotEmpty(f.Shell.Events);
        f.Dialogs.Answer = DialogResultKind.Confirm;
        history.ClearCommand.Execute(null);
        Assert.Equal("Demo geçmişi silinsin mi?", f.Dialogs.Shown[^1]);
        Assert.Empty(f.Shell.Events);
        Assert.True(history.IsEmpty);

        var settings = f.Page<SettingsPageViewModel>("settings");
        // The theme set on the settings page is still there after leaving and returning.
        settings.Theme = AppTheme.Dark;
        f.Shell.Navigate("home");
        Assert.Equal(AppTheme.Dark, f.Page<SettingsPageViewModel>("settings").Theme);
    }

    [Fact]
    public void Outside_demo_history_and_settings_persist_and_demo_never_reads_them()
    {
        // One store is shared by three shells: two non-demo shells write and read it, then a demo
        // shell shows it ignores what is stored.
        var store = new InMemoryAppStore("store.memory");
        var first = new ShellFixture(demo: false, store: store).Shell;
        first.Theme = AppTheme.Light;
        first.ToggleFavorite(ShellViewModel.CalculatorFavoriteKey("kdv"));
        first.AddEvent("settings.test", "Görünüm değişti.", EventKind.Settings);

        var again = new ShellFixture(demo: false, store: store).Shell;
        Assert.Equal(AppTheme.Light, again.Theme);
        // A calculator favorite is stored under the key CalculatorFavoriteKey builds, "hesap:kdv"
        // for "kdv".
        Assert.Equal(["hesap:kdv"], again.Favorites);
        Assert.Equal("settings.test", again.Events[0].Code);

        var demo = new ShellFixture(demo: true, store: store).Shell;
        // The demo shell on the same store sees only defaults: the system theme, no events and no
        // favorites.
        Assert.Equal(AppTheme.System, demo.Theme);
        Assert.Empty(demo.Events);
        Assert.Empty(demo.Favorites);
    }

    [Fact]
    public void Update_choice_is_stored_so_it_counts_and_completes_its_first_step()
    {
        var store = new InMemoryAppStore("store.memory");
        // An updater must be given for the update consent banner to show; granting stores the
        // choice and completes the "guncelleme" step.
        var shell = new ShellFixture(demo: false, store: store, updater: new UpToDateUpdater()).Shell;
        Assert.True(shell.ShowUpdateConsent);
        shell.GrantUpdateConsentCommand.Execute(null);
        Assert.False(shell.ShowUpdateConsent);
        Assert.True(shell.FirstStepItems.Single(s => s.Id == "guncelleme").IsDone);
        Assert.Equal(true, store.LoadSettings().CurrentUpdateConsent);
    }
}
