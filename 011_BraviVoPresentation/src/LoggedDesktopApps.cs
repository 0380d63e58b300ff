/*
 * Wraps another desktop-apps implementation and writes a diagnostic line for each observation,
 * install, removal, open, shortcut removal, release lookup and pending-operation read, then hands
 * back the inner result unchanged. Install and removal share RunAsync, which logs the start, times
 * the call and picks a log level from the outcome. Progress reports pass through a StageLog that
 * logs only stage changes but forwards every report. Where a try/catch is present, an exception is
 * logged at Error and rethrown with `throw;`, which keeps its original stack trace.
 */
using System.Diagnostics;
using System.Globalization;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// Official-desktop-apps decorator: every observation and every operation leaves a trace — the observed copies,
/// the resolved status, the announced package with its release identity (version, size, SHA-256),
/// stage changes, outcomes with duration, and a pending operation left by a previous session.
/// Diagnostics only observe; a forwarded exception keeps its type and propagates.
/// </summary>
public sealed class LoggedDesktopApps : IDesktopApps
{
    /// <summary>
    /// Every call is delegated here; the decorator adds no state of its own apart from the per-run
    /// StageLog.
    /// </summary>
    private readonly IDesktopApps _inner;
    private readonly IDiagnosticLog _log;

    public LoggedDesktopApps(IDesktopApps inner, IDiagnosticLog log)
    {
        _inner = inner;
        _log = log;
    }

    public AppPlatform Platform => _inner.Platform;

