using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using BraviVo.Core;

namespace BraviVo.Presentation;

/// <summary>
/// What the user can learn about a helper component without starting it: whether it is
/// installed, its version, how much space it occupies, whether its process is currently
/// running and whether its data is kept.
/// </summary>
public sealed record ComponentStatus(bool Installed, string? Version, long UnpackedBytes, bool Running, bool DataKept)
{
    /// <summary>The component is not installed.</summary>
    public static ComponentStatus NotInstalled { get; } = new(false, null, 0, false, false);
}

/// <summary>The outcome of an update check or apply — a stable, Turkish-free code plus the two facts the page shows.</summary>
public sealed record ComponentUpdateResult(bool Ok, string Code, string? Version = null, bool AlreadyCurrent = false);

/// <summary>The outcome of a reversible remove.</summary>
public sealed record ComponentRemoveResult(bool Ok, string Code);

/// <summary>
/// Pure rules deciding whether a helper component is still required and whether a
/// certificate register is ready.
/// </summary>
public static class ComponentGate
{
    public static bool Requires(ComponentNeed need, bool demo, bool componentReady) => !demo && !componentReady;

    /// <summary>
    /// True unless the register is the stand-in that still requires the component.
    /// </summary>
    public static bool RegisterReady(ICertificateRegister register) => register is not ComponentRequiredRegister;
}

/// <summary>
/// Turns internal, secret-free facts into words a user can act on (H36-DIAGNOSTICLOG). The
/// codes here are stable Turkish-free identifiers; this is the one place they become words.
/// </summary>
public static class DiagnosticText
{
    /// <summary>
    /// Classifies a helper or licence result code by substring, not by an exact list, so codes
    /// added later still get a level.
    /// </summary>
    public static DiagnosticLevel LevelFor(string code)
    {
        // Upper-casing first lets mixed- or lower-case result codes match the upper-case markers.
        var upper = code.ToUpperInvariant();
        string[] failure = ["FAIL", "REFUS", "CANCEL", "MISMATCH", "TIMEOUT", "UNKNOWN", "BLOCK",
            "UNTRUST", "INVALID", "DISCARD", "NOT_", "_MISSING", "ERROR", "DENIED"];
        // A code is a warning when any marker occurs anywhere in it, so "NOT_" also matches inside
        // longer codes such as "HELPER_NOT_FOUND"; any code with none of the markers logs as Info.
        return failure.Any(upper.Contains) ? DiagnosticLevel.Warning : DiagnosticLevel.Info;
    }

    /// <summary>
    /// Reads the elapsed time without stopping the watch, so it can be called again for a later
    /// line.
    /// </summary>
    public static string Elapsed(Stopwatch watch)
    {
        var ms = watch.ElapsedMilliseconds;
        // From one second upward the value is shown in seconds with a Turkish decimal comma, e.g.
        // 1540 ms gives "1,5 sn"; below that it is whole milliseconds, e.g. "640 ms".
        return ms >= 1000
            ? (ms / 1000.0).ToString("0.0", CultureInfo.GetCultureInfo("tr-TR")) + " sn"
            : ms.ToString(CultureInfo.InvariantCulture) + " ms";
    }

    /// <summary>Scheme, host and path — never a query string or fragment, so nothing a session
    /// might later carry can end up in a diagnostic record.</summary>
    public static string SafeUrl(string? url)
    {
        // Relative or unparsable addresses and null all give the same placeholder text, so no raw
        // input reaches the log.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return "(geçersiz adres)";
        }

