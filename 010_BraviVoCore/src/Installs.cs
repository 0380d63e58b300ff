namespace BraviVo.Core;

/// <summary>Bir onarım eyleminin sonucu.</summary>
public enum RepairResult
{
    Completed,
    Interrupted,
}

/// <summary>Bir eylemin günlükteki adımları, sırasıyla.</summary>
public enum JournalStep
{
    Planned,
    Executing,
    Exited,
    Verified,
}

/// <summary>Onarım planındaki bir eylemin günlüğe yazılan adımı.</summary>
public sealed record JournalEntry(string PlanId, int Sequence, JournalStep Step, DateTimeOffset At, string? Detail = null);

/// <summary>
/// Eylem günlüğünün kuralları: adımlar yalnız sırayla ilerler; yarıda kalan (çalışıyor ya da çıktı ama
/// doğrulanmadı) eylemler kurtarmada "yarıda kaldı" sayılır.
/// </summary>
public static class ActionJournal
{
    /// <summary>Kaydı olmayan eylem planlanmış sayılır; bir sonraki adım yalnız hemen sonraki adımdır.</summary>
    public static bool CanAdvance(JournalStep? current, JournalStep next) =>
        next == (current ?? JournalStep.Planned) + 1 || (current is null && next == JournalStep.Planned);

    /// <summary>Girdiyi ekler; sırası bozuk adım <see cref="InvalidOperationException"/> fırlatır.</summary>
    public static IReadOnlyList<JournalEntry> Append(IReadOnlyList<JournalEntry> journal, JournalEntry entry)
    {
        var last = journal.LastOrDefault(e => e.PlanId == entry.PlanId && e.Sequence == entry.Sequence);
        if (!CanAdvance(last?.Step, entry.Step)) throw new InvalidOperationException("JOURNAL_OUT_OF_ORDER");
        if (last is not null && entry.At < last.At) throw new InvalidOperationException("JOURNAL_TIME_REVERSED");
        return [.. journal, entry];
    }

    /// <summary>Planın her eylemi için son adımdan çıkan sonuç; yalnız planlanmış eylemler listelenmez.</summary>
    public static IReadOnlyDictionary<int, (RepairResult, JournalStep)> Recover(IReadOnlyList<JournalEntry> journal, string planId) =>
        journal.Where(e => e.PlanId == planId)
            .GroupBy(e => e.Sequence)
            .Select(g => g.Last())
            .Where(e => e.Step != JournalStep.Planned)
            .ToDictionary(e => e.Sequence, e => (e.Step == JournalStep.Verified ? RepairResult.Completed : RepairResult.Interrupted, e.Step));
}

/// <summary>Kurulumdan sonra yeniden ölçümle yapılan kontroller.</summary>
public static partial class InstallPostcheck
{
    /// <summary>
    /// Paketin sağladığı bileşen yeni ölçümde var mı: yardımcı programlar gözleminden, diğerleri kayıtlı
    /// bileşenlerden (en az katalog sürümüyle) okunur.
    /// </summary>
    public static bool Detected(InstallerPackage package, InventorySnapshot snapshot, ISet<string> helperIds) =>
        helperIds.Contains(package.Provides)
            ? snapshot.Helpers?.Any(h => h.Id == package.Provides && h.State is not (HelperRuntime.NotInstalled or HelperRuntime.NotAvailable)) == true
            : snapshot.Components.Any(c => c.PackageId == package.Provides && AtLeast(c.Version, package.Version));

    /// <summary>Kurulan yardımcının lisansı hâlâ geçersizse bulgunun kodu; yoksa null.</summary>
    public static string? LicenseFailure(InstallerPackage package, InventorySnapshot? snapshot)
    {
        var license = snapshot?.Helpers?.FirstOrDefault(h => h.Id == package.Provides)?.License;
        if (license is null) return null;
        var finding = HelperLicensePolicy.Evaluate(license, HelperLicensePolicy.TurkishDay(snapshot!.ObservedAt));
        return finding?.State == CheckState.Blocked ? finding.Code : null;
    }
}

/// <summary>Kurulumun çıkışını ve yeniden ölçümü tek bir sonuca bağlar.</summary>
public static class Postcheck
{
    /// <summary>Önceki sürümün kaldırılması başarısızsa onun sonucu; kaldırma sorunsuzsa null.</summary>
    public static (RepairResult, string)? CombineRemoval(string code) => code switch
    {
        "UNINSTALL_CANCELLED" => (RepairResult.Interrupted, "REMOVAL_CANCELLED"),
        "UNINSTALL_REBOOT_REQUIRED" => (RepairResult.Interrupted, "REMOVAL_REBOOT_REQUIRED"),
        "UNINSTALL_FAILED" or "UNINSTALL_START_FAILED" or "UNINSTALL_BUSY" or "UNINSTALL_QUERY_FAILED"
            or "UNINSTALL_PRODUCT_INVALID" or "UNINSTALL_PRODUCT_MISMATCH" or "UNINSTALL_NEWER_INSTALLED"
            or "INSTALL_STATE_CHANGED" => (RepairResult.Interrupted, "REMOVAL_FAILED"),
        _ => null,
    };

    /// <summary>
    /// Yalnız yeniden ölçüm bileşeni bulduğunda ve lisansı geçerliyse tamamlandı sayılır; present null ise
    /// ölçüm tamamlanmamıştır.
    /// </summary>
    public static (RepairResult, string) CombineComponent(InstallOutcome outcome, bool? present, string? stillDenied) => outcome switch
    {
        InstallOutcome.Cancelled or InstallOutcome.UpdateCancelled => (RepairResult.Interrupted, "INSTALL_CANCELLED"),
        InstallOutcome.PackageControlLost => (RepairResult.Interrupted, "INSTALLER_BUSY"),
        InstallOutcome.RestartRequired => (RepairResult.Interrupted, "REBOOT_REQUIRED"),
        InstallOutcome.Failed or InstallOutcome.IntegrityFailed => (RepairResult.Interrupted, "INSTALL_FAILED"),
        _ when present is null => (RepairResult.Interrupted, "POSTCHECK_MISSING"),
        _ when present is false => (RepairResult.Interrupted,
            outcome == InstallOutcome.UnverifiedExit ? "INSTALLER_EXIT_UNKNOWN" : "POSTCHECK_FAILED"),
        _ when stillDenied is not null => (RepairResult.Interrupted, "INSTALL_LICENSE_FAILED"),
        _ => (RepairResult.Completed, "INSTALL_VERIFIED"),
    };
}
