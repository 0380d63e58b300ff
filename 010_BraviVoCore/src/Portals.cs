namespace BraviVo.Core;

/// <summary>Bir e-imza işi (portal): gereksinimleri, grubu ve resmî giriş adresi.</summary>
public sealed record PortalProfile(
    string Id,
    string Name,
    string Category,
    string Group,
    IReadOnlyList<string> Requires,
    bool SignatureFlow,
    string LaunchUrl,
    bool HasVerifiedLaunchUrl);

/// <summary>İş kataloğu; Later, sonraki sürüme bırakılan işlerin adlarıdır.</summary>
public sealed record PortalCatalog(IReadOnlyList<PortalProfile> Profiles, IReadOnlyList<string> Later);

/// <summary>
/// Taslak katalogdaki bir bileşen paketi; ObservedUpstreamVersion sağlayıcının en son görülen sürümü, Approval
/// onay durumu ("unverified": doğrulanmadı), RecommendedVersion doğrulanmış önerilen sürümdür.
/// </summary>
public sealed record PackageProfile(string Id, string Name, string? ObservedUpstreamVersion = null, string Approval = "unverified",
    string? RecommendedVersion = null);

public sealed record PackageCatalog(IReadOnlyList<PackageProfile> Packages);

/// <summary>Gereksinim kimlikleri.</summary>
public static class Requirement
{
    public const string Java = "java";
    public const string PersonalNes = "personal-nes";
    public const string QualifiedSignature = "qualified-signature";
    public const string IdCard = "id-card";

    /// <summary>Yardımcı program olmayan gereksinimler: sertifika, kimlik kartı ve kanal türleri.</summary>
    public static bool IsHelper(string requirement) => requirement is not (PersonalNes or QualifiedSignature or IdCard
        or "local-secure-channel" or "e-invoice-x509-selection");
}

/// <summary>Bir işin istediği sertifika türü.</summary>
public static class CertificateRequirement
{
    /// <summary>
    /// Bu tür sertifikayla iş yapılabilir mi: kişisel NES isteyen iş yalnız kişisel e-imzayı, nitelikli imza
    /// isteyen iş kişisel e-imzayı ve mali mührü kabul eder. Tür belirsizse ya da iş sertifika istemiyorsa null.
    /// </summary>
    public static bool? Accepts(IReadOnlyList<string> requires, CertificateKind kind)
    {
        if (kind == CertificateKind.Unknown) return null;
        if (requires.Contains(Requirement.PersonalNes)) return kind == CertificateKind.Personal;
        if (requires.Contains(Requirement.QualifiedSignature))
            return kind is CertificateKind.Personal or CertificateKind.FinancialSeal ? true
                : kind == CertificateKind.Corporate ? null : false;
        return null;
    }
}

/// <summary>Yardımcı program aileleri.</summary>
public static class HelperProfiles
{
    /// <summary>Aile gereksinimi karşılar: aynı kimlik ya da "aile-…" biçiminde bir alt kimlik ("java" → "java-x64").</summary>
    public static bool Covers(string requirement, string family) =>
        requirement == family || requirement.StartsWith(family + "-", StringComparison.Ordinal);
}

/// <summary>Hazırlık değerlendirmesindeki bir adım; Facts metinlerde kullanılan ayrıntılardır.</summary>
public sealed record PortalCheck(string Id, CheckState State, string Code, IReadOnlyDictionary<string, string> Facts,
    bool DependsOnPrevious = false);

public sealed record PortalEvaluation(Readiness State, string Code, IReadOnlyList<PortalCheck> Checks, string? SelectedSessionId = null);