        return uri.GetLeftPart(UriPartial.Path);
    }

    /// <summary>
    /// What a completed scan observed, in words: the Windows version, every reader and whether a
    /// card sits in it, the PC/SC result, the certificate probe, the install traces and the
    /// helper files. Every value is a code, a count, a version, a state or a boolean.
    /// </summary>
    public static IEnumerable<string> ScanSummary(InventorySnapshot snapshot)
    {
        var readers = snapshot.Pcsc.Readers;
        // A reader counts as holding a card only when its presence check passed; unknown or failed
        // checks are not counted.
        var cards = readers.Count(r => r.CardPresence == CheckState.OK);

        yield return "Windows " + (SupportPackage.VersionOnly(snapshot.Platform) ?? "?") +
                     " · " + SupportPackage.UpperCode(snapshot.Architecture);

        // Families come only from readers with a card present and a recognised family, and
        // duplicates collapse, so two readers with the same card family show it once.
        var families = readers.Where(r => r.CardPresence == CheckState.OK && r.CardFamily is not null)
            .Select(r => SupportPackage.LowerCode(r.CardFamily)).Distinct().ToArray();
        yield return $"PC/SC: {SupportPackage.UpperCode(snapshot.Pcsc.Code)} · {readers.Count} okuyucu · {cards} okuyucuda kart" +
                     (families.Length == 0 ? "" : " · ATR ile tanınan: " + string.Join(", ", families));

        var probe = snapshot.Certificates;
        yield return probe is null
            ? "Sertifika sondası: çalışmadı"
            : $"Sertifika sondası: {SupportPackage.UpperCode(probe.Code)} · {probe.Candidates.Count} aday" +
              (probe.Candidates.Count == 0 ? "" : " · " + string.Join("; ",
                  probe.Candidates.Select(c => $"{c.Evidence.Kind} ({SupportPackage.UpperCode(c.KindCode)}, " +
                      $"{SupportPackage.UpperCode(c.TrustCode)}, {SupportPackage.LowerCode(c.ProviderFamily)}, donanım {(c.Evidence.HardwareBound ? "evet" : "hayır")})")));

        yield return "Kurulum izleri: " + (snapshot.Components.Count == 0
            ? "yok"
            : string.Join("; ", snapshot.Components.Select(c => $"{SupportPackage.LowerCode(c.PackageId)} " +
                      $"{(c.Version is null ? "sürümsüz" : SupportPackage.VersionOnly(c.Version) ?? "?")} " +
                      $"({SupportPackage.LowerCode(c.Scope)}, {(c.RegistryView is "Registry64" or "Registry32" or "Shared" ? c.RegistryView : "other")})")));

        var helpers = snapshot.Helpers;
        // The pattern matches both a null and an empty helper list, and both read as "not
        // observed".
        yield return "Yardımcılar: " + (helpers is not { Count: > 0 }
            ? "gözlenmedi"
            : string.Join("; ", helpers.Select(h => $"{SupportPackage.LowerCode(h.Id)}={h.State} " +
                  $"({SupportPackage.UpperCode(h.Code)})" + (h.License is { } license
                      ? " · " + LicenseText(license, snapshot.ObservedAt) : ""))));

        // The warnings line appears only when the scan reported at least one warning.
        if (snapshot.Warnings.Count > 0)
        {
            yield return "Tarama uyarıları: " + string.Join(", ", snapshot.Warnings.Select(SupportPackage.UpperCode));
        }
    }

    /// <summary>
    /// Local licence information in words (H36-LICENSEVIEW-CONTRACT-001): the helper's folder
    /// file, the embedded licence of the binary if it was read, and the policy finding for the
    /// observation day.
    /// </summary>
    public static string LicenseText(HelperLicenseEvidence license, DateTimeOffset observedAt)
    {
        var file = license.File.Present ? "lisans dosyası var (" + LicenseSpan(license.File.Validity) + ")" : "lisans dosyası yok";
        // The embedded part is left out entirely when the binary was not read, and says "not
        // found" only when it was read and had no licence.
        var binary = license.Embedded is { } read
            ? read.Present ? " · gömülü lisans (" + LicenseSpan(read.Validity) + ")" : " · gömülü lisans bulunamadı"
            : "";
        // The policy is evaluated for the Turkish calendar day of the observation time, not the
        // current day, so a saved snapshot is judged as of when it was taken.
        var finding = HelperLicensePolicy.Evaluate(license, HelperLicensePolicy.TurkishDay(observedAt));
        return file + binary + (finding is null ? "" : " · " + finding.Code);
    }

    /// <summary>
    /// Dates are written as invariant yyyy-MM-dd, so they read the same under any UI culture.
    /// </summary>
    internal static string LicenseSpan(LicenseValidity? validity) => validity is { } v
        ? v.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "…" + v.End.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        : "tarihleri okunamadı";
}

/// <summary>
/// Presentation-layer decorator: records what the scanner was asked to do, how long the work
/// took, a summary of what it observed and the safe error class — never a path, serial, key,
/// password or raw exception text (H36-DIAGNOSTICLOG).
/// </summary>
public sealed class LoggedScanner : IInventoryScanner
{
    private IInventoryScanner _inner;
    private IDiagnosticLog _log;

    public LoggedScanner(IInventoryScanner inner, IDiagnosticLog log)
    {
        _inner = inner;
        _log = log;
    }

