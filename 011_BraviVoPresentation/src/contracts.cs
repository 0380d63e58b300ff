/*
 * Declares the interfaces through which presentation code reaches the clock, the browser, startup
 * registration, local storage, the certificate register, components, installers, scans and
 * updates. Most long-running members take a CancellationToken. Every member that reports progress
 * accepts a nullable IProgress, so callers may pass null.
 */
using BraviVo.Core;

namespace BraviVo.Presentation;

public interface IClock
{
    /// <summary>
    /// Time arrives through this interface, so dependent code can be given a fixed clock; the value
    /// is UTC.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}

public interface IPortalLauncher
{
    /// <summary>
    /// Open returns nothing, so callers get no success signal; only OpenIn reports failure.
    /// </summary>
    void Open(string allowlistedUrl);

    /// <summary>Verilen tarayıcıyla açar; açamazsa false döner.</summary>
    bool OpenIn(string browser, string allowlistedUrl);
}

public interface IStartupRegistration
{
    bool IsInstalledCopy { get; }

    bool IsRegistered { get; }

    void Register();

    void Unregister();
}

public interface IAppStore
{
    IReadOnlyList<HistoryEvent> LoadEvents();
    void AppendEvent(HistoryEvent historyEvent);
    void ClearEvents();
    AppSettings LoadSettings();
    void SaveSettings(AppSettings settings);

    /// <summary>Bozuk ayar dosyası vb. kullanıcıya açıklanır.</summary>
    string Status { get; }

    /// <summary>
    /// Plan state is held as strings: RecordPlan stores a plan with a state, SetPlanState changes
    /// it by plan id, and InterruptedPlanIds returns plan ids.
    /// </summary>
    void RecordPlan(RepairPlan plan, string state);

    void RecordConsent(Consent consent);
    void RecordJournal(JournalEntry entry);
    void SetPlanState(string planId, string state);

    IReadOnlyList<string> InterruptedPlanIds();
}

public interface ICertificateRegister
{
    IReadOnlyList<RegisterRecord> LoadRecords();
    void SaveRecord(RegisterRecord record);
    void ReplaceRecord(RegisterRecord older, RegisterRecord newer);
    int DeleteRecord(string id);
    void DeleteAll();
    IReadOnlyList<NoticeMark> LoadNoticeMarks();
    void AddNoticeMarks(IReadOnlyList<NoticeMark> marks, DateTimeOffset at);

    RegisterSettings LoadRegisterSettings();

    void SaveRegisterSettings(RegisterSettings settings);

    /// <summary>
    /// Records, notice marks and settings are passed in one call, unlike the per-item methods
    /// above.
    /// </summary>
    void ReplaceAll(
        IReadOnlyList<RegisterRecord> records,
        IReadOnlyList<NoticeMark> notices,
        RegisterSettings settings);
}

public interface IDatabaseComponent
{
    ComponentStatus Status { get; }

    bool HasLegacyRegister { get; }

    /// <summary>
    /// Setup and update report the same ComponentSetupProgress type; RemoveAsync reports no
    /// progress.
    /// </summary>
    Task<ComponentSetupResult> SetupAsync(IProgress<ComponentSetupProgress>? progress,
        CancellationToken cancellationToken);

    Task<ComponentUpdateResult> UpdateAsync(IProgress<ComponentSetupProgress>? progress,
        CancellationToken cancellationToken);

    Task<ComponentRemoveResult> RemoveAsync(bool deleteData, CancellationToken cancellationToken);
}

public interface IDesktopApps
{
    AppPlatform Platform { get; }

    Task<AppObservation> ObserveAsync(AppEntry app, CancellationToken cancellationToken);

    Task<AppRunResult> InstallAsync(AppEntry app, IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken);

    Task<AppRunResult> UninstallAsync(AppEntry app, InstalledCopy copy, CancellationToken cancellationToken);

    Task<string> OpenAsync(AppEntry app, InstalledCopy copy);

    Task<string> RemoveDesktopShortcutAsync(AppEntry app);

    Task<(string, AppReleaseInfo)> LatestReleaseAsync(AppEntry app, CancellationToken cancellationToken);

    Task<PendingAppOperation?> PendingAsync();

    Task FinishPendingAsync(CancellationToken cancellationToken);

    Task CleanUpAsync();
}

public interface IHelperService
{
    Task<string> StartAsync(string helperId, CancellationToken cancellationToken);

    string RevealLicenseFile(string helperId);
}

public interface IInventoryScanner
{
    Task<InventorySnapshot> ScanAsync(CancellationToken cancellationToken);
}

public interface IOfficialInstaller
{
    /// <summary>
    /// removeInstalled defaults to false, so callers that omit it get the plain install call.
    /// </summary>
    Task<PackageRunResult> InstallAsync(InstallerPackage package, IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken, bool removeInstalled = false);

    Task<PackageRunResult> LaunchBundledAsync(InstallerPackage package, IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken);
}

public interface IAppUpdater
{
    /// <summary>
    /// The types chain the update steps: PrepareAsync takes a ReleaseOffer and reports progress as
    /// a double, and Apply consumes the UpdateStageResult it returns.
    /// </summary>
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken);

    Task<UpdateStageResult> PrepareAsync(ReleaseOffer offer, IProgress<double>? progress,
        CancellationToken cancellationToken);

    string Apply(UpdateStageResult staged);

    UpdateOutcome TakeLastOutcome();
}