/// <summary>
/// Bir işin yerel hazırlığını taramadan çıkarır: okuyucu, kart, ara yazılım, sertifika türü ve geçerliliği,
/// gereken yardımcı programlar. İlk tamamlanmayan adım kararı ve kodunu verir; sonraki kart adımları ona bağlı
/// kalır.
/// </summary>
public static class PortalEvaluator
{
    public static PortalEvaluation Evaluate(PortalProfile profile, InventorySnapshot snapshot, DateTimeOffset? now = null,
        string? selectedSessionId = null, IReadOnlyDictionary<string, string>? latestVersions = null)
    {
        var at = now ?? snapshot.ObservedAt;
        var checks = new List<PortalCheck>();
        var idCard = profile.Requires.Contains(Requirement.IdCard);
        string? selected = null;
        if (profile.SignatureFlow || idCard)
        {
            var readers = snapshot.Pcsc.Readers;
            checks.Add(snapshot.Pcsc.Code == "NO_READER"
                ? Check("pcsc-reader", CheckState.Blocked, "NO_READER")
                : snapshot.Pcsc.State == CheckState.OK && readers.Count > 0
                    ? Check("pcsc-reader", CheckState.OK, "READERS_PRESENT", ("readerCount", Count(readers.Count)))
                    : Check("pcsc-reader", CheckState.Unknown, "PCSC_UNAVAILABLE", ("pcscCode", snapshot.Pcsc.Code)));
            var withCard = readers.Count(r => r.CardPresence == CheckState.OK);
            var presenceUnknown = readers.Any(r => r.CardPresence == CheckState.Unknown);
            var candidates = snapshot.Certificates?.Candidates ?? [];
            if (idCard)
            {
                Chain(checks, withCard > 0
                    ? candidates.Count == 1 && withCard == 1
                        ? Check("id-card-presence", CheckState.Warning, "ID_CARD_NOT_DETECTED")
                        : Check("id-card-presence", CheckState.OK, "CARD_PRESENT", ("cardCount", Count(withCard)))
                    : presenceUnknown
                        ? Check("id-card-presence", CheckState.Unknown, "CARD_PRESENCE_UNKNOWN")
                        : Check("id-card-presence", CheckState.Blocked, "ID_CARD_NOT_PRESENT"));
            }
            if (profile.SignatureFlow)
            {
                Chain(checks, withCard > 0
                    ? Check("card-presence", CheckState.OK, "CARD_PRESENT", ("cardCount", Count(withCard)))
                    : presenceUnknown
                        ? Check("card-presence", CheckState.Unknown, "CARD_PRESENCE_UNKNOWN")
                        : Check("card-presence", CheckState.Blocked, "NO_CARD"));
                Chain(checks, Middleware(snapshot, candidates));
                var (certificate, chosen) = Certificate(profile, snapshot.Certificates, candidates, at, selectedSessionId);
                Chain(checks, certificate);
                selected = chosen?.Evidence.SessionId;
                Chain(checks, chosen is null
                    ? Check("certificate-validity", CheckState.Unknown, "CARD_TYPE_UNKNOWN")
                    : Validity(chosen, at));
            }
        }
        foreach (var requirement in profile.Requires.Where(Requirement.IsHelper))
            checks.Add(Helper(requirement, snapshot, latestVersions));

        if (checks.Count == 0) return new(Readiness.Ready, "NO_LOCAL_CHECKS_DEFINED", checks);
        var first = checks.FirstOrDefault(c => c.State is not (CheckState.OK or CheckState.NotApplicable) && !c.DependsOnPrevious);
        if (first is null) return new(Readiness.Ready, "LOCAL_PREREQUISITES_PASSED", checks, selected);
        var state = first.State == CheckState.Blocked ? Readiness.Blocked
            : first.Code is "MULTIPLE_CERTIFICATES" or "SELECTION_NOT_PRESENT" ? Readiness.NeedsSelection
            : Readiness.NeedsAttention;
        return new(state, first.Code, checks, selected);
    }

    private static PortalCheck Middleware(InventorySnapshot snapshot, IReadOnlyList<CertificateCandidate> candidates)
    {
        if (candidates.Count > 0)
            return Check("signature-middleware", CheckState.OK, "MIDDLEWARE_FUNCTIONAL",
                ("provider", string.Join(" · ", candidates.Select(c => c.Issuer).Distinct(StringComparer.Ordinal))));
        var found = snapshot.Components.Where(c => c.PackageId is "akis" or "etoken").Select(c => c.DisplayName).ToArray();
        var family = snapshot.Pcsc.Readers.Select(r => r.CardFamily).FirstOrDefault(f => f is not null);
        var facts = new List<(string, string)>();
        if (family is not null) facts.Add(("family", family));
        if (found.Length > 0) facts.Add(("found", string.Join(", ", found)));
        if (family is not null) return Check("signature-middleware", CheckState.Blocked, "CARD_FAMILY_FROM_ATR", [.. facts]);
        if (snapshot.Certificates is { } scan && scan.Code != "OK" && scan.State != CheckState.OK)
            return Check("signature-middleware", CheckState.Unknown, scan.Code, [.. facts]);
        return found.Length > 0
            ? Check("signature-middleware", CheckState.Warning, "MIDDLEWARE_HINT_ONLY", [.. facts])
            : Check("signature-middleware", CheckState.Unknown, "CARD_FAMILY_UNKNOWN", [.. facts]);
    }

