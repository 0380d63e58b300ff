namespace BraviVo.Core;

/// <summary>
/// Yardımcı programın lisans dosyası hakkında bir bulgu. Fixable: dosyayı klasörden çıkarmak düzeltir.
/// </summary>
public sealed record LicenseFinding(string Code, CheckState State, bool Fixable);

/// <summary>
/// Üçüncü taraf yardımcı programların lisans dosyalarının okunması: klasördeki dosya, programın kendi
/// lisansının önüne geçer. Geçerli lisansta bulgu yoktur (null).
/// </summary>
public static class HelperLicensePolicy
{
    public static LicenseFinding? Evaluate(HelperLicenseEvidence license, DateOnly today)
    {
        if (license.File is { Present: true } file)
        {
            if (file.Validity is not { } v) return new("HELPER_LICENSE_FILE_UNREADABLE", CheckState.Warning, true);
            if (today > v.End) return new("HELPER_LICENSE_FILE_EXPIRED", CheckState.Blocked, true);
            if (today < v.Start) return new("HELPER_LICENSE_FILE_NOT_YET_VALID", CheckState.Blocked, true);
            return null;
        }
        if (license.Embedded is not { } own) return null;
        if (!own.Present || own.Validity is null) return new("HELPER_LICENSE_NOT_FOUND", CheckState.Blocked, false);
        if (today > own.Validity.End) return new("HELPER_LICENSE_EXPIRED", CheckState.Blocked, false);
        if (today < own.Validity.Start) return new("HELPER_LICENSE_NOT_YET_VALID", CheckState.Blocked, false);
        return null;
    }

    /// <summary>Kaldırıp yeniden kurmanın düzelttiği bulgu: lisansı taşıyan dosya hiç yok.</summary>
    public static bool ReinstallFixes(LicenseFinding? finding) => finding?.Code == "HELPER_LICENSE_NOT_FOUND";

    /// <summary>Türkiye saatiyle (UTC+3) takvim günü.</summary>
    public static DateOnly TurkishDay(DateTimeOffset at) => RegisterRules.TurkeyDate(at);
}