    public async Task<InventorySnapshot> ScanAsync(CancellationToken cancellationToken)
    {
        _log.Write(DiagnosticLevel.Info, "tarama", "Salt-okunur tarama başladı.");
        var watch = Stopwatch.StartNew();
        try
        {
            // Cancellation is forwarded unchanged; the summary is written only after the inner
            // scan returns.
            var snapshot = await _inner.ScanAsync(cancellationToken);
            _log.Write(DiagnosticLevel.Info, "tarama", "Tarama bitti (" + DiagnosticText.Elapsed(watch) + ").");
            foreach (var line in DiagnosticText.ScanSummary(snapshot))
            {
                _log.Write(DiagnosticLevel.Info, "tarama", line);
            }

            return snapshot;
        }
        catch (OperationCanceledException)
        {
            _log.Write(DiagnosticLevel.Warning, "tarama", "Tarama durdu: iptal edildi veya süre doldu (" + DiagnosticText.Elapsed(watch) + ").");
            // A bare throw keeps the original exception and stack trace.
            throw;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "tarama", "Tarama başarısız (" + DiagnosticText.Elapsed(watch) + "): " + DiagnosticLine.Describe(error));
            throw;
        }
    }
}

/// <summary>Presentation-layer decorator: records every helper start and licence-file request
/// with its result code, level and duration, and every failure with its safe error class.</summary>
public sealed class LoggedHelperService : IHelperService
{
    private IHelperService _inner;
    private IDiagnosticLog _log;

    public LoggedHelperService(IHelperService inner, IDiagnosticLog log)
    {
        _inner = inner;
        _log = log;
    }

    public async Task<string> StartAsync(string helperId, CancellationToken cancellationToken)
    {
        _log.Write(DiagnosticLevel.Info, "yardımcı", helperId + ": başlatılıyor.");
        var watch = Stopwatch.StartNew();
        try
        {
            var result = await _inner.StartAsync(helperId, cancellationToken);
            // The level follows the returned code, so a helper that answers with a failure code is
            // logged as a warning even though no exception occurred.
            _log.Write(DiagnosticText.LevelFor(result), "yardımcı", $"{helperId}: {result} ({DiagnosticText.Elapsed(watch)}).");
            return result;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "yardımcı", $"{helperId}: başlatma hatası ({DiagnosticText.Elapsed(watch)}): {DiagnosticLine.Describe(error)}");
            throw;
        }
    }

    public string RevealLicenseFile(string helperId)
    {
        try
        {
            var result = _inner.RevealLicenseFile(helperId);
            _log.Write(DiagnosticText.LevelFor(result), "yardımcı", helperId + ": lisans dosyasını gösterme · " + result + ".");
            return result;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "yardımcı", helperId + ": lisans dosyası gösterilemedi: " + DiagnosticLine.Describe(error));
            throw;
        }
    }
}

/// <summary>Presentation-layer decorator: the work happens outside, so the opening itself is what
/// is recorded — by the browser name and a safe URL, never by a full command line.</summary>
public sealed class LoggedLauncher : IPortalLauncher
{
    private IPortalLauncher _inner;
    private IDiagnosticLog _log;

    public LoggedLauncher(IPortalLauncher inner, IDiagnosticLog log)
    {
        _inner = inner;
        _log = log;
    }

    public void Open(string allowlistedUrl)
    {
        try
        {
            // The line is logged only after the inner open returns, so a throwing open is recorded
            // once, as an error.
            _inner.Open(allowlistedUrl);
            _log.Write(DiagnosticLevel.Info, "sayfa", "Varsayılan tarayıcıya iletildi: " + DiagnosticText.SafeUrl(allowlistedUrl));
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "sayfa", "Tarayıcı açılamadı: " + DiagnosticText.SafeUrl(allowlistedUrl) + " · " + DiagnosticLine.Describe(error));
            throw;
        }
    }

    public bool OpenIn(string browser, string allowlistedUrl)
    {
        try
        {
            var opened = _inner.OpenIn(browser, allowlistedUrl);
            // A false result is not an exception: it is logged as a warning and returned, leaving
            // the fallback to the caller.
            _log.Write(opened ? DiagnosticLevel.Info : DiagnosticLevel.Warning, "sayfa",
                opened ? browser + " ile açıldı: " + DiagnosticText.SafeUrl(allowlistedUrl)
                       : browser + " doğrulanamadı veya başlatılamadı; varsayılan tarayıcı denenecek: " + DiagnosticText.SafeUrl(allowlistedUrl));
            return opened;
        }
        catch (Exception error)
        {
            _log.Write(DiagnosticLevel.Error, "sayfa", $"{browser} açılamadı: {DiagnosticText.SafeUrl(allowlistedUrl)} · {DiagnosticLine.Describe(error)}");
            throw;
        }
    }
}