    private static (PortalCheck, CertificateCandidate?) Certificate(PortalProfile profile, CertificateScan? scan,
        IReadOnlyList<CertificateCandidate> candidates, DateTimeOffset now, string? selection)
    {
        if (scan is null || candidates.Count == 0)
            return (Check("certificate", CheckState.Unknown, scan?.Code is { Length: > 0 } code ? code : "CERT_NOT_READABLE"), null);
        if (candidates.Any(c => !c.Evidence.Present || c.Evidence.ObservedAt > now || c.Evidence.ExpiresAt <= now))
            return (Check("certificate", CheckState.Unknown, "STALE_CARD_EVIDENCE"), null);
        var fitting = candidates.Where(c => CertificateRequirement.Accepts(profile.Requires, c.Evidence.Kind) == true).ToArray();
        if (fitting.Length == 0)
        {
            var kinds = candidates.Select(c => c.Evidence.Kind).ToArray();
            var personal = profile.Requires.Contains(Requirement.PersonalNes);
            var code = kinds.All(k => k == CertificateKind.Unknown) ? "CARD_TYPE_UNKNOWN"
                : kinds.Contains(CertificateKind.Corporate) && !personal ? "E_SEAL_ACCEPTANCE_UNKNOWN"
                : !personal ? "QUALIFIED_CERT_REQUIRED"
                : kinds.Contains(CertificateKind.FinancialSeal) ? "FINANCIAL_SEAL_NOT_SUPPORTED"
                : kinds.Contains(CertificateKind.Corporate) ? "ELECTRONIC_SEAL_NOT_SUPPORTED"
                : "PERSONAL_NES_REQUIRED";
            var state = code is "CARD_TYPE_UNKNOWN" or "E_SEAL_ACCEPTANCE_UNKNOWN" ? CheckState.Unknown : CheckState.Blocked;
            return (Check("certificate", state, code), null);
        }
        CertificateCandidate chosen;
        if (selection is not null)
        {
            if (fitting.FirstOrDefault(c => c.Evidence.SessionId == selection) is not { } picked)
                return (Check("certificate", CheckState.Warning, "SELECTION_NOT_PRESENT"), null);
            chosen = picked;
        }
        else if (fitting.Length > 1)
        {
            return (Check("certificate", CheckState.Warning, "MULTIPLE_CERTIFICATES", ("candidateCount", Count(fitting.Length))), null);
        }
        else
        {
            chosen = fitting[0];
        }
        return (Check("certificate", CheckState.OK, "CERT_KIND_VERIFIED", ("kind", chosen.Evidence.Kind.ToString()), ("issuer", chosen.Issuer)), chosen);
    }

