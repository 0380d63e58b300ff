/*
 * Builds one ShellViewModel per test, wired as the demo app wires it, and hands the test the fakes
 * it was built on so the test can script answers and read back every side effect. Dialogs,
 * launcher and support fakes are created first and then wrapped in Logged* decorators over the
 * null diagnostic log, so the decorator path runs but nothing is written anywhere. A test can
 * switch demo off, share one store between several fixtures to check what a later shell reads
 * back, or pass an updater. Page<T> is the usual way a test moves between pages and gets the typed
 * page back.
 */
using BraviVo.Core;
using BraviVo.Presentation;
using BraviVo.Presentation.ViewModels;
using Xunit;

namespace BraviVo.Tests.Presentation;

/// <summary>
/// The shell as App.xaml.cs builds it with --demo: embedded catalog, in-memory store, no register,
/// updater, installer, helper service, startup registration or desktop apps, the Logged*
/// decorators around each service. The dialogs are the test's; the Windows-only scanner, browser
/// launcher and support channels are small recording fakes of their 011 interfaces.
/// </summary>
internal sealed class ShellFixture
{
    /// <summary>
    /// These instances are the ones passed into the decorators below, so assertions on them see
    /// exactly what the shell sent through them.
    /// </summary>
    public TestDialogs Dialogs { get; } = new();
    public RecordingLauncher Launcher { get; } = new();
    public RecordingSupport Support { get; } = new();
    public ShellViewModel Shell { get; }

    /// <summary>
    /// Each fixture gets a fresh in-memory store unless one is passed, and the updater is wrapped
    /// only when given, otherwise the shell gets null.
    /// </summary>
    public ShellFixture(bool demo = true, IAppStore? store = null, IAppUpdater? updater = null)
    {
        // The one null log is shared by the shell and every decorator.
        IDiagnosticLog log = NullDiagnosticLog.Instance;
        // Arguments are positional, so their order must match the constructor's parameter list;
        // the nulls and the false fill the slots of the services this shell goes without.
        Shell = new ShellViewModel(
            CatalogData.LoadEmbedded(),
            new LoggedScanner(new NoScanner(), log),
            new LoggedLauncher(Launcher, log),
            new LoggedDialogs(Dialogs, log),
            new SystemClock(),
            demo,
            default(TimeSpan?),
            store ?? new InMemoryAppStore("store.memory"),
            null, updater is null ? null : new LoggedUpdater(updater, log), null,
            log,
            new LoggedSupportChannels(Support, log),
            null, null, null,
            false,
            null);
    }

    /// <summary>
    /// IsType checks the exact type, so the test fails if navigation was refused, for example by an
    /// unsaved-form prompt answered Cancel, or if it landed on another page.
    /// </summary>
    public T Page<T>(string key) where T : PageViewModel
    {
        Shell.Navigate(key);
        return Assert.IsType<T>(Shell.CurrentPage);
    }
}

/// <summary>The UI dialogs: every question gets <see cref="Answer"/>; what was shown is kept in order.</summary>
internal sealed class TestDialogs : IUserDialogs
{
    /// <summary>
    /// This is read at each question, so a test can change it between calls; Confirm by default
    /// means only refusals need setting.
    /// </summary>
    public DialogResultKind Answer { get; set; } = DialogResultKind.Confirm;
    /// <summary>
    /// Only titles are kept, and tests usually read the latest one with [^1].
    /// </summary>
    public List<string> Shown { get; } = [];
    public List<(string Name, byte[] Content)> Saved { get; } = [];
    /// <summary>
    /// It is returned as is to every OpenFile call, whatever the title or filter.
    /// </summary>
    public (string Name, byte[] Content)? File { get; set; }
    public string? Password { get; set; }
    public ProblemReportAnswer? Report { get; set; }

