/*
 * Carries a one-shot "report a problem" request from the migration failure dialog to the moment
 * the main window opens, or runs the problem-report flow at once when no main window will open.
 * Request and Take share one integer flag through atomic exchanges, so a request is consumed at
 * most once. OpenPending consumes the flag, shows the window and then executes the shell's report
 * command. OpenWithoutMainWindow builds a minimal shell view model whose scanner and launcher
 * throw if they are ever used.
 */
using BraviVo.Desktop.Services;
using BraviVo.Presentation;
using BraviVo.Presentation.ViewModels;

namespace BraviVo.Desktop.Migration;

/// <summary>
/// "Sorun bildir" isteğini ana pencere açılana kadar bekletir ya da sorun
/// bildirimi akışını ana pencere açılmadan çalıştırır.
/// </summary>
internal static class MigrationReport
{
    /// <summary>
    /// 1 means a request is waiting and 0 means none. The flag is only touched through Interlocked,
    /// so Request and Take may run on different threads.
    /// </summary>
    private static int _pending;

    public static void Request() => Interlocked.Exchange(ref _pending, 1);

    /// <summary>
    /// Exchange returns the old value and leaves 0. If two callers race for one request, only one
    /// of them sees true.
    /// </summary>
    public static bool Take() => Interlocked.Exchange(ref _pending, 0) == 1;

    public static bool OpenPending(ShellViewModel shell, Action showWindow)
    {
        if (!Take())
        {
            return false;
        }

        // The window is shown before the command check. If the command cannot execute, the request
        // is still consumed and the window is still shown, but false is returned.
        showWindow();

        if (!shell.ReportProblemCommand.CanExecute(null))
        {
            return false;
        }

        shell.ReportProblemCommand.Execute(null);
        return true;
    }

    /// <summary>
    /// Ana pencere açılmadan paylaşılan sorun bildirimi akışını çalıştırır;
    /// yalnız bu akışın gerektirdiği nesneler kurulur.
    /// </summary>
    public static void OpenWithoutMainWindow(bool legacyIdentity)
    {
        try
        {
            if (legacyIdentity)
            {
                // This switch happens before the log and shell are created, so anything they read
                // from the app identity afterwards sees the legacy one.
                BraviVo.Core.AppIdentity.UseLegacyIdentity();
            }

            var log = new BraviVo.Windows.FileDiagnosticLog(
                BraviVo.Windows.FileDiagnosticLog.DefaultDirectory);

            var shell = new ShellViewModel(
                CatalogData.LoadEmbedded(),
                new NoScan(), new NoLauncher(), new WpfDialogs(), new SystemClock(),
                false,
                log: log,
                support: new LoggedSupportChannels(
                    new BraviVo.Desktop.Services.WindowsSupportChannels(Texts.AppVersion), log));

            // Any exception from building or running the flow is swallowed, so a failing report
            // never stops startup.
            shell.ReportProblem(null, automatic: false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The scanner and launcher stubs exist only to satisfy the ShellViewModel constructor, and
    /// they throw NotSupportedException if the report flow ever calls them.
    /// </summary>
    private sealed class NoScan : IInventoryScanner
    {
        public Task<BraviVo.Core.InventorySnapshot> ScanAsync(CancellationToken cancellationToken)
            => throw new NotSupportedException();
    }

    private sealed class NoLauncher : IPortalLauncher
    {
        public void Open(string allowlistedUrl) => throw new NotSupportedException();
        public bool OpenIn(string browser, string allowlistedUrl) => throw new NotSupportedException();
    }
}