    private static PortalCheck Validity(CertificateCandidate chosen, DateTimeOffset now)
    {
        var evidence = chosen.Evidence;
        var until = ("validUntil", evidence.NotAfter.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        if (evidence.NotAfter <= now) return Check("certificate-validity", CheckState.Blocked, "CERT_EXPIRED", until);
        if (evidence.NotBefore > now) return Check("certificate-validity", CheckState.Blocked, "CERT_NOT_YET_VALID", until);
        var trust = chosen.TrustCode;
        if (trust is "CERT_REVOKED" or "CHAIN_INVALID")
            return Check("certificate-validity", CheckState.Blocked, "CERT_TRUST_FAILED", ("trustCode", trust));
        if (trust != "OK")
            return Check("certificate-validity", CheckState.Unknown, "CERT_TRUST_UNKNOWN", ("trustCode", trust));
        return Check("certificate-validity", CheckState.OK, "CERT_VALIDITY_VERIFIED", until,
            ("daysLeft", Count((int)Math.Floor((evidence.NotAfter - now).TotalDays))));
    }

    private static PortalCheck Helper(string requirement, InventorySnapshot snapshot, IReadOnlyDictionary<string, string>? latestVersions)
    {
        var id = "helper:" + requirement;
        if (snapshot.Helpers?.FirstOrDefault(h => h.Id == requirement) is not { } observed)
            return Check(id, CheckState.Unknown, "HELPER_NOT_OBSERVED");
        var facts = new List<(string, string)>();
        if (observed.License is { } license)
        {
            if (license.File is { Present: true, Validity: { } file })
            {
                facts.Add(("fileEnd", Day(file.End)));
                facts.Add(("fileStart", Day(file.Start)));
            }
            if (license.Embedded is { Present: true, Validity: { } own })
            {
                facts.Add(("ownEnd", Day(own.End)));
                facts.Add(("ownStart", Day(own.Start)));
            }
            if (HelperLicensePolicy.Evaluate(license, HelperLicensePolicy.TurkishDay(snapshot.ObservedAt)) is { } finding)
                return Check(id, finding.State, finding.Code, [.. facts]);
            var valid = license.File is { Present: true, Validity: { } f } ? f : license.Embedded?.Validity;
            if (valid is not null) facts.Add(("licenseEnd", Day(valid.End)));
        }
        var state = observed.State switch
        {
            HelperRuntime.Live or HelperRuntime.Reachable or HelperRuntime.Ready or HelperRuntime.Unmanaged => CheckState.OK,
            HelperRuntime.NotRunning or HelperRuntime.Stopped or HelperRuntime.UnmanagedOutdated => CheckState.Warning,
            HelperRuntime.NotInstalled or HelperRuntime.NotAvailable or HelperRuntime.JavaRequired => CheckState.Blocked,
            _ => CheckState.Unknown,
        };
        var installed = snapshot.Components.Where(c => c.PackageId == requirement).Select(c => c.Version).FirstOrDefault();
        if (state == CheckState.OK && installed is not null && latestVersions is not null
            && latestVersions.TryGetValue(requirement, out var latest) && !InstallPostcheck.AtLeast(installed, latest))
            return Check(id, CheckState.Warning, "HELPER_UPDATE_AVAILABLE", [.. facts, ("installed", installed), ("latest", latest)]);
        return Check(id, state, observed.Code, [.. facts]);
    }

    /// <summary>Önceki kart adımı tamamlanmadıysa bu adım ona bağlı kalır.</summary>
    private static void Chain(List<PortalCheck> checks, PortalCheck check) =>
        checks.Add(checks.Count > 0 && (checks[^1].State != CheckState.OK || checks[^1].DependsOnPrevious)
            ? check with { DependsOnPrevious = true, Code = "DEPENDS_ON_PREVIOUS" }
            : check);

    private static PortalCheck Check(string id, CheckState state, string code, params (string Key, string Value)[] facts) =>
        new(id, state, code, facts.ToDictionary(f => f.Key, f => f.Value, StringComparer.Ordinal));

    private static string Count(int value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string Day(DateOnly day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// e-Devlet girişinin kararı: kişisel e-imza sertifikası (seçimiyle) ve yardımcı ile ara yazılım kanıtları.
/// </summary>
public static class EdevletPolicy
{
    public static ReadinessDecision Evaluate(IReadOnlyList<CertificateEvidence> cards, CheckEvidence[] evidence, DateTimeOffset now,
        string? selectedSessionId)
    {
        if (cards.Count == 0) return new(Readiness.Blocked, "NO_CARD_EVIDENCE", "Kart bulunamadı.");
        if (cards.Any(c => !c.Present || c.ObservedAt > now || c.ExpiresAt <= now))
            return new(Readiness.NeedsAttention, "STALE_CARD_EVIDENCE", "Sertifika bilgisi güncel değil.");
        var personal = cards.Where(c => c.Kind == CertificateKind.Personal).ToArray();
        if (personal.Length == 0)
            return cards.All(c => c.Kind == CertificateKind.Unknown)
                ? new(Readiness.NeedsAttention, "CARD_TYPE_UNKNOWN", "Sertifika türü doğrulanamadı.")
                : new(Readiness.Blocked, "PERSONAL_NES_REQUIRED", "Kişisel e-imza gerekli.");
        CertificateEvidence chosen;
        if (selectedSessionId is not null)
        {
            if (personal.FirstOrDefault(c => c.SessionId == selectedSessionId) is not { } picked)
                return new(Readiness.NeedsSelection, "SELECTION_NOT_PRESENT", "Seçilen sertifika görünmüyor.");
            chosen = picked;
        }
        else if (personal.Length > 1)
        {
            return new(Readiness.NeedsSelection, "MULTIPLE_CERTIFICATES", "Sertifika seçilmeli.");
        }
        else
        {
            chosen = personal[0];
        }
        if (chosen.NotAfter <= now) return new(Readiness.Blocked, "CERT_EXPIRED", "Sertifikanın süresi dolmuş.", chosen.SessionId);
        if (chosen.NotBefore > now) return new(Readiness.Blocked, "CERT_NOT_YET_VALID", "Sertifika henüz geçerli değil.", chosen.SessionId);
        if (chosen.Chain == TrustState.Revoked || chosen.Revocation == TrustState.Revoked)
            return new(Readiness.Blocked, "CERT_TRUST_FAILED", "Sertifika güvenilir değil.", chosen.SessionId);
        if (chosen.Chain != TrustState.OK || chosen.Revocation != TrustState.OK)
            return new(Readiness.NeedsAttention, "CERT_TRUST_UNKNOWN", "İptal kontrolü tamamlanamadı.", chosen.SessionId);
        if (evidence.Any(e => e.State != CheckState.OK || !e.IsFresh(now)))
            return new(Readiness.NeedsAttention, "PREREQUISITE_FAILED", "Yerel ön koşul tamamlanmadı.", chosen.SessionId);
        return new(Readiness.Ready, "LOCAL_PREREQUISITES_PASSED", "Yerel hazırlık tamam.", chosen.SessionId);
    }
}
