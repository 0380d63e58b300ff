using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BraviVo.Core;

namespace BraviVo.Database;

public sealed record ComponentProgress(ComponentStage Stage, double Fraction);

/// <summary>Trial: the notice and the package must be trial ones. Gate: a code refuses the manifest.</summary>
public sealed record ComponentInstallOptions(bool Trial, Func<ComponentManifest, string?>? Gate = null);

/// <summary>
/// Installed and NewSignature are set on success; the caller activates them unless the installer
/// did (a first install, or one whose active folder is gone).
/// </summary>
public sealed record ComponentInstallResult(
    bool Ok,
    string Code,
    InstalledPgComponent? Installed,
    UpdateSignatureState? NewSignature,
    bool AlreadyCurrent,
    string? Directory,
    ComponentManifest? Manifest);

public sealed partial class ComponentInstaller
{
    private const int MaxNoticeBytes = 64 * 1024, MaxSignatureBytes = 16 * 1024;

    /// <summary>
    /// Reads the signed notice, checks it, downloads the package and its signature, verifies both,
    /// unpacks into a temporary folder and moves it into the version folder with its KURULDU marker.
    /// </summary>
    public async Task<ComponentInstallResult> InstallAsync(IProgress<ComponentProgress>? progress,
        CancellationToken cancellationToken, ComponentInstallOptions? options = null)
    {
        var trial = options?.Trial ?? false;
        try
        {
            Directory.CreateDirectory(_root);
            var (noticeError, notice) = await GetSmallAsync(_profile.ManifestUrl, MaxNoticeBytes, cancellationToken).ConfigureAwait(false);
            if (notice is null)
                return Fail(noticeError!);
            var check = ComponentManifestCheck.Evaluate(notice, _state.Signature, _now(), _pusulaVersion, _supportedSchema,
                _keys, _profile, trial);
            // The same sequence as the one recorded means the active version is the current one.
            if (check.AlreadyCurrent)
                return new(true, "COMPONENT_ALREADY_CURRENT", _state.Installed, null, true, ActiveDirectory, null);
            if (!check.Ok || check.Manifest is not { } manifest)
                return Fail(check.Code);
            if (options?.Gate?.Invoke(manifest) is { } refused)
                return Fail(refused);
            var signatureState = check.Signature.NewState;
            var directory = VersionDirectory(manifest.Version);
            // A folder finished earlier from this very package (a staged update) is used as it is.
            if (IsInstalled(directory) && MarkerMatches(directory, manifest) && ComponentMarker.Read(directory, _profile) is { } present)
                return Finish(present, signatureState, directory, manifest, progress);
            if (_freeBytes(_root) < manifest.Size + manifest.UnpackedSize)
                return Fail("COMPONENT_DISK_SPACE");
            CleanUp();

            var (signatureError, signature) = await GetSmallAsync(manifest.SignatureUrl, MaxSignatureBytes, cancellationToken).ConfigureAwait(false);
            if (signature is null)
                return Fail(signatureError!);
            var part = Path.Combine(_root, manifest.FileName + ".part");
            _state.SetStage(ComponentStage.Downloading);
            progress?.Report(new ComponentProgress(ComponentStage.Downloading, 0));
            var downloadError = await DownloadAsync(manifest.PackageUrl, part, manifest.Size, progress, cancellationToken).ConfigureAwait(false);
            if (downloadError is not null)
                return Fail(downloadError);

            string sha;
            using (var stream = File.OpenRead(part))
                sha = Convert.ToHexStringLower(SHA256.HashData(stream));
            // A wrong or unsigned package is deleted, so the next try downloads it again.
            if (sha != manifest.Sha256)
            {
                TryDelete(part);
                return Fail("COMPONENT_HASH_MISMATCH");
            }
            if (!(trial
                    ? UpdateSignature.VerifyTrialPackage(signature, sha, manifest.FileName, _keys)
                    : UpdateSignature.VerifyPackage(signature, sha, manifest.FileName, _keys, state: signatureState)))
            {
                TryDelete(part);
                return Fail("COMPONENT_SIGNATURE_INVALID");
            }
            _state.SetStage(ComponentStage.Verified);
            progress?.Report(new ComponentProgress(ComponentStage.Verified, 1));

            var staging = Path.Combine(_root, manifest.Version + ".gecici");
            TryDeleteDirectory(staging);
            Directory.CreateDirectory(staging);
            var unpackError = ComponentPackage.Extract(part, staging, manifest.UnpackedSize, _profile);
            var sumsSha = "";
            unpackError ??= ComponentPackage.Verify(staging, out sumsSha, _profile, manifest.Version);
            if (unpackError is not null)
            {
                TryDeleteDirectory(staging);
                return Fail(unpackError);
            }
            var installedAt = _now();
            File.WriteAllBytes(Path.Combine(staging, ComponentMarker.FileName + ".imza"), signature);
            // The marker is written last and the folder moved in one step, so a version folder with
            // a marker is always complete.
            File.WriteAllText(Path.Combine(staging, ComponentMarker.FileName), new JsonObject
            {
                ["surum"] = manifest.Version,
                ["sira"] = manifest.Sequence,
                ["pgAna"] = manifest.PgMajor,
                ["paket"] = manifest.FileName,
                ["paketSha256"] = sha,
                ["listeSha256"] = sumsSha,
                ["kuruldu"] = installedAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            }.ToJsonString(), new UTF8Encoding(false));
            TryDeleteDirectory(directory);
            Directory.Move(staging, directory);
            TryDelete(part);
            _state.SetStage(ComponentStage.Unpacked);
            progress?.Report(new ComponentProgress(ComponentStage.Unpacked, 1));
            return Finish(new InstalledPgComponent(manifest.Version, manifest.Sequence, manifest.PgMajor, installedAt),
                signatureState, directory, manifest, progress);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Fail("COMPONENT_IO_ERROR");
        }
    }

    /// <summary>With no working active version the new one is activated here; otherwise the updater decides.</summary>
    private ComponentInstallResult Finish(InstalledPgComponent installed, UpdateSignatureState signature, string directory,
        ComponentManifest manifest, IProgress<ComponentProgress>? progress)
    {
        if (ActiveDirectory is null)
        {
            _state.Activate(installed, signature);
            progress?.Report(new ComponentProgress(ComponentStage.Active, 1));
        }
        return new(true, "COMPONENT_INSTALLED", installed, signature, false, directory, manifest);
    }
}
