/*
 * Maps core readiness and check results to display states, and those states to the tone, label and
 * glyph the UI shows. It also holds the stored user settings. FromReadiness feeds ForPortal.
 * ForCheck is separate, and a dependency on an earlier step takes precedence over the check's own
 * state. The settings decide whether a stored update consent still applies by checking its source
 * name and notice version.
 */
using BraviVo.Core;

namespace BraviVo.Presentation;

public sealed record StatusInfo(StatusTone Tone, string Label, string Glyph)
{
    /// <summary>
    /// The automation name reuses the label, so assistive tools announce the text rather than the
    /// glyph.
    /// </summary>
    public string AutomationName => Label;
}

public static class StatusMapper
{
    /// <summary>
    /// Any readiness value not listed here maps to Unknown, which ForPortal shows as a warning.
    /// </summary>
    public static PortalState FromReadiness(Readiness readiness) => readiness switch
    {
        Readiness.Ready => PortalState.Ready,
        Readiness.Blocked => PortalState.Blocked,
        Readiness.NeedsSelection => PortalState.Selection,
        Readiness.NeedsAttention => PortalState.Attention,
        _ => PortalState.Unknown
    };

    /// <summary>
    /// The demo flag changes only the Ready label. The fallback arm handles PortalState values that
    /// have no arm of their own and gives them the same neutral not-checked status as NotChecked.
    /// </summary>
    public static StatusInfo ForPortal(PortalState state, bool demo = false) => state switch
    {
        PortalState.Ready => new(StatusTone.Success, demo ? "Örnek kontroller tamam" : "Yerel kontroller tamam", "onay"),
        PortalState.Attention => new(StatusTone.Warning, "Müdahale gerekiyor", "!"),
        PortalState.Blocked => new(StatusTone.Danger, "Hazırlık engelli", "!"),
        PortalState.Selection => new(StatusTone.Warning, "Seçim gerekiyor", "?"),
        PortalState.Unknown => new(StatusTone.Warning, "Doğrulanamadı", "?"),
        _ => new(StatusTone.Neutral, "Kontrol yapılmadı", "–")
    };

    public static StatusInfo ForCheck(CheckState state, bool dependsOnPrevious = false, bool demo = false)
    {
        // This test runs first, so a step that waits on the previous one shows as neutral even
        // when its own state is Blocked.
        if (dependsOnPrevious) return new(StatusTone.Neutral, "Önceki adım bekleniyor", "–");
        return state switch
        {
            CheckState.OK => new(StatusTone.Success, demo ? "Örnek kontrol tamam" : "Doğrulandı", "onay"),
            CheckState.Blocked => new(StatusTone.Danger, "Müdahale gerekli", "!"),
            CheckState.Warning => new(StatusTone.Warning, "Uyarı", "!"),
            CheckState.NotApplicable => new(StatusTone.Neutral, "Gerekmiyor", "–"),
            _ => new(StatusTone.Warning, "Doğrulanamadı", "?")
        };
    }

    /// <summary>
    /// Records compare by value, so this equals ForPortal's fallback result.
    /// </summary>
    public static StatusInfo NotChecked { get; } = new(StatusTone.Neutral, "Kontrol yapılmadı", "–");
}

public sealed record AppSettings(
    bool ShowTechnicalDetails,
    int RetentionDays,
    bool ScanOnStartup = true,
    bool? UpdateConsent = null,
    DateTimeOffset? UpdateLastCheck = null,
    bool RemoteSupportAcknowledged = false,
    string? UpdateCardCollapsedFor = null,
    string? UpdateConsentSource = null,
    bool KeepRunningInTray = true,
    bool OpenOnCardInsert = true,
    bool? StartWithWindows = null,
    string? AppsView = null,
    IReadOnlyList<string>? ToolUpdateDeclined = null,
    IReadOnlyList<string>? Favorites = null,
    string? Theme = null,
    string? LastSeenVersion = null,
    string? UpdateConsentNotice = null,
    bool StartupNoticeShown = false,
    IReadOnlyList<string>? FirstStepsDone = null,
    bool FirstStepsHidden = false,
    string? TermsAcceptedVersion = null,
    DateTimeOffset? TermsAcceptedAt = null,
    IReadOnlyList<string>? OpenTabs = null)
{
    /// <summary>
    /// Technical details are hidden and retention is 30 days. Every other field keeps its parameter
    /// default, so update consent starts as null.
    /// </summary>
    public static AppSettings Default { get; } = new(false, 30);

    public bool? CurrentUpdateConsent => CurrentUpdateConsentFor(apps: false);

    /// <summary>
    /// The stored consent is returned only if its source matches the fixed name and the recorded
    /// notice version covers the requested scope. A missing version is treated as "1.0". Otherwise
    /// the result is null, for example when consent is true but the notice does not cover apps.
    /// </summary>
    public bool? CurrentUpdateConsentFor(bool apps) =>
        UpdateConsentSource == "updates.example" &&
        UpdateTexts.ConsentCovers(UpdateConsentNotice ?? "1.0", apps)
            ? UpdateConsent
            : null;

    // Başka bir sunucu adından gelen onay, değişmiş sayılır.
    public bool UpdateConsentSourceChanged => UpdateConsent.HasValue && UpdateConsentSource != "updates.example";

    /// <summary>
    /// Checks only the non-app scope, the same scope as CurrentUpdateConsent.
    /// </summary>
    public bool UpdateConsentNoticeChanged => UpdateConsentNoticeChangedFor(apps: false);

    // Onaylanan KAPSAM sürümü bugünkü metinle uyuşmuyorsa eski onay yetmez.
    public bool UpdateConsentNoticeChangedFor(bool apps) =>
        UpdateConsent.HasValue && !UpdateConsentSourceChanged && CurrentUpdateConsentFor(apps) is null;
}
