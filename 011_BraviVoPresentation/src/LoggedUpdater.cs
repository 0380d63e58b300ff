/*
 * Wraps another updater and writes one diagnostic line for each update check, preparation, apply
 * and outcome pickup, returning each inner result unchanged. The check and preparation are timed;
 * apply and outcome pickup are not. Progress and cancellation are handed to the inner updater as
 * given. Exceptions from check, preparation and apply are logged at Error and rethrown with their
 * original stack trace.
 */
using System.Diagnostics;
using System.Globalization;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// Update decorator: log every check, preparation, apply and outcome pickup with version and, where known, size
/// and duration; forward cancellation and progress, and propagate exceptions unchanged.
/// </summary>
public sealed class LoggedUpdater : IAppUpdater
{
    private readonly IAppUpdater _inner;
    private readonly IDiagnosticLog _log;

    public LoggedUpdater(IAppUpdater inner, IDiagnosticLog log)
    {
        _inner = inner;
        _log = log;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        var watch = Stopwatch.StartNew();
        try
        {
            var result = await _inner.CheckAsync(cancellationToken);
            // The level comes from the result code. The offer's version is appended only when an
            // offer exists, and the size only when it is known.
            _log.Write(DiagnosticText.LevelFor(result.Code), "güncelleme",
                "Yeni sürüm denetimi: " + result.Code
                + (result.Offer is { } offer ? " · " + offer.Version + (offer.Size is { } size ? " · " + size.ToString(CultureInfo.InvariantCulture) + " bayt" : "") : "")
                + " (" + DiagnosticText.Elapsed(watch) + ").");
            return result;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "güncelleme", "Yeni sürüm denetimi hatası (" + DiagnosticText.Elapsed(watch) + "): " + DiagnosticLine.Describe(error));
            throw;
        }
    }

    public async Task<UpdateStageResult> PrepareAsync(ReleaseOffer offer, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Logged before timing starts, so a preparation that throws has both a start line and an
        // error line.
        _log.Write(DiagnosticLevel.Info, "güncelleme", offer.Version + " indiriliyor ve doğrulanıyor.");
        var watch = Stopwatch.StartNew();
        try
        {
            // Progress is passed through untouched; this decorator adds no logging of its own to
            // progress reports.
            var result = await _inner.PrepareAsync(offer, progress, cancellationToken);
            _log.Write(DiagnosticText.LevelFor(result.Code), "güncelleme",
                $"{offer.Version}: {result.Code} ({DiagnosticText.Elapsed(watch)}).");
            return result;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "güncelleme", $"{offer.Version}: hazırlık hatası ({DiagnosticText.Elapsed(watch)}): {DiagnosticLine.Describe(error)}");
            throw;
        }
    }

    /// <summary>
    /// Synchronous, so no duration is recorded. A failure to start the updater is logged with the
    /// staged version and then rethrown.
    /// </summary>
    public string Apply(UpdateStageResult staged)
    {
        try
        {
            var code = _inner.Apply(staged);
            _log.Write(DiagnosticText.LevelFor(code), "güncelleme", staged.Version + ": güncelleyici · " + code + ".");
            return code;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "güncelleme", staged.Version + ": güncelleyici başlatılamadı: " + DiagnosticLine.Describe(error));
            throw;
        }
    }

    public UpdateOutcome? TakeLastOutcome()
    {
        // The inner method is called exactly once per call, so whatever it does per call is
        // preserved; a non-null outcome is logged at the level its code maps to.
        var outcome = _inner.TakeLastOutcome();
        if (outcome is not null)
        {
            _log.Write(DiagnosticText.LevelFor(outcome.Code), "güncelleme", "Son güncellemenin sonucu: " + outcome.Code + " · " + outcome.Version + ".");
        }

        return outcome;
    }
}
