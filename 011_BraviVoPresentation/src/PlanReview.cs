/*
 * Holds the text a user reviews before a repair plan is applied, and builds a demo instance of it.
 * Demo creates a one-action RepairPlan for the given profiles only to take its hash, then fills
 * the other fields with fixed Turkish text and the profiles' names. The two static helpers turn
 * risk and rollback enum values into the labels shown in each action row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraviVo.Core;

namespace BraviVo.Presentation;

public sealed record PlanReview(
    string Title,
    bool IsDemo,
    string Summary,
    string PlanHash,
    IReadOnlyList<PlanActionRow> Actions,
    IReadOnlyList<string> AffectedJobs,
    IReadOnlyList<string> ProcessesToClose,
    string Elevation,
    string Reboot,
    string Rollback,
    string Download,
    IReadOnlyList<string> Acknowledgements,
    string ConfirmText)
{
    /// <summary>
    /// A hash of 16 characters or fewer is shown whole; a longer one keeps its first 16 characters
    /// plus an ellipsis, so a 64-character hash shows as 17 characters.
    /// </summary>
    public string PlanHashShort => PlanHash.Length <= 16 ? PlanHash : PlanHash[..16] + "…";

    /// <summary>
    /// Only R0, R1 and R2 get their own labels; R3 and any other value fall to the R3 label.
    /// </summary>
    public static string RiskText(RiskLevel risk) => risk switch
    {
        RiskLevel.R0 => "R0 · salt-okunur",
        RiskLevel.R1 => "R1 · uygulama başlatma",
        RiskLevel.R2 => "R2 · onaylı kurulum/servis",
        _ => "R3 · V1'de otomatik yapılmaz"
    };

    /// <summary>
    /// Any value not matched above falls to the final label.
    /// </summary>
    public static string RollbackText(RollbackSupport rollback) => rollback switch
    {
        RollbackSupport.AutomaticVersionSwitch => "Önceki sürüm yeniden kurulabilir",
        RollbackSupport.VendorCommand => "Üreticinin geri alma yöntemi",
        RollbackSupport.ManualOnly => "Yalnız elle geri alınabilir",
        _ => "Geri alınamaz"
    };

    public static PlanReview Demo(IReadOnlyList<PortalProfile> affected, DateTimeOffset now)
    {
        // The plan runs from now to now plus RepairPlans.Lifetime and holds one elevated, possibly
        // rebooting action listing every affected profile id.
        var plan = new RepairPlan("demo-shared-middleware", now, now.Add(RepairPlans.Lifetime),
        [
            new PlannedAction(1, "shared-signature-middleware", "repair", RiskLevel.R2, null, null, null, RequiresElevation: true,
                MayRequireReboot: true, Rollback: RollbackSupport.ManualOnly,
                AffectedProfiles: affected.Select(p => p.Id).ToArray(), ProcessesToClose: ["kart-izleme-araci"])
        ]);
        // The row repeats the plan's R2 risk and ManualOnly rollback through the helpers, so
        // changing only one side makes the shown row disagree with the hashed plan.
        return new PlanReview(
            Title: "Düzeltme planını inceleyin",
            IsDemo: true,
            Summary: "Ortak e-imza ara yazılımı bir kez ele alınır; etkilenen işlemler yeniden test edilir. Üretimde bu eylem doğrulanmış paket, yayıncı ve gerekirse Windows yönetici onayı gerektirir.",
            PlanHash: plan.Hash,
            Actions:
            [
                new PlanActionRow(
                    Component: "Ortak e-imza ara yazılımı",
                    Action: "Kontrol et / onar",
                    Version: "Demo · doğrulanmış sürüm yok",
                    Publisher: "Demo · doğrulanmadı",
                    Risk: RiskText(RiskLevel.R2),
                    Reboot: "Gerekebilir",
                    Rollback: RollbackText(RollbackSupport.ManualOnly))
            ],
            AffectedJobs: affected.Select(p => p.Name).ToArray(),
            ProcessesToClose: ["Kart izleme aracı (örnek)"],
            Elevation: "Windows yönetici onayı (UAC) gerekebilir; bu demoda istenmez.",
            Reboot: "Gerekebilir; habersiz yeniden başlatma yapılmaz.",
            Rollback: "Garanti edilmez; bu bileşen yalnız elle geri alınabilir.",
            Download: "Bu demoda indirme ve kurulum yapılmaz.",
            Acknowledgements: ["Bu değişikliğin yukarıdaki işlemleri etkileyeceğini gördüm.", "Kartı kullanan uygulamaların kapatılması ve yeniden başlatma gerekebileceğini biliyorum.", "Geri almanın garanti olmadığını anladım."],
            ConfirmText: "Demo düzeltmeyi uygula");
    }
}
