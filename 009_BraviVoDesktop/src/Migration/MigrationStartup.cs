/*
 * Decides at process start whether the app continues under the new identity, continues under the
 * legacy identity, or exits, based on the migration engine's plan and run result. Run creates the
 * engine and a plan, then either continues, asks the user in the migration window, or runs the
 * migration directly. Map turns a run result into a MigrationStartupOutcome and shows failure
 * dialogs on the way, while AfterUnexpected re-reads the persisted migration state after an
 * exception. No main window exists yet, so every engine call runs on a thread-pool task and Pump
 * keeps the WPF dispatcher processing messages until it finishes. Proceed shows the welcome and
 * notices, then starts finalization and backup cleanup in the background.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using BraviVo.Migration;
using BraviVo.Presentation.ViewModels;
using BraviVo.Persistence;
using BraviVo.Presentation;

namespace BraviVo.Desktop.Migration;

/// <summary>
/// Açılışın başındaki SelsaNo göçünü yürütür. Ana pencere henüz açılmadığı
/// için motor işleri görev olarak çalıştırılır ve dağıtıcı çerçevesiyle beklenir.
/// </summary>
internal static class MigrationStartup
{
    /// <summary>Beklenmedik hatayla biten çalıştırmanın sonuç kodu.</summary>
    public const string UnexpectedCode = "GOC_UNEXPECTED_STARTUP";

    public static MigrationStartupOutcome Run(string[] args)
    {
        MigrationEngine engine;
        MigrationPlan plan;
        try
        {
            // When this process does not use the new data folder and instance lock, no migration
            // logic applies and startup continues normally.
            if (!AppUsesNewIdentity(AppMigrationIdentities.Instance))
            {
                return new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: false);
            }

            engine = MigrationEngine.ForCurrentProcess(AppContext.BaseDirectory, Texts.AppVersion, args);
            // Plan runs on the thread pool, and Pump waits for it while the dispatcher keeps
            // running.
            plan = Pump(Task.Run(engine.Plan));
        }
        catch (Exception)
        {
            // göç denetimi hesaplanamadı: eski klasörden çalışılıyorsa eski kimlikle sürülür
            if (SafeRunsFromLegacyFolder())
            {
                return new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: true);
            }

            // Otherwise the process exits only when setup data is waiting. Both probes swallow
            // their own exceptions and return false, so this catch cannot throw again.
            return new MigrationStartupOutcome(Exit: SafeSetupDataWaiting(), UseLegacyIdentity: false);
        }

        // A "--tray" argument anywhere, matched case-insensitively, marks a hidden start, which
        // suppresses the welcome and the notice dialogs.
        var hidden = args.Any(a => string.Equals(a, "--tray", StringComparison.OrdinalIgnoreCase));

        try
        {
            switch (plan.Action)
            {
                case MigrationAction.None:
                    // With no mode and nothing to do, startup continues without Proceed, so no
                    // finalization or backup cleanup is started.
                    return plan.Mode == MigrationMode.None
                        ? new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: false)
                        : Proceed(engine, hidden);

                case MigrationAction.Legacy:
                    return new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: true);

                case MigrationAction.Ask:
                    // The window is forced to the light theme regardless of the system setting. A
                    // null result from AskAndRun is the postpone choice, and any other result is
                    // the run result passed to Map.
                    ThemeManager.Apply(AppTheme.Light, systemDark: null);
                    var asked = MigrationWindow.AskAndRun(engine.RunAsync);
                    if (asked is null)
                    {
                        // "Daha Sonra": bu sürüm eskiden çalışır
                        Pump(Task.Run(async () =>
                        {
                            // The postponement is awaited through Pump before deciding between the
                            // legacy identity and the old program, so it is recorded before either
                            // path runs.
                            await engine.PostponeAsync(default);
                            // The dummy true is needed because Pump only accepts a Task<T>.
                            return true;
                        }));
                        // Bridge keeps running under the legacy identity. Other modes hand off
                        // to the old program and exit.
                        return plan.Mode == MigrationMode.Bridge
                            ? new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: true)
                            : StartOld(engine);
                    }

                    return Map(engine, plan.Mode, asked, hidden);

                default:
                    // Every other action runs the migration without asking and maps its result the
                    // same way the Ask path does.
                    var result = Pump(Task.Run(() => engine.RunAsync(default)));
                    return Map(engine, plan.Mode, result, hidden);
            }
        }
        catch (Exception)
        {
            // Any exception here, including one thrown from a dialog, falls back to a decision
            // based on the re-read state.
            return AfterUnexpected(engine, plan.Mode, hidden);
        }
    }

    private static MigrationStartupOutcome Map(
        MigrationEngine engine, MigrationMode mode, MigrationRunResult result, bool hidden)
    {
        // The unexpected-error code is handled first, so the persisted state, not the reported
        // outcome, decides how startup continues.
        if (result.Code == UnexpectedCode)
        {
            return AfterUnexpected(engine, mode, hidden);
        }

        if (result.Failed)
        {
            if (!result.OldMissing)
            {
                // continuesToMainWindow decides whether a chosen report is parked in
                // MigrationReport for the main window or runs immediately. The legacy identity is
                // used for that report only when the old program was started.
                ShowFailed(
                    continuesToMainWindow: result.Outcome is MigrationOutcome.Continue or MigrationOutcome.ContinueLegacy,
                    legacyIdentity: result.Outcome == MigrationOutcome.ExitStartedOld);
            }
            else
            {
                // When the old program is missing, a shorter dialog without details is shown, and
                // a report always runs without a main window.
                ShowFailedNoOldProgram();
            }
        }

        // Because && short-circuits, TakeNewExeUnavailableNotice is called only for
        // ContinueFromOldFolder on a visible start.
        if (result.Outcome == MigrationOutcome.ContinueFromOldFolder && !hidden
            && Pump(Task.Run(engine.TakeNewExeUnavailableNotice)))
        {
            ConfirmDialog.ShowStandalone(
                "SelsaNo",
                "SelsaNo yeni klasöründe açılamadı; bu sefer eski klasörden çalışıyor. " +
                "Verileriniz yeni konuma taşındı, hiçbir şey silinmedi. Uygulamayı kurulum " +
                "dosyasından yeniden kurarsanız her şey yeni konumdan açılır.",
                DialogKind.Notice);
        }

        // Only Continue goes through Proceed for the welcome, finalization and cleanup. Any
        // outcome not listed, such as ExitStartedOld, makes the process exit.
        return result.Outcome switch
        {
            MigrationOutcome.Continue => Proceed(engine, hidden),
            MigrationOutcome.ContinueLegacy => new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: true),
            MigrationOutcome.ContinueFromOldFolder => new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: false),
            _ => new MigrationStartupOutcome(Exit: true, UseLegacyIdentity: false)
        };
    }

    /// <summary>
    /// Beklenmedik hatadan sonra göç durumu yeniden okunur ve açılışın nasıl
    /// süreceğine bu duruma göre karar verilir.
    /// </summary>
    private static MigrationStartupOutcome AfterUnexpected(
        MigrationEngine engine, MigrationMode mode, bool hidden)
    {
        // state stays null if reading it fails, and that makes committedNow false.
        MigrationState? state = null;
        try
        {
            state = Pump(Task.Run(() => engine.State));
        }
        catch (Exception)
        {
        }

        // Example: IsCommitted false with Step Completed gives committedNow true, while
        // IsCommitted false with any other step gives false.
        var committedNow = state is not null && (state.IsCommitted || state.Step == MigrationStep.Completed);

        if (mode == MigrationMode.Bridge)
        {
            // In Bridge mode a committed migration exits; otherwise this process keeps running
            // under the legacy identity.
            return committedNow
                ? new MigrationStartupOutcome(Exit: true, UseLegacyIdentity: false)
                : new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: true);
        }

        // Setup continues in the new app only when IsCommitted is set. If the step is
        // Completed without the flag, the process exits. Otherwise the old program is started.
        if (mode == MigrationMode.Setup)
        {
            return state?.IsCommitted == true
                ? Proceed(engine, hidden)
                : committedNow
                    ? new MigrationStartupOutcome(Exit: true, UseLegacyIdentity: false)
                    : StartOld(engine);
        }

        // Every other mode continues under the new identity without Proceed, so no finalization or
        // cleanup is started.
        return new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: false);
    }

    private static MigrationStartupOutcome StartOld(MigrationEngine engine)
    {
        try
        {
            // The old program is started with the GOC_POSTPONED code. A failure to start it is
            // ignored, because this process exits either way.
            Pump(Task.Run(() => engine.StartOld("GOC_POSTPONED")));
        }
        catch (Exception)
        {
        }

        return new MigrationStartupOutcome(Exit: true, UseLegacyIdentity: false);
    }

    private const string FailedTitle = "Taşıma tamamlanamadı";

    private const string FailedMessage =
        "SelsaNo'ya taşıma bu seferlik tamamlanamadı. Verileriniz güvende: " +
        "eski uygulamanız ve verileriniz olduğu gibi duruyor, hiçbir şey " +
        "silinmedi. Uygulama eskisi gibi çalışmaya devam eder ve taşıma daha " +
        "sonra yeniden denenir. Sorun sürerse \u201cSorun bildir\u201d ile bize " +
        "haber verebilirsiniz.";

    private static void ShowFailed(bool continuesToMainWindow, bool legacyIdentity)
    {
        // Only a true result from the dialog leads to a problem report. With the extra buttons
        // given here, any other result returns without reporting.
        if (!ConfirmDialog.ShowStandalone(FailedTitle, FailedMessage,
            DialogKind.Error,
            "Ne oldu: Taşıma sırasında bir adım tamamlanamadı ya da yeni klasördeki verilerin " +
            "eskisiyle aynı olduğu doğrulanamadı. Bu durumda taşıma geri alınır.\n" +
            "Verileriniz: Taşıma, eski veri klasörünüzden yalnız okur; hiçbir şeyi silmez ve " +
            "değiştirmez. Doğrulanmadan hiçbir şey kaldırılmaz.\n" +
            "Sorun bildir: Düğme, Sorun bildirimi penceresini açar. Bildirim dosyasını siz " +
            "gönderirsiniz; SelsaNo hiçbir şeyi kendiliğinden göndermez (Sorun bildirimi " +
            "aydınlatma metni).\n" +
            "Yardım: Sorularınız için destek@yazilim.example adresine yazabilir ya da " +
            "0 (555) 000 00 00 numaralı telefonu arayabilirsiniz.",
            "Ayrıntılar", "Tamam", "Sorun bildir"))
        {
            return;
        }

        if (continuesToMainWindow)
        {
            // The main window will open later in this process, so the report is only queued and is
            // run by MigrationReport.OpenPending.
            MigrationReport.Request();
        }
        else
        {
            // No main window will open, so the report flow runs now, under the legacy identity
            // when the old program was started.
            MigrationReport.OpenWithoutMainWindow(legacyIdentity);
        }
    }

    private static void ShowFailedNoOldProgram()
    {
        if (ConfirmDialog.ShowStandalone(FailedTitle,
            "SelsaNo'ya taşıma bu seferlik tamamlanamadı. Verileriniz silinmedi; " +
            "eski klasörünüzde duruyor. SelsaNo'yı yeniden açtığınızda taşıma " +
            "yeniden denenir. Sorun sürerse \"Sorun bildir\" ile bize haber verebilirsiniz.",
            DialogKind.Error, null, null, "Tamam", "Sorun bildir"))
        {
            // Without an old program this process does not continue to a main window, so the
            // report always runs immediately under the new identity.
            MigrationReport.OpenWithoutMainWindow(legacyIdentity: false);
        }
    }

    private static MigrationStartupOutcome Proceed(MigrationEngine engine, bool hidden)
    {
        // Welcome and uninstall notice sit in separate try blocks, so a failure in the first does
        // not skip the second. Only IO, access and invalid-operation exceptions are swallowed;
        // others reach the caller.
        try
        {
            // karşılama ana kabuktan önce gösterilir
            if (!hidden && Pump(Task.Run(engine.TakeWelcome)))
            {
                ThemeManager.Apply(AppTheme.Light, systemDark: null);
                // The release notes dialog follows only when ShowWelcome returns true.
                if (MigrationWindow.ShowWelcome())
                {
                    new ReleaseNotesDialog(
                        "Bu sürümde neler var",
                        UpdateTexts.WhatsNewLead(Texts.AppVersion),
                        ReleaseNotes.Current.ForDesktop())
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        ShowInTaskbar = true
                    }.ShowDialog();
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
        }

        try
        {
            // This shows the uninstall notice synchronously if it is already available before the
            // main window opens.
            if (!hidden && Pump(Task.Run(engine.TakeOldUninstallNotice)))
            {
                ThemeManager.Apply(AppTheme.Light, systemDark: null);
                ConfirmDialog.ShowStandalone(
                    "SelsaNo",
                    "Eski e-Dönüşüm Asistanı bilgisayarınızda kaldı: kurulduğu klasörde " +
                    "başka dosyalarınız da olduğundan kendiliğinden kaldırılmadı. İsterseniz " +
                    "Windows Ayarlar > Uygulamalar bölümünden kaldırabilirsiniz.",
                    DialogKind.Notice);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException)
        {
        }

        // Sonlandırma ve yedek temizliği açılışı bekletmeden arka planda yürür
        var dispatcher = Dispatcher.CurrentDispatcher;
        // The dispatcher is captured on the calling thread before Task.Run, because
        // Dispatcher.CurrentDispatcher on a pool thread would return a different dispatcher. The
        // task is not awaited, so startup returns immediately and any failure inside it is
        // swallowed.
        Task.Run(async () =>
        {
            try
            {
                await engine.FinalizeAsync(default);
                engine.CleanupBackup();
                // The notice is checked again after finalization, so one that appears only then is
                // posted to the UI thread at idle priority and shown over the main window.
                if (!hidden && engine.TakeOldUninstallNotice())
                {
                    dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, ShowOldUninstallNoticeOverMainWindow);
                }
            }
            catch (Exception)
            {
            }
        });

        return new MigrationStartupOutcome(Exit: false, UseLegacyIdentity: false);
    }

    private static void ShowOldUninstallNoticeOverMainWindow()
    {
        try
        {
            // The dialog is owned by the main window only while that window is visible. Otherwise
            // it is centred on screen with its own taskbar entry.
            var parent = Application.Current?.MainWindow is { IsVisible: true } main ? main : null;
            var notice = new ConfirmDialog(
                "SelsaNo",
                "Eski e-Dönüşüm Asistanı bilgisayarınızda kaldı: kurulduğu klasörde başka dosyalarınız da olduğundan " +
                "kendiliğinden kaldırılmadı. İsterseniz Windows Ayarlar > Uygulamalar bölümünden kaldırabilirsiniz.",
                null, null,
                DialogKind.Notice)
            {
                Owner = parent
            };
            if (parent is null)
            {
                notice.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                notice.ShowInTaskbar = true;
            }
            notice.ShowDialog();
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>
    /// Eski veri yedeğini ya da yarım kalan taşımanın kopyalarını arka planda
    /// siler; sonuç günlüğe yazılır.
    /// </summary>
    public static void DeleteBackupNow(BraviVo.Core.IDiagnosticLog log)
    {
        // LegacyMode is read on the calling thread before the task starts, and the background work
        // decides from that captured value.
        var legacy = BraviVo.Core.AppIdentity.LegacyMode;
        Task.Run(() =>
        {
            try
            {
                if (legacy)
                {
                    // In legacy mode, only the copies left by an unfinished migration are
                    // discarded.
                    if (MigrationEngine.ForCurrentProcess(AppContext.BaseDirectory, Texts.AppVersion, Array.Empty<string>()).DiscardCopies())
                    {
                        log.Write(BraviVo.Core.DiagnosticLevel.Info, "göç",
                            "Yarım kalan taşımanın kopyaları silindi (sertifika takibi kapatıldı).");
                    }
                    return;
                }

                // A process that does not use the new identity has no backup to delete.
                if (!AppUsesNewIdentity(AppMigrationIdentities.Instance))
                {
                    return;
                }

                var engine = MigrationEngine.ForCurrentProcess(AppContext.BaseDirectory, Texts.AppVersion, Array.Empty<string>());
                if (engine.DeleteBackupNow())
                {
                    log.Write(BraviVo.Core.DiagnosticLevel.Info, "göç",
                        "Eski veri yedeği silindi (sertifika takibi kapatıldı).");
                }
                else
                {
                    // Deletion did not happen now, but the migration is committed and the backup
                    // step is not yet done, so a deferred deletion is logged.
                    if (engine.State is { IsCommitted: true } s && s.Step != MigrationStep.BackupDeleted)
                    {
                        log.Write(BraviVo.Core.DiagnosticLevel.Info, "göç",
                            "Eski veri yedeğinin silinmesi kaydedildi; olmadıysa sonraki açılışta yapılır.");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is written to the log as an error instead of escaping the background
                // task.
                log.Write(BraviVo.Core.DiagnosticLevel.Error, "göç",
                    "Eski veri yedeği silinemedi: " + BraviVo.Core.DiagnosticLine.Describe(ex));
            }
        });
    }

    /// <summary>
    /// Any exception counts as false, so the caller's catch block cannot itself throw.
    /// </summary>
    private static bool SafeSetupDataWaiting()
    {
        try
        {
            return MigrationEngine.SetupDataWaiting(AppContext.BaseDirectory);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Any exception counts as false, which sends the caller to the non-legacy fallback.
    /// </summary>
    private static bool SafeRunsFromLegacyFolder()
    {
        try
        {
            return MigrationEngine.RunsFromLegacyFolder(AppContext.BaseDirectory);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Bu süreç yeni kimliğin veri klasörünü ve örnek kilidini kullanıyor mu.
    /// </summary>
    private static bool AppUsesNewIdentity(IMigrationIdentities ids)
    {
        // Both paths are made absolute and compared case-insensitively. For example, a store in
        // the legacy data folder gives a different directory, and the method returns false.
        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var dataDir = Path.GetDirectoryName(Path.GetFullPath(SqliteAppStore.DefaultPath));
        var newDir = Path.GetFullPath(Path.Combine(root, ids.NewDataFolder));
        if (string.Equals(dataDir, newDir, StringComparison.OrdinalIgnoreCase))
        {
            // The data folder matches, so the process must also use the real instance lock,
            // compared ordinally, among the new identity's instances.
            return ids.NewInstances.Any(i => string.Equals(i.Lock, InstanceNames.Real.Lock, StringComparison.Ordinal));
        }

        return false;
    }

    /// <summary>
    /// Görev bitene kadar dağıtıcı çerçevesini döndürür, sonra sonucu verir.
    /// </summary>
    private static T Pump<T>(Task<T> task)
    {
        // A task that has already completed skips the nested frame and returns its result at once.
        if (!task.IsCompleted)
        {
            var frame = new DispatcherFrame();
            var dispatcher = Dispatcher.CurrentDispatcher;
            // The continuation runs on the thread pool and posts to the captured dispatcher.
            // Setting Continue to false there ends the frame.
            task.ContinueWith(
                _ => dispatcher.BeginInvoke(new Action(() => frame.Continue = false)),
                TaskScheduler.Default);
            // PushFrame blocks here but keeps processing dispatcher messages, so dialogs opened by
            // the task stay responsive.
            Dispatcher.PushFrame(frame);
        }

        // GetResult rethrows the task's own exception rather than wrapping it in an
        // AggregateException, so the callers' catch blocks see the original type.
        return task.GetAwaiter().GetResult();
    }
}

/// <summary>Açılıştaki göç kararının sonucu.</summary>
internal sealed record MigrationStartupOutcome(bool Exit, bool UseLegacyIdentity);
