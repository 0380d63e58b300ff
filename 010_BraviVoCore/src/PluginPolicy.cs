using System.Globalization;

namespace BraviVo.Core;

/// <summary>Katalog satiri icin karar; gecersiz veya eski satira kurulum karari verilemez.</summary>
public sealed record PluginInstallDecision(bool Ok, string Code, PluginCatalogEntry? Entry);

/// <summary>Eklenti katalogu uzerinden kurulum ve kurulu eklenti durumu kararlari.</summary>
public static class PluginPolicy
{
    /// <summary>Imzalayan iptal edilmisse, V1 satir varsa, son gecerlilik okunamiyorsa ya da gecmisse katalog kullanilmaz.</summary>
    public static bool CatalogExpired(PluginCatalog catalog, DateTimeOffset now)
    {
        // Any unreadable ExpiresAt counts as expired, so a catalog can never be treated as valid
        // indefinitely.
        return catalog.SignerRevoked
            || catalog.V1Rows
            || !DateTimeOffset.TryParse(catalog.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires)
            || now >= expires;
    }

    /// <summary>
    /// Katalogdaki satira gore kurulum karari; ilk engelleyen kuralin kodu doner. Satir bulunduysa
    /// Ok olmasa bile Entry verilir.
    /// </summary>
    public static PluginInstallDecision CanInstall(PluginCatalog catalog, string id, string? installedVersion,
        string pusulaVersion, DateTimeOffset now, IReadOnlySet<int>? supportedApis = null)
    {
        // A null set falls back to the validator's supported APIs; the caller's set is never
        // changed.
        supportedApis ??= PluginManifestValidator.SupportedApis;
        // Expiry is checked before the lookup, so an expired catalog gives no Entry even when the
        // id exists.
        if (CatalogExpired(catalog, now))
        {
            return new PluginInstallDecision(false, "EKLENTI_KATALOG_SURESI_DOLMUS", null);
        }

        var entry = catalog.Find(id);
        if (entry is null)
        {
            return new PluginInstallDecision(false, "EKLENTI_KATALOGDA_YOK", null);
        }
        if (entry.Withdrawn)
        {
            return new PluginInstallDecision(false, "EKLENTI_GERI_CEKILDI", entry);
        }
        // With equal versions Compare returns zero, so a Pusula version equal to MinPusula passes.
        if (NumericVersionComparer.Compare(pusulaVersion, entry.MinPusula) < 0)
        {
            return new PluginInstallDecision(false, "EKLENTI_MIN_PUSULA", entry);
        }
        // Destek disi API satiri kurulabilir gosterilmez.
        if (!supportedApis.Contains(entry.Api))
        {
            return new PluginInstallDecision(false, "EKLENTI_API_DESTEKLENMIYOR", entry);
        }
        // Surum dusurme: katalog satiri kurulu surumden eskiyse.
        if (installedVersion is not null && NumericVersionComparer.Compare(entry.Version, installedVersion) < 0)
        {
            // Only a strictly older catalog version is refused; reinstalling the same version
            // passes this rule.
            return new PluginInstallDecision(false, "EKLENTI_SURUM_DUSUK", entry);
        }
        // Revocation is inclusive: a catalog version equal to UpToVersion is refused as well.
        if (catalog.Revocations.Any(r => r.Id == id
            && NumericVersionComparer.Compare(entry.Version, r.UpToVersion) <= 0))
        {
            return new PluginInstallDecision(false, "EKLENTI_SURUM_IPTAL", entry);
        }

        return new PluginInstallDecision(true, "EKLENTI_KURULABILIR", entry);
    }

    /// <summary>
    /// Kurulu eklentinin katalogdaki durumu: iptal kapsamindaysa Closed, MinSafe altindaysa UpdateRequired,
    /// geri cekildiyse Withdrawn, aksi halde Fine.
    /// </summary>
    public static PluginStanding Standing(PluginCatalog catalog, string id, string? installedVersion)
    {
        // Revocations are checked before the lookup, so a plugin missing from the catalog can
        // still be Closed.
        if (catalog.Revocations.Any(r => r.Id == id
            && NumericVersionComparer.Compare(installedVersion, r.UpToVersion) <= 0))
        {
            return PluginStanding.Closed;
        }
        var entry = catalog.Find(id);
        if (entry is null)
        {
            // An id with no catalog row and no matching revocation is reported as Fine, not as
            // unknown.
            return PluginStanding.Fine;
        }
        // MinSafe outranks Withdrawn: a withdrawn row below MinSafe returns UpdateRequired.
        if (NumericVersionComparer.Compare(installedVersion, entry.MinSafe) < 0)
        {
            return PluginStanding.UpdateRequired;
        }

        return entry.Withdrawn ? PluginStanding.Withdrawn : PluginStanding.Fine;
    }

    /// <summary>
    /// Eklenti imza durumuna Pusula guncelleme durumundaki iptal edilmis anahtarlari ekler; iptal listesi
    /// siralari birlestirilir.
    /// </summary>
    public static UpdateSignatureState WithSharedRevocations(
        UpdateSignatureState pluginState, UpdateSignatureState pusulaState) => new(
            pluginState.Sequences,
            pluginState.Revoked.Concat(pusulaState.Revoked).Distinct(StringComparer.Ordinal).ToList())
        { RevocationListSequences = UpdateSignatureState.MergeListSequences(
            pluginState.RevocationListSequences, pusulaState.RevocationListSequences), };
}
