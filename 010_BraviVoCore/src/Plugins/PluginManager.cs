/*
 * Manages the plugin lifecycle around a signed catalog that is cached on disk and rechecked
 * whenever the revocation set changes. RefreshCatalogAsync fetches and verifies a catalog, then
 * persists it. Current re-evaluates the remembered notice bytes, so the catalog can be flagged as
 * signer-revoked. PrepareAsync downloads a catalog entry, checks it and unpacks it into a staging
 * folder; the caller then passes the result to Commit or Discard. Commit, Revert, removal and data
 * deletion run under the store lock from TryLock. Revocations found in catalog, package and
 * checksum signatures are merged into the on-disk signature state before each check that uses
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVo.Core.Plugins;

/// <summary>Eklenti kurma, güncelleme, geri alma ve kaldırma. Yazan işlemler
/// mağazanın kilidi (<see cref="PluginStore"/>) içinde yapılır; böylece ayrı
/// işlemler birbirine girmez.</summary>
public sealed class PluginManager
{
    /// <summary>Mağaza kökündeki imzalı katalog önbelleğinin dosya adı.</summary>
    public const string CatalogCacheFile = "katalog-onbellek.json";

    private readonly PluginStore _store;
    private readonly IPluginSource _source;
    private readonly IPluginPermissionStore _permissions;
    private readonly string _pusulaVersion;
    /// <summary>
    /// Signing keys passed unchanged to every catalog, package and file signature check.
    /// </summary>
    private readonly IReadOnlyDictionary<string, UpdateSigningKey> _keys;
    /// <summary>
    /// Supplies Pusula's revocation state, which is combined with the local on-disk state by
    /// Revoked and SharedState.
    /// </summary>
    private readonly Func<UpdateSignatureState> _pusulaState;
    /// <summary>
    /// Clock used for acceptance times, expiry, verification and permission records, so tests can
    /// inject a fixed time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Last accepted notice, its acceptance time and the revocation key it was checked against;
    /// Remember sets all three together and Current reads them.
    /// </summary>
    private byte[]? _notice;
    private DateTimeOffset _acceptedAt;
    private string? _checkedRevoked;

    /// <summary><paramref name="pusulaState"/> verilmezse boş imza durumu,
    /// <paramref name="now"/> verilmezse UTC saat kullanılır.</summary>
    public PluginManager(PluginStore store, IPluginSource source, IPluginPermissionStore permissions, string pusulaVersion, IReadOnlyDictionary<string, UpdateSigningKey>? keys = null, Func<UpdateSignatureState>? pusulaState = null, Func<DateTimeOffset>? now = null)
    {
        // The assignments must come before LoadCachedCatalog, because that method reads _store,
        // _keys and _pusulaState through Revoked and CheckAccepted.
        _store = store; _source = source; _permissions = permissions; _pusulaVersion = pusulaVersion; _keys = keys; _pusulaState = pusulaState ?? (() => UpdateSignatureState.Empty); _now = now ?? (() => DateTimeOffset.UtcNow); Catalog = LoadCachedCatalog();
    }

    /// <summary>Kurulu durum ekranlarının okuyacağı mağaza.</summary>
    public PluginStore Store => _store;

    /// <summary>En son kabul edilmiş imzalı katalog.</summary>
    public PluginCatalog? Catalog { get; private set; }

    /// <summary>Katalog yok mu ya da süresi bitti mi?</summary>
    public bool CatalogExpired
    {
        // Goes through Current so the catalog is first rechecked against today's revocations; a
        // missing catalog counts as expired.
        get { var catalog = Current(); return catalog is null || PluginPolicy.CatalogExpired(catalog, _now()); }
    }

    /// <summary>Mağaza kökündeki katalog önbelleği dosyası.</summary>
    private string CachePath => Path.Combine(_store.Root, CatalogCacheFile);

    /// <summary>Yerel imza durumundaki ve Pusula'nın paylaştığı iptallerin birleşimi.</summary>
    public IReadOnlyCollection<string> Revoked()
        => PluginPolicy.WithSharedRevocations(LoadState(), _pusulaState()).Revoked;

    /// <summary>
    /// A missing file gives the empty state, and so do I/O or access errors while reading it.
    /// </summary>
    private UpdateSignatureState LoadState()
    {
        try { return File.Exists(_store.SignatureStatePath) ? UpdateSignatureState.Read(File.ReadAllBytes(_store.SignatureStatePath)) : UpdateSignatureState.Empty; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return UpdateSignatureState.Empty; }
    }

    /// <summary>
    /// Same union as Revoked, but returns the whole state, so sequences are kept along with
    /// revocations.
    /// </summary>
    private UpdateSignatureState SharedState() => PluginPolicy.WithSharedRevocations(LoadState(), _pusulaState());

    /// <summary>
    /// A null argument is a no-op. Otherwise the state is re-read just before writing, so sequences
    /// and revocations written since are kept. Write failures are swallowed, and those revocations
    /// are simply not persisted this time.
    /// </summary>
    private void RecordRevocations(UpdateSignatureState? revocation)
    {
        if (revocation is null) return;
        try { var current = LoadState(); PluginStore.WriteAtomic(_store.SignatureStatePath, current.WithRevocationsOf(revocation).ToJson()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reads the cache written by RefreshCatalogAsync: kabul_zamani is the acceptance time and
    /// bildirim is the base64 notice. A missing property, bad base64 or bad JSON falls into the
    /// catch and gives no catalog.
    /// </summary>
    private PluginCatalog? LoadCachedCatalog()
    {
        try
        {
            if (!File.Exists(CachePath)) return null;
            using var document = JsonDocument.Parse(File.ReadAllBytes(CachePath));
            var accepted = document.RootElement.GetProperty("kabul_zamani").GetDateTimeOffset();
            var notice = Convert.FromBase64String(document.RootElement.GetProperty("bildirim").GetString()!);
            var revoked = Revoked();
            // The first check uses the full current revocation set; a failure here may be caused
            // only by revocations, which the next step tells apart.
            var check = CheckAccepted(notice, accepted, revoked);
            PluginCatalog? catalog;
            if (!check.Ok)
            {
                // İptaller yüzünden reddedilen katalog, iptalsiz denetimden
                // geçerse imzacısı iptal edilmiş olarak tutulur.
                var local = CheckAccepted(notice, accepted, Array.Empty<string>());
                catalog = (local.Ok && local.Catalog is not null) ? local.Catalog with { SignerRevoked = true } : null;
            }
            else catalog = check.Catalog;
            // Only a usable catalog is remembered, so Current can later recheck the same bytes
            // with the same acceptance time.
            if (catalog is not null) Remember(notice, accepted, revoked);
            return catalog;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidOperationException or FormatException) { return null; }
    }

    /// <summary>
    /// Re-verifies a notice that was already accepted, using the stored sequences each lowered by
    /// one and clamped at zero. For example, a stored sequence of 7 becomes 6, so the same notice
    /// carrying 7 passes the monotonic check again, while an older notice carrying 6 still fails.
    /// </summary>
    private PluginCatalogCheck CheckAccepted(byte[] notice, DateTimeOffset accepted, IReadOnlyCollection<string> revoked)
    {
        // Kabul edilmiş bildirim kayıtlı sayacı zaten içerir; aynı bildirim
        // yeniden geçebilsin diye sayaçlar bir azaltılarak denetlenir.
        var monotonic = new UpdateSignatureState(LoadState().Sequences.ToDictionary(p => p.Key, p => Math.Max(0L, p.Value - 1), StringComparer.Ordinal), revoked.ToList());
        // V1 rows are accepted only here, for already accepted notices; a freshly fetched
        // catalog is checked with them refused.
        return PluginCatalogCheck.Evaluate(notice, monotonic, accepted, _keys, acceptV1Rows: true);
    }

    /// <summary>
    /// Stores the revocation set as a canonical key, so Current can see later whether the set
    /// changed.
    /// </summary>
    private void Remember(byte[] notice, DateTimeOffset accepted, IReadOnlyCollection<string> revoked)
    {
        _notice = notice; _acceptedAt = accepted; _checkedRevoked = RevokedKey(revoked);
    }

    /// <summary>
    /// Sorted with ordinal comparison before joining, so equal sets in any order give the same key;
    /// for example, {"b","a"} and {"a","b"} both give "a,b".
    /// </summary>
    private static string RevokedKey(IEnumerable<string> revoked) => string.Join(',', revoked.Order(StringComparer.Ordinal));

    private PluginCatalog? Current()
    {
        var catalog = Catalog;
        // Nothing to recheck when there is no catalog or no remembered notice. A catalog already
        // flagged as signer-revoked is returned as is, so the flag is never cleared here.
        if (catalog is null || catalog.SignerRevoked || _notice is null) return Catalog;
        // İptal kümesi değiştiyse aynı imzalı bildirim ilk kabul anıyla
        // yeniden denetlenir.
        var revoked = Revoked();
        var key = RevokedKey(revoked);
        // The revocation set is unchanged since the last check, so the earlier result still holds
        // and no signature work is repeated.
        if (key == _checkedRevoked) return catalog;
        // The key is updated before the check, so a set that has already failed is not checked
        // again on every call.
        _checkedRevoked = key;
        // The check uses the original acceptance time, not now, so only a change in revocations
        // can cause a failure here. A failure replaces Catalog with a flagged copy.
        if (!CheckAccepted(_notice, _acceptedAt, revoked).Ok) Catalog = catalog with { SignerRevoked = true };
        return Catalog;
    }

    /// <summary>İmzalı kataloğu alır, denetler ve önbelleğe yazar. Zaten
    /// güncelse ve bir katalog varsa başarılı sayılır, katalog değişmez.
    /// Alma, denetim veya yazma hatası önceki önbelleği değiştirmez.</summary>
    public async Task<PluginCatalogRefresh> RefreshCatalogAsync(CancellationToken cancellationToken)
    {
        // The source returns either bytes or a problem code; null bytes mean the fetch failed, and
        // the fallback code is used when no problem code is given.
        var (problem, bytes) = await _source.CatalogAsync(cancellationToken);
        if (bytes is null) return new PluginCatalogRefresh(false, problem ?? "EKLENTI_KATALOG_ALINAMADI", false);
        // The shared state, with local and Pusula revocations, is used both for the check and for
        // the key passed to Remember below.
        var current = SharedState();
        var now = _now();
        // A freshly fetched catalog is checked against the current time, with V1 rows refused.
        var check = PluginCatalogCheck.Evaluate(bytes, current, now, _keys, acceptV1Rows: false);
        // Runs before the Ok test, so revocations carried by a notice are persisted even when that
        // notice is rejected.
        RecordRevocations(check.Signature?.RevocationState);
        if (!check.Ok)
            return check.AlreadyCurrent && Catalog is not null ? new PluginCatalogRefresh(true, "EKLENTI_KATALOG_GUNCEL", false) : new PluginCatalogRefresh(false, check.Code, false);
        try
        {
            var state = check.Signature?.NewState;
            // The new signature state is merged with what is on disk and written before the cache
            // file; Catalog in memory is not touched until both writes succeed.
            if (state is not null) PluginStore.WriteAtomic(_store.SignatureStatePath, state.MergedWith(LoadState()).ToJson());
            PluginStore.WriteAtomic(CachePath, PluginStore.Json(w => { w.WriteString("kabul_zamani", now); w.WriteString("bildirim", Convert.ToBase64String(bytes)); }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new PluginCatalogRefresh(false, "EKLENTI_KATALOG_YAZILAMADI", false); }
        Catalog = check.Catalog!;
        // Remembered with the revocation set used for this check, so Current skips rechecking
        // until that set changes.
        Remember(bytes, now, current.Revoked);
        return new PluginCatalogRefresh(true, "EKLENTI_KATALOG_TAMAM", true);
    }

    /// <summary>Kurulu eklentinin imzası bugünkü iptallere göre geçerli mi?</summary>
    public bool SignerStands(string id)
        => _store.SignatureStands(id, Revoked());

    /// <summary>Kurulu sürümün katalogdaki durumu; katalog yoksa sorun yok sayılır.</summary>
    public PluginStanding Standing(string id, string version)
        => Catalog is null ? PluginStanding.Fine : PluginPolicy.Standing(Catalog, id, version);

    /// <summary>Katalogda kurulu sürümden daha yeni ve daha önce başarısız
    /// olmamış bir sürüm varsa o kayıt; yoksa <see langword="null"/>.</summary>
    public PluginCatalogEntry? UpdateFor(PluginInstalled installed)
    {
        var catalog = Current();
        // No update is offered when there is no catalog, the signer is revoked or the catalog uses
        // V1 rows.
        var entry = catalog is null || catalog.SignerRevoked || catalog.V1Rows ? null : catalog.Find(installed.Id);
        // The catalog version must compare strictly greater than the installed one, and must not
        // be the version Revert marked as failed.
        return entry is not null
               && NumericVersionComparer.Compare(entry.Version, installed.Manifest.Version) > 0
               && entry.Version != _store.FailedVersion(installed.Id)
            ? entry
            : null;
    }

    /// <summary>Katalogdaki sürümü indirir, özetini ve imzalarını denetler,
    /// <c>dosyalar</c> klasörüne açar ve kurulmaya hazır hale getirir.
    /// Başarısız hazırlık atılır; etkin kurulum değişmez.</summary>
    public async Task<PluginPrepareResult> PrepareAsync(string id, IProgress<(PluginPrepareStage stage, double fraction)>? progress, CancellationToken cancellationToken)
    {
        var catalog = Current();
        if (catalog is null) return new PluginPrepareResult(false, "EKLENTI_KATALOG_YOK", null);
        var installed = _store.Installed(id);
        // The install decision uses the installed version, if any, the Pusula version and the
        // current time.
        var decision = PluginPolicy.CanInstall(catalog, id, installed?.Manifest.Version, _pusulaVersion, _now(), null);
        // Continues only when the decision is Ok and carries an entry; entry is bound from that
        // pattern.
        if (decision is not { Ok: true, Entry: { } entry }) return new PluginPrepareResult(false, decision.Code, null);
        string staging;
        // A fresh staging folder is created per id and version; failure to create it is reported
        // as a write error.
        try { staging = _store.NewStaging(id, entry.Version); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new PluginPrepareResult(false, "EKLENTI_HAZIRLIK_YAZILAMADI", null); }
        // The finally block discards staging unless keep is set, which happens only just before
        // the success return. Every early return, cancellation and caught exception therefore
        // cleans it up.
        var keep = false;
        try
        {
            var zip = Path.Combine(staging, entry.Zip);
            progress?.Report((PluginPrepareStage.Downloading, 0));
            // Download fractions are forwarded as the Downloading stage of the caller's progress.
            var problem = await _source.DownloadAsync(entry, zip, new Progress<double>(f => progress?.Report((PluginPrepareStage.Downloading, f))), cancellationToken);
            if (problem is not null) return new PluginPrepareResult(false, problem, null); // hazırlık atılır, aktif sürüm dokunulmaz
            progress?.Report((PluginPrepareStage.Verifying, 0));
            var (signatureProblem, signature) = await _source.SignatureAsync(entry, cancellationToken);
            if (signature is null) return new PluginPrepareResult(false, signatureProblem ?? "EKLENTI_PAKET_IMZA", null);
            var size = new FileInfo(zip).Length;
            string sha;
            // A lowercase hex SHA-256 of the downloaded file; the comparison below ignores case
            // anyway.
            await using (var stream = File.OpenRead(zip)) sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken));
            // Revocations carried by the package signature are recorded first, so the state
            // reloaded on the next line already includes them.
            RecordRevocations(UpdateSignature.PackageRevocationState(signature, SharedState(), _keys));
            var state = SharedState(); var revoked = state.Revoked; var now = _now();
            // Both the byte size and the hash must match the catalog entry before any signature
            // work is done.
            if (size != entry.Size || !string.Equals(sha, entry.Sha256, StringComparison.OrdinalIgnoreCase)) return new PluginPrepareResult(false, "EKLENTI_PAKET_OZET", null);
            // Signatures larger than 16 KiB (16,384 bytes) are rejected without being parsed.
            if (signature.Length > 16 * 1024 || !UpdateSignature.VerifyPackage(signature, sha, entry.Zip, _keys, revoked, state, now)) return new PluginPrepareResult(false, "EKLENTI_PAKET_IMZA", null);
            progress?.Report((PluginPrepareStage.Unpacking, 0));
            var files = Path.Combine(staging, "dosyalar");
            // Extract returns a problem code, or null on success.
            var unpacked = PluginPackage.Extract(zip, files);
            if (unpacked is not null) return new PluginPrepareResult(false, unpacked, null);
            var manifest = PluginStore.ReadManifest(files, out _);
            if (manifest is null) return new PluginPrepareResult(false, "EKLENTI_MANIFEST_GECERSIZ", null);
            // Binds the catalog entry, the package hash and size, the signature and the unpacked
            // manifest together.
            var signed = PluginTrust.VerifyPackage(entry, entry.Zip, size, sha, signature, manifest, _keys, revoked, now, state);
            if (!signed.Ok) return new PluginPrepareResult(false, signed.Code, null);
            // An optional SHA256SUMS.txt.imza inside the package, at most 16 KiB, contributes its
            // revocations. The state is reloaded either way before the file check.
            var sumsSignature = Path.Combine(files, "SHA256SUMS.txt.imza"); if (File.Exists(sumsSignature) && new FileInfo(sumsSignature).Length <= 16 * 1024) RecordRevocations(UpdateSignature.PackageRevocationState(File.ReadAllBytes(sumsSignature), SharedState(), _keys)); state = SharedState();
            // Checks the unpacked files against the manifest under the refreshed revocation set.
            var verified = PluginPackage.VerifyFiles(files, manifest, _keys, state.Revoked, at: now, state: state);
            if (!verified.Ok) return new PluginPrepareResult(false, verified.Code, null);
            // Eklentinin istediği en düşük Pusula sürümü karşılanmalı.
            if (NumericVersionComparer.Compare(_pusulaVersion, manifest.MinPusula) < 0) return new PluginPrepareResult(false, "EKLENTI_MIN_PUSULA", null);
            // Şema başka bir kurulu eklentide ya da başka bir sahipte ise kurulmaz.
            if (_store.List().Any(p => p.Id != id && p.Manifest.Data.Schema == manifest.Data.Schema)) return new PluginPrepareResult(false, "EKLENTI_SEMA_AYRILMIS", null);
            var owner = _store.SchemaOwner(manifest.Data.Schema);
            // A recorded schema owner other than this id blocks installation even when no
            // installed plugin uses that schema.
            if (owner is not null && owner != id) return new PluginPrepareResult(false, "EKLENTI_SEMA_AYRILMIS", null);
            // Bu eklenti için yarım kalmış bir silme varsa hazırlık kabul edilmez.
            if (_store.PendingDeletion(id) is not null) return new PluginPrepareResult(false, "EKLENTI_SILME_SURUYOR", null);
            // Rejects the package when any declared dependency is not currently installed.
            if (manifest.Dependencies.FirstOrDefault(d => _store.Installed(d.Id) is null) is { }) return new PluginPrepareResult(false, "EKLENTI_BAGIMLILIK_EKSIK", null);
            // The zip is deleted only after every check passes, so staging keeps just the unpacked
            // files.
            File.Delete(zip);
            // A fresh install has no consent comparison and always needs consent; an update needs
            // it only when Compare says so. VerifiedAt is passed on to Place in Commit.
            var consent = installed is null ? null : PluginConsentPolicy.Compare(installed.Manifest, manifest);
            keep = true; return new PluginPrepareResult(true, "EKLENTI_HAZIR", new PluginPrepared(entry, manifest, staging, installed?.Manifest, consent, consent is null || consent.NeedsConsent){VerifiedAt = now});
        }
        catch (OperationCanceledException) { return new PluginPrepareResult(false, "EKLENTI_IPTAL", null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { return new PluginPrepareResult(false, "EKLENTI_HAZIRLIK_YAZILAMADI", null); }
        finally { if (!keep) _store.DiscardStaging(staging); }
    }

    /// <summary>Arayüz kabul etmedi: ön alan boşa harcanmasın diye temizlenir.</summary>
    public void Discard(PluginPrepared prepared) => _store.DiscardStaging(prepared.Staging);

    /// <summary>Kabul edilen hazırlığı kurar veya günceller ve izin kararlarını
    /// kaydeder. İsteğe bağlı izinler verilmezse önceki onaylar korunur.</summary>
    public PluginOperationResult Commit(PluginPrepared prepared, IReadOnlySet<string>? optionalGranted)
    {
        // Checked before taking the lock, and staging is kept, so the caller can ask for consent
        // and call Commit again, or call Discard.
        if (prepared.NeedsConsent && optionalGranted is null)
            return new PluginOperationResult(false, "EKLENTI_ONAY_GEREKLI");
        // A null gate means another operation holds the store lock; staging is kept in that case
        // too.
        using var gate = _store.TryLock(); if (gate is null) return new PluginOperationResult(false, "EKLENTI_ISLEM_SURUYOR");
        var manifest = prepared.Manifest;
        // Effective grants are all required codes plus optional ones, filtered to codes the
        // manifest declares. For example, with required A, optional B and C, and earlier grants B
        // and D, a null optionalGranted gives {A, B}; D is dropped.
        var requests = manifest.Permissions.Where(p => p.Required).Select(p => p.Code).Concat(optionalGranted is null ? _permissions.Granted(manifest.Id).Where(c => manifest.Permissions.Any(p => p.Code == c)) : optionalGranted.Where(c => manifest.Permissions.Any(p => p.Code == c)));
        var effective = requests.ToHashSet(StringComparer.Ordinal);
        // A schema claimed by someone else discards staging, since this preparation can no longer
        // be used.
        if (!_store.ClaimSchema(manifest)) { _store.DiscardStaging(prepared.Staging); return new PluginOperationResult(false, "EKLENTI_SEMA_AYRILMIS"); }
        // The mode string and VerifiedAt are recorded with the placement; a non-null result is a
        // problem code.
        var placed = _store.Place(prepared.Staging, manifest, prepared.IsUpdate ? "guncelle" : "kur", prepared.VerifiedAt);
        // Yerleştirme başarılı da olsa başarısız da olsa hazırlık klasörü silinir.
        _store.DiscardStaging(prepared.Staging);
        if (placed is not null) return new PluginOperationResult(false, placed);
        // Yeni manifestte artık bulunmayan izinler iptal olarak kaydedilir.
        var updatedAt = _now();
        // The granted list is snapshotted with ToArray before Append writes to the same permission
        // store.
        foreach (var code in _permissions.Granted(manifest.Id).ToArray().Where(c => manifest.Permissions.All(p => p.Code != c)))
            _permissions.Append(new PluginPermissionRecord(manifest.Id, manifest.Version, code, PluginPermissionDecision.Revoked, PluginPermissionSource.Update, 0, updatedAt));
        // Records the decision for every effective code; the source depends on whether this is an
        // update or an install.
        PluginConsentPolicy.RecordDecision(
            _permissions, manifest, effective, prepared.IsUpdate ? PluginPermissionSource.Update : PluginPermissionSource.Install, updatedAt);
        return new PluginOperationResult(true, prepared.IsUpdate ? "EKLENTI_GUNCELLENDI" : "EKLENTI_KURULDU");
    }

    /// <summary>Veri silmeyi çökmeye dayanıklı iki aşamayla yürütür: önce
    /// <c>veri</c> aşamasında şema kaldırılır, sonra <c>dosya</c> aşamasında
    /// dosyalar silinir. Yarım kalmış <c>dosya</c> aşaması doğrudan tamamlanır.</summary>
    private async Task<string?> DeleteDataAsync(string id, string schema, string name, IPluginDataRemover remover, CancellationToken cancellationToken)
    {
        var pending = _store.PendingDeletion(id);
        if (pending is not { Stage: "dosya" })
        {
            try { _store.MarkForDeletion(new PluginDeletion(id, schema, name, "veri")); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "EKLENTI_VERI_SILINEMEDI"; }
            var problem = await remover.RemoveAsync(id, schema, cancellationToken).ConfigureAwait(false);
            if (problem is not null)
            {
                if (pending is null) _store.ClearDeletion(id);
                return problem;
            }
            _store.MarkForDeletion(new PluginDeletion(id, schema, name, "dosya"));
        }
        // Returns the problem code from finishing the file stage, or null on success.
        return _store.FinishDeletion(id);
    }

    /// <summary>Kurulu olmayan bir eklentiden geride kalan veriyi siler.</summary>
    public async Task<PluginOperationResult> DeleteLeftoverAsync(string id, IPluginDataRemover remover, CancellationToken cancellationToken)
    {
        // These checks run before the lock is taken, so they do not block other operations.
        if (_store.Installed(id) is not null) return new PluginOperationResult(false, "EKLENTI_KURULU");
        var left = _store.Leftovers().FirstOrDefault(l => l.Id == id);
        if (left is null) return new PluginOperationResult(false, "EKLENTI_VERI_YOK");
        using var gate = _store.TryLock(); if (gate is null) return new PluginOperationResult(false, "EKLENTI_ISLEM_SURUYOR");
        var problem = await DeleteDataAsync(id, left.Schema, left.Name, remover, cancellationToken).ConfigureAwait(false);
        return problem is null ? new PluginOperationResult(true, "EKLENTI_VERI_SILINDI") : new PluginOperationResult(false, problem);
    }

    /// <summary>Bir eklentinin izni kapatıldığında eklenti kimliği ve izin
    /// koduyla bildirilir.</summary>
    public event Action<string, string>? PermissionRevoked;

    /// <summary>Kurulu eklentinin bir iznini açar veya kapatır. Zorunlu izin
    /// kapatılamaz.</summary>
    public PluginOperationResult SetPermission(string id, string permission, bool on)
    {
        var installed = _store.Installed(id);
        if (installed is null) return new PluginOperationResult(false, "EKLENTI_KURULU_DEGIL");
        var entry = installed.Manifest.Permissions.FirstOrDefault(p => p.Code == permission);
        // The permission must be declared by the manifest and be one that PluginPermissionCatalog
        // records.
        if (entry is null || !PluginPermissionCatalog.IsRecorded(permission)) return new PluginOperationResult(false, "EKLENTI_IZIN_YOK");
        if (!on && entry.Required) return new PluginOperationResult(false, "EKLENTI_IZIN_ZORUNLU");
        // Asking for the current state succeeds without writing a record or raising the event.
        if (_permissions.IsGranted(id, permission) == on) return new PluginOperationResult(true, "EKLENTI_IZIN_DEGISMEDI");
        if (!PluginConsentPolicy.Set(_permissions, installed.Manifest, permission, on, _now())) return new PluginOperationResult(false, "EKLENTI_IZIN_YOK");
        // The event fires only when turning a permission off, and only after the store accepted
        // the change.
        if (!on) PermissionRevoked?.Invoke(id, permission);
        return new PluginOperationResult(true, "EKLENTI_IZIN_KAYDEDILDI");
    }

    /// <summary>Kurulu eklentinin verisini sıfırlar; kurulum yerinde kalır.
    /// Ona bağımlı bir eklenti varsa ya da başka bir silme sürüyorsa reddedilir.</summary>
    public async Task<PluginOperationResult> ResetDataAsync(string id, IPluginDataRemover remover, CancellationToken cancellationToken)
    {
        var installed = _store.Installed(id);
        if (installed is null) return new PluginOperationResult(false, "EKLENTI_KURULU_DEGIL");
        // Any installed plugin that lists this id as a dependency blocks the reset; this is
        // checked before locking.
        if (_store.List().Any(p => p.Manifest.Dependencies.Any(d => d.Id == id)))
            return new PluginOperationResult(false, "EKLENTI_BAGIMLISI_VAR");
        using var gate = _store.TryLock(); if (gate is null) return new PluginOperationResult(false, "EKLENTI_ISLEM_SURUYOR");
        var schema = installed.Manifest.Data.Schema; var pending = _store.PendingDeletion(id);
        // A pending sifirla mark, left by an interrupted reset, may be resumed; any other pending
        // deletion blocks the reset.
        if (pending is not null && pending.Stage != "sifirla") return new PluginOperationResult(false, "EKLENTI_SILME_SURUYOR");
        try { _store.MarkForDeletion(new PluginDeletion(id, schema, installed.Manifest.Name, "sifirla")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return new PluginOperationResult(false, "EKLENTI_VERI_SILINEMEDI"); }
        var problem = await remover.RemoveAsync(id, schema, cancellationToken).ConfigureAwait(false);
        // The mark is cleared only if this call created it; otherwise it stays, so the reset can
        // be resumed later.
        if (problem is not null) { if (pending is null) _store.ClearDeletion(id); return new PluginOperationResult(false, problem); }
        // ResetData completes the reset and returns a problem code, or null on success.
        var reset = _store.ResetData(id);
        return reset is null ? new PluginOperationResult(true, "EKLENTI_VERI_SIFIRLANDI") : new PluginOperationResult(false, reset);
    }

    /// <summary>Bir önceki kurulu sürüme döner.</summary>
    public PluginOperationResult Revert(string id)
    {
        using var gate = _store.TryLock(); if (gate is null) return new PluginOperationResult(false, "EKLENTI_ISLEM_SURUYOR");
        // The pointer is read before Revert, so position holds the version being left behind.
        var position = _store.ReadPointer(id);
        var problem = _store.Revert(id);
        if (problem is not null) return new PluginOperationResult(false, problem);
        // Geri alınan sürüm başarısız sayılır; bir daha güncelleme olarak önerilmez.
        if (position is not null) _store.MarkFailed(id, position.Version);
        return new PluginOperationResult(true, "EKLENTI_GERI_ALINDI");
    }

    /// <summary>Eklentiyi kaldırır; istenirse verisini de siler. Verilmiş
    /// izinleri iptal olarak kaydedilir.</summary>
    public async Task<PluginOperationResult> RemoveAsync(string id, bool deleteData, IPluginDataRemover? remover, CancellationToken cancellationToken)
    {
        var installed = _store.Installed(id);
        if (installed is null) return new PluginOperationResult(false, "EKLENTI_KURULU_DEGIL");
        // Removal is refused while any installed plugin depends on this id; this is checked before
        // locking.
        if (_store.List().Where(p => p.Manifest.Dependencies.Any(d => d.Id == id)).ToList() is { Count: > 0 }) return new PluginOperationResult(false, "EKLENTI_BAGIMLISI_VAR");
        using var gate = _store.TryLock(); if (gate is null) return new PluginOperationResult(false, "EKLENTI_ISLEM_SURUYOR");
        string? problem;
        if (deleteData)
        {
            // Deleting data needs a remover; without one, nothing is changed.
            if (remover is null) return new PluginOperationResult(false, "EKLENTI_VERI_SILINEMEDI");
            problem = await DeleteDataAsync(id, installed.Manifest.Data.Schema, installed.Manifest.Name, remover, cancellationToken).ConfigureAwait(false);
            // Only this code stops before permissions are revoked; any other problem from
            // DeleteDataAsync falls through and is returned at the end.
            if (problem == "EKLENTI_VERI_SILINEMEDI") return new PluginOperationResult(false, problem);
        }
        else problem = _store.RemoveCode(id);
        // Every currently granted permission gets a revoked record with the Settings source,
        // whatever problem was reported above.
        var revokedAt = _now(); foreach (var code in _permissions.Granted(id)) _permissions.Append(new PluginPermissionRecord(id, installed.Manifest.Version, code, PluginPermissionDecision.Revoked, PluginPermissionSource.Settings, 0, revokedAt));
        return problem is null ? new PluginOperationResult(true, deleteData ? "EKLENTI_KALDIRILDI_VERI_SILINDI" : "EKLENTI_KALDIRILDI_VERI_KALDI") : new PluginOperationResult(false, problem);
    }
}