    /// <summary>
    /// Questions record and answer, while Inform only records, so both kinds show up in Shown.
    /// </summary>
    private DialogResultKind Ask(string title) { Shown.Add(title); return Answer; }
    public DialogResultKind Confirm(string title, string message, string confirmText) => Ask(title);
    public void Inform(string title, string message) => Shown.Add(title);
    public DialogResultKind Preview(string title, string message, string content, string confirmText) => Ask(title);
    /// <summary>
    /// Always reports success, and spreadsheets and backups land in the same Saved list, so a test
    /// tells saves apart only by order or name.
    /// </summary>
    public bool SaveFile(string suggestedFileName, byte[] content) { Saved.Add((suggestedFileName, content)); return true; }
    public bool SaveSpreadsheet(string suggestedFileName, byte[] content) => SaveFile(suggestedFileName, content);
    public DialogResultKind ReviewPlan(PlanReview review) => Ask(review.Title);
    public (string Name, byte[] Content)? OpenFile(string title, string filter) => File;
    public string? AskPassword(string title, string message, bool confirm) => Password;
    public bool SaveBackup(string suggestedFileName, byte[] content) => SaveFile(suggestedFileName, content);
    public ProblemReportAnswer? ReportProblem(ProblemReportRequest request) => Report;
    /// <summary>
    /// The two fixed titles are what tests compare against to tell an acceptance prompt from a
    /// plain display of the terms.
    /// </summary>
    public DialogResultKind ShowTerms(bool acceptance) => Ask(acceptance ? "Kullanım koşulları (kabul)" : "Kullanım koşulları");
}

/// <summary>Stands in for the Windows scanner; demo mode must never reach it.</summary>
internal sealed class NoScanner : IInventoryScanner
{
    /// <summary>
    /// Throwing makes any scan that reaches the scanner fail the test loudly instead of returning
    /// data.
    /// </summary>
    public Task<InventorySnapshot> ScanAsync(CancellationToken cancellationToken) =>
        throw new InvalidOperationException("demo mode scanned the machine");
}

internal sealed class RecordingLauncher : IPortalLauncher
{
    public List<string> Opened { get; } = [];
    /// <summary>
    /// The browser argument is ignored, and both methods record only the URL; OpenIn always reports
    /// success.
    /// </summary>
    public void Open(string allowlistedUrl) => Opened.Add(allowlistedUrl);
    public bool OpenIn(string browser, string allowlistedUrl) { Opened.Add(allowlistedUrl); return true; }
}

internal sealed class RecordingSupport : ISupportChannels
{
    public List<string> Opened { get; } = [];
    public List<string> Copied { get; } = [];
    public List<(string Name, byte[] Content)> Reports { get; } = [];
    public void Open(string contactUri) => Opened.Add(contactUri);
    public bool Copy(string text) { Copied.Add(text); return true; }
    /// <summary>
    /// The file name is returned as the saved location.
    /// </summary>
    public string SaveReport(string fileName, byte[] content) { Reports.Add((fileName, content)); return fileName; }
    public string? DataFolder { get; set; }
    /// <summary>
    /// Counts calls only; only OpenDataFolder changes it.
    /// </summary>
    public int DataFolderOpened { get; private set; }
    public bool OpenDataFolder() { DataFolderOpened++; return true; }
}

/// <summary>Stands in for the Windows updater (real mode only): every check finds this version current.</summary>
internal sealed class UpToDateUpdater : IAppUpdater
{
    /// <summary>
    /// Only the check is usable; PrepareAsync and Apply throw, so a test using this updater must
    /// never get as far as staging an update.
    /// </summary>
    public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken) => Task.FromResult(new UpdateCheckResult("UP_TO_DATE", null));
    public Task<UpdateStageResult> PrepareAsync(ReleaseOffer offer, IProgress<double>? progress, CancellationToken cancellationToken) => throw new NotSupportedException();
    public string Apply(UpdateStageResult staged) => throw new NotSupportedException();
    public UpdateOutcome TakeLastOutcome() => new("NONE", null);
}
