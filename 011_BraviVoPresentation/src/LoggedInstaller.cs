/*
 * Wraps another official-installer implementation and logs the start, stage changes and outcome of
 * package installs and bundled-program launches, together with their duration. Both operations go
 * through RunAsync, which logs a start line, passes the inner call a StageLog, chooses the
 * outcome's log level and returns the inner result unchanged. An exception is logged at Error and
 * rethrown with its stack trace intact.
 */
using System.Diagnostics;
using System.Globalization;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// Official-desktop installation decorator: announces the start, relays non-repetitive stage changes, and reports
/// the outcome in the diagnostic log together with release identity and how long it took. Exceptions are logged
/// and propagate unchanged.
/// </summary>
public sealed class LoggedInstaller : IOfficialInstaller
{
    private readonly IOfficialInstaller _inner;
    private readonly IDiagnosticLog _log;

    public LoggedInstaller(IOfficialInstaller inner, IDiagnosticLog log)
    {
        _inner = inner;
        _log = log;
    }

    public Task<PackageRunResult> InstallAsync(
        InstallerPackage package,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken,
        bool removeInstalled = false)
    {
        // The removeInstalled flag only changes the wording of the start line; it is also
        // forwarded unchanged to the inner install.
        var start = removeInstalled ? "kurulu sürüm kaldırılıp yeniden kurulum başladı" : "kurulum başladı";
        return RunAsync(package, $"{start} · {package.Kind} · {package.Host} · {package.Size.ToString(CultureInfo.InvariantCulture)} bayt",
            stages => _inner.InstallAsync(package, stages, cancellationToken, removeInstalled), progress);
    }

    public Task<PackageRunResult> LaunchBundledAsync(
        InstallerPackage package,
        IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken)
        => RunAsync(package, "uygulamayla gelen program açılıyor",
            stages => _inner.LaunchBundledAsync(package, stages, cancellationToken), progress);

    private async Task<PackageRunResult> RunAsync(
        InstallerPackage package,
        string startText,
        Func<IProgress<InstallProgress>?, Task<PackageRunResult>> run,
        IProgress<InstallProgress>? progress)
    {
        // The start line names the package id and its display version. Timing begins after this
        // write, so the duration covers only the inner call.
        _log.Write(DiagnosticLevel.Info, "kurulum", $"{package.Id} {package.DisplayVersion}: {startText}.");
        var watch = Stopwatch.StartNew();
        try
        {
            var result = await run(new StageLog(package.Id, _log, progress));
            // The whole outcome line is built first so that the level choice below stays separate
            // from the text.
            var text = package.Id + ": " + result.Code + (result.Outcome is { } outcome ? $" · sonuç {outcome}" : "")
                       + (result.ExitCode is { } exit ? " · çıkış kodu " + exit.ToString(CultureInfo.InvariantCulture) : "")
                       + (result.Sha256 is { Length: >= 12 } sha ? " · SHA-256 " + sha[..12] + "…" : "")
                       + (result.LogPath is { } log ? " · Windows Installer kaydı " + log : "")
                       + (result.Removed is { Count: > 0 } removed ? " · önce kaldırılan: " + string.Join(", ", removed.Select(v => SupportPackage.VersionOnly(v) ?? "?")) : "")
                       + " (" + DiagnosticText.Elapsed(watch) + ").";
            // Failed and IntegrityFailed always become Warning; any other result uses the level
            // that its code maps to.
            _log.Write(result.Outcome is InstallOutcome.Failed or InstallOutcome.IntegrityFailed
                    ? DiagnosticLevel.Warning
                    : DiagnosticText.LevelFor(result.Code),
                "kurulum", text);
            return result;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "kurulum",
                $"{package.Id}: beklenmeyen hata ({DiagnosticText.Elapsed(watch)}): {DiagnosticLine.Describe(error)}");
            throw;
        }
    }

    private sealed class StageLog : IProgress<InstallProgress>
    {
        private readonly string _packageId;
        private readonly IDiagnosticLog _log;
        private readonly IProgress<InstallProgress>? _inner;
        private readonly object _gate = new();
        /// <summary>
        /// Null at first, so the first report of a run is always logged.
        /// </summary>
        private InstallStage? _last;

        public StageLog(string packageId, IDiagnosticLog log, IProgress<InstallProgress>? inner)
        {
            _packageId = packageId;
            _log = log;
            _inner = inner;
        }

        public void Report(InstallProgress value)
        {
            bool changed;
            // The check and the update of the last stage are atomic under the lock, so two threads
            // reporting the same stage at once log it only once.
            lock (_gate)
            {
                changed = _last != value.Stage;
                _last = value.Stage;
            }

            if (changed)
            {
                _log.Write(DiagnosticLevel.Info, "kurulum",
                    _packageId + ": aşama · " + value.Stage switch
                    {
                        InstallStage.Downloading => "resmî adresten indiriliyor",
                        InstallStage.Verifying => "özet ve yayıncı imzası doğrulanıyor",
                        InstallStage.Launched => "sağlayıcının kurulum penceresi açık",
                        InstallStage.Uninstalling => "kurulu sürüm Windows Installer ile kaldırılıyor",
                        _ => "başlatılıyor"
                    });
            }

            // Forwarding happens for every report, not just stage changes, so the caller's
            // progress still sees each update.
            _inner?.Report(value);
        }
    }
}