    /// <summary>
    /// The status is evaluated only to build the log text; the caller still receives the inner
    /// observation itself.
    /// </summary>
    public async Task<AppObservation> ObserveAsync(AppEntry app, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var observation = await _inner.ObserveAsync(app, cancellationToken);
            var status = AppStatusEvaluator.Evaluate(app, observation);
            _log.Write(DiagnosticLevel.Info, "uygulamalar",
                $"{app.Id}: {status.Installation}"
                + (status.Copy is { } copy ? $" · {copy.Version} · {copy.Scope}"
                    + (copy.RegistryVersion is { } registry && registry != copy.Version
                        ? " (kayıtta " + (SupportPackage.VersionOnly(registry) ?? "?") + ")" : "")
                    : "")
                + (observation.Broken.Count > 0 ? " · " + string.Join(", ", observation.Broken.Select(b => $"{b.Scope}={b.Code}")) : "")
                + (observation.Running ? " · çalışıyor" : "")
                + (observation.InstallerRunning ? " · kendi kurulumu sürüyor" : "")
                + (observation.UpdaterReady is { } updater ? " · güncelleyici " + (updater ? "dagitim.example" : "yok/başka") : "")
                + (observation.DesktopShortcut is not null ? " · masaüstü kısayolu var" : "")
                + " (" + DiagnosticText.Elapsed(watch) + ")."
            );
            return observation;
        }
        catch (Exception error)
        {
            // Catching Exception also catches cancellation, so a cancelled read is logged at Error
            // too before it is rethrown.
            _log.Write(DiagnosticLevel.Error, "uygulamalar",
                $"{app.Id}: okuma hatası ({DiagnosticText.Elapsed(watch)}): {DiagnosticLine.Describe(error)}");
            throw;
        }
    }

    /// <summary>
    /// Package may be null, and a null interpolates as empty text, so the start line then ends with
    /// " ·  bayt" and no version.
    /// </summary>
    public Task<AppRunResult> InstallAsync(AppEntry app, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
        => RunAsync(app, $"kurulum başladı · {app.Package?.Version} · {app.Package?.Size.ToString(CultureInfo.InvariantCulture)} bayt",
            stages => _inner.InstallAsync(app, stages, cancellationToken), progress);

    /// <summary>
    /// The lambda discards the StageLog it is given and passes no progress inward, so a removal
    /// logs only its start and its outcome.
    /// </summary>
    public Task<AppRunResult> UninstallAsync(AppEntry app, InstalledCopy copy, CancellationToken cancellationToken)
        => RunAsync(app, $"kaldırma başladı · {copy.Version} · {copy.Scope}",
            _ => _inner.UninstallAsync(app, copy, cancellationToken), progress: null);

    /// <summary>Runs an installation or removal, logging its start, stage changes and outcome with duration.</summary>
    private async Task<AppRunResult> RunAsync(
        AppEntry app,
        string startText,
        Func<IProgress<InstallProgress>?, Task<AppRunResult>> run,
        IProgress<InstallProgress>? progress)
    {
        // The start line is written before the stopwatch starts, so the logged duration covers
        // only the inner call.
        _log.Write(DiagnosticLevel.Info, "uygulamalar", app.Id + ": " + startText + ".");
        var watch = Stopwatch.StartNew();
        try
        {
            var result = await run(new StageLog(app.Id, _log, progress));
            // A Failed or IntegrityFailed outcome is always logged as Warning, whatever level the
            // result code alone would map to.
            _log.Write(result.Outcome is InstallOutcome.Failed or InstallOutcome.IntegrityFailed
                    ? DiagnosticLevel.Warning
                    : DiagnosticText.LevelFor(result.Code),
                "uygulamalar",
                app.Id + ": " + result.Code + (result.Outcome is { } outcome ? $" · sonuç {outcome}" : "")
                + (result.ExitCode is { } exit ? " · çıkış kodu " + exit.ToString(CultureInfo.InvariantCulture) : "")
                + (result.Sha256 is { Length: >= 12 } sha ? " · SHA-256 " + sha[..12] + "…" : "")
                + (result.StartMenu is { } menu ? " · " + menu : "")
                + " (" + DiagnosticText.Elapsed(watch) + ")."
            );
            return result;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "uygulamalar",
                $"{app.Id}: beklenmeyen hata ({DiagnosticText.Elapsed(watch)}): {DiagnosticLine.Describe(error)}");
            throw;
        }
    }

    public Task<string> OpenAsync(AppEntry app, InstalledCopy copy)
        => Code(app, "açma", () => _inner.OpenAsync(app, copy));

    public Task<string> RemoveDesktopShortcutAsync(AppEntry app)
        => Code(app, "masaüstü kısayolu", () => _inner.RemoveDesktopShortcutAsync(app));

    /// <summary>
    /// Shared by OpenAsync and RemoveDesktopShortcutAsync; it logs the returned code at the level
    /// that code maps to, without timing the call.
    /// </summary>
    private async Task<string> Code(AppEntry app, string what, Func<Task<string>> run)
    {
        try
        {
            var code = await run();
            _log.Write(DiagnosticText.LevelFor(code), "uygulamalar", $"{app.Id}: {what} · {code}.");
            return code;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "uygulamalar",
                $"{app.Id}: {what} hatası: {DiagnosticLine.Describe(error)}");
            throw;
        }
    }

    public async Task<(string, AppReleaseInfo)> LatestReleaseAsync(AppEntry app, CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        (string Code, AppReleaseInfo? Info) result = await _inner.LatestReleaseAsync(app, cancellationToken);
        // Without a try/catch here, an exception from the lookup propagates with no log line. A
        // missing release is logged as Warning, with the result code printed in place of the
        // version.
        _log.Write(result.Info is null ? DiagnosticLevel.Warning : DiagnosticLevel.Info,
            "uygulamalar",
            $"{app.Id}: dagitim.example sürüm bilgisi · {result.Info?.Version ?? result.Code} ({DiagnosticText.Elapsed(watch)}).");
        return result;
    }

    public async Task<PendingAppOperation?> PendingAsync()
    {
        var pending = await _inner.PendingAsync();
        // Nothing is logged when there is no pending operation.
        if (pending is not null)
        {
            _log.Write(DiagnosticLevel.Info, "uygulamalar",
                $"Önceki oturumun işlemi: {pending.AppId} · {pending.Operation} · {(pending.Running ? "sürüyor" : "bitmiş")}.");
        }

        return pending;
    }

    /// <summary>
    /// The two calls below pass straight through and write nothing to the log.
    /// </summary>
    public Task FinishPendingAsync(CancellationToken cancellationToken) => _inner.FinishPendingAsync(cancellationToken);

    public Task CleanUpAsync() => _inner.CleanUpAsync();

    private sealed class StageLog : IProgress<InstallProgress>
    {
        private readonly string _appId;
        private readonly IDiagnosticLog _log;
        private readonly IProgress<InstallProgress>? _inner;
        private readonly object _gate = new();
        /// <summary>
        /// Starts as null, so the first report always counts as a change.
        /// </summary>
        private InstallStage? _last;

        public StageLog(string appId, IDiagnosticLog log, IProgress<InstallProgress>? inner)
        {
            _appId = appId;
            _log = log;
            _inner = inner;
        }

        public void Report(InstallProgress value)
        {
            bool changed;
            // The comparison and the assignment happen together under the lock, so two concurrent
            // reports of the same new stage produce only one log line. The write itself stays
            // outside the lock.
            lock (_gate)
            {
                changed = _last != value.Stage;
                _last = value.Stage;
            }

            if (changed)
            {
                // Example: reports Downloading, Downloading, Verifying give two log lines. Any
                // stage without its own case, Uninstalling included, is logged with the default
                // text.
                _log.Write(DiagnosticLevel.Info, "uygulamalar",
                    _appId + ": aşama · " + value.Stage switch
                    {
                        InstallStage.Downloading => "dagitim.example'den indiriliyor",
                        InstallStage.Verifying => "boyut ve SHA-256 doğrulanıyor",
                        InstallStage.Launched => "uygulamanın kurucusu penceresiz çalışıyor",
                        _ => "başlatılıyor"
                    });
            }

            // Every report is forwarded, repeated stage or not, so the caller's progress still
            // sees all of them.
            _inner?.Report(value);
        }
    }
}
