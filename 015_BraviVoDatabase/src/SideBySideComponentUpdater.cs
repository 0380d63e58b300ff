/*
 * Upgrades an installed component by installing the new version into its own directory beside the
 * old one and activating it only after a health check. It can also roll back to an earlier
 * installed version. UpdateAsync runs StageAsync, which installs through ComponentInstaller
 * without touching the active version, and then ApplyAsync, which checks health, activates through
 * ComponentState and prunes other version directories. RollbackAsync scans the root for version
 * directories, picks the one whose marker has the highest sequence, and activates it after its own
 * health check. Every path reports a SideBySideUpdateOutcome with a code.
 */
namespace BraviVo.Database;

using BraviVo.Core;

// Yan yana / eski-kaybetmeyen yükseltici.
//
// Yeni sürüm kendi sürüm dizinine kurulur. Yükseltme sırasında eski sürüm
// dizinine dokunulmaz; sağlık doğrulaması geçmeden yeni sürüm etkinleşmez.
public sealed class SideBySideComponentUpdater
{
    private readonly ComponentInstaller _installer;
    private readonly ComponentState _state;
    /// <summary>
    /// Made absolute once here; version directories are enumerated directly beneath it.
    /// </summary>
    private readonly string _root;
    private readonly ComponentProfile _profile;
    private readonly IComponentHealth _health;
    /// <summary>
    /// An injectable clock that defaults to UTC now. It stamps the activation time when rolling
    /// back.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Prefix for profile-specific codes, computed the same way ComponentRuntime computes it.
    /// </summary>
    private readonly string _prefix;

    public SideBySideComponentUpdater(
        ComponentInstaller installer,
        ComponentState state,
        string root,
        ComponentProfile profile,
        IComponentHealth health,
        Func<DateTimeOffset>? now = null)
    {
        _installer = installer;
        _state = state;
        _root = Path.GetFullPath(root);
        _profile = profile;
        _health = health;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _prefix = ComponentRuntime.CodePrefix(profile);
    }

    public async Task<SideBySideUpdateOutcome> UpdateAsync(
        IProgress<ComponentProgress> progress,
        CancellationToken cancellationToken,
        bool allowLineChange = false)
    {
        (SideBySideUpdateOutcome stageOutcome, SideBySideStaged? staged) =
            await StageAsync(progress, cancellationToken, allowLineChange).ConfigureAwait(false);
        // A non-null staged value comes only with the COMPONENT_STAGED outcome; in every other
        // case the staging outcome is final.
        return staged is null ? stageOutcome : await ApplyAsync(staged, cancellationToken).ConfigureAwait(false);
    }

    // Hazırlama adımı etkin sürümü değiştirmez; yalnız yeni sürümü kurar.
    public async Task<(SideBySideUpdateOutcome Outcome, SideBySideStaged? Staged)> StageAsync(
        IProgress<ComponentProgress> progress,
        CancellationToken cancellationToken,
        bool allowLineChange = false)
    {
        // Staging needs an existing installation, because the installer's manifest check compares
        // against its major line.
        var previous = _state.Installed;
        if (previous is null)
        {
            return (new SideBySideUpdateOutcome(false, "COMPONENT_NOT_INSTALLED", null, false, null), null);
        }
        // Otomatik yükseltme major sürümü değiştirmez; `allowLineChange` bunu
        // bilerek geçer.
        var install = await _installer.InstallAsync(
            progress, cancellationToken,
            new ComponentInstallOptions(
                false,
                manifest => !allowLineChange && manifest.Line != previous.PgMajor
                    ? "COMPONENT_MAJOR_UPDATE" : null))
            .ConfigureAwait(false);
        if (install.AlreadyCurrent)
        {
            return (new SideBySideUpdateOutcome(true, "COMPONENT_ALREADY_CURRENT", previous.Version, true, null), null);
        }
        // If any piece of the install result is missing, it is treated as a failure and the
        // installer's own code is passed through.
        if (!install.Ok || install.Installed is null || install.NewSignature is null || install.Directory is null)
        {
            return (new SideBySideUpdateOutcome(false, install.Code, null, false, null), null);
        }
        var next = install.Installed;
        // An install that produced the same version as the active one is treated as already
        // current, so nothing is staged or activated.
        if (string.Equals(next.Version, previous.Version, StringComparison.Ordinal))
        {
            return (new SideBySideUpdateOutcome(true, "COMPONENT_ALREADY_CURRENT", previous.Version, true, null), null);
        }
        // The outcome names the new version. The directory and signature travel in
        // SideBySideStaged for ApplyAsync.
        return (
            new SideBySideUpdateOutcome(true, "COMPONENT_STAGED", next.Version, false, null),
            new SideBySideStaged(next, install.NewSignature, install.Directory));
    }

    // Sağlık doğrulaması geçerse hazırlanan sürüm etkinleştirilir; olmazsa
    // hazırlanan dizin silinir ve önceki sürüm etkin kalır.
    public async Task<SideBySideUpdateOutcome> ApplyAsync(
        SideBySideStaged staged,
        CancellationToken cancellationToken)
    {
        // State is read again because ApplyAsync is public and may run separately from StageAsync,
        // after the active version has changed.
        var previous = _state.Installed;
        if (previous is null)
        {
            return new SideBySideUpdateOutcome(false, "COMPONENT_NOT_INSTALLED", null, false, null);
        }
        if (string.Equals(staged.Version, previous.Version, StringComparison.Ordinal))
        {
            return new SideBySideUpdateOutcome(true, "COMPONENT_ALREADY_CURRENT", previous.Version, true, null);
        }
        (bool healthy, string? detail) =
            await _health.CheckAsync(staged.Directory, cancellationToken).ConfigureAwait(false);
        if (!healthy)
        {
            // Only the staged directory is deleted; the previous version stays active, and the
            // outcome carries the health detail.
            TryDeleteDirectory(staged.Directory);
            return new SideBySideUpdateOutcome(
                false, _prefix + "UPDATE_ROLLED_BACK", previous.Version, false, detail);
        }
        // Pruning runs after activation and swallows access errors, so it cannot block the switch.
        // Keeping both the new and the replaced version leaves RollbackAsync a target later.
        _state.Activate(staged.Installed, staged.Signature);
        Prune(staged.Version, previous.Version);
        return new SideBySideUpdateOutcome(true, "COMPONENT_UPDATED", staged.Version, false, null);
    }

    // Elle geri dönüş: işaretçisindeki sıra numarası en büyük olan önceki
    // sürümü seçer (sürüm dizin adına güvenmez); ayrı bir sağlık doğrulaması
    // eski sürümü de sınar, bozuksa etkin olana dokunmadan durur.
    public async Task<SideBySideUpdateOutcome> RollbackAsync(CancellationToken cancellationToken)
    {
        var current = _state.Installed;
        if (current is null)
        {
            return new SideBySideUpdateOutcome(false, "COMPONENT_NOT_INSTALLED", null, false, null);
        }
        InstalledPgComponent? target = null;
        try
        {
            // Candidates are directories named as a valid version, other than the current one,
            // whose marker reads cleanly. For example, markers with sequences 7 and 9 select the
            // one with 9, regardless of how the names sort.
            foreach (var directory in Directory.EnumerateDirectories(_root))
            {
                var version = Path.GetFileName(directory);
                if (version == current.Version || !_profile.IsVersion(version))
                {
                    continue;
                }
                var installed = ComponentMarker.Read(directory, _profile);
                if (installed is null)
                {
                    continue;
                }
                if (target is null || installed.Sequence > target.Sequence)
                {
                    target = installed;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed enumeration ends the rollback before anything has changed.
            return new SideBySideUpdateOutcome(false, "COMPONENT_IO_ERROR", null, false, null);
        }
        if (target is null)
        {
            return new SideBySideUpdateOutcome(
                false, _prefix + "NO_PREVIOUS_VERSION", null, false, null);
        }
        (bool healthy, string? detail) =
            await _health.CheckAsync(_installer.VersionDirectory(target.Version), cancellationToken)
                .ConfigureAwait(false);
        // The target is checked in the installer's directory for its version. On failure the
        // current version stays active and unchanged.
        if (!healthy)
        {
            return new SideBySideUpdateOutcome(
                false, _prefix + "ROLLBACK_FAILED", current.Version, false, detail);
        }
        // The target's marker record is reused with a fresh activation time, and the signature
        // state now held by ComponentState is passed on unchanged.
        _state.Activate(target with { ActivatedAt = _now() }, _state.Signature);
        // After the switch, the directory of the version that was current is removed on a
        // best-effort basis.
        TryDeleteDirectory(_installer.VersionDirectory(current.Version));
        return new SideBySideUpdateOutcome(true, "COMPONENT_ROLLED_BACK", target.Version, false, null);
    }

    // Bilinmeyen yan dizinlere dokunulmaz; yalnız sürüm adı olarak tanınan
    // dizinler temizlenir.
    private void Prune(string activeVersion, string previousVersion)
    {
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(_root))
            {
                var version = Path.GetFileName(directory);
                // Only version-named directories other than the active and previous ones are
                // deleted. For example, with three installed versions, the oldest one is removed
                // after an update.
                if (_profile.IsVersion(version)
                    && version != activeVersion && version != previousVersion)
                {
                    TryDeleteDirectory(directory);
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A missing directory is skipped and access failures are ignored, so callers treat deletion as
    /// best effort.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// An already-current result is reported with Ok and AlreadyCurrent both set. Version, when
/// present, names the version active or staged after the call. Detail carries the health check's
/// explanation.
/// </summary>
public sealed record SideBySideUpdateOutcome(bool Ok, string Code, string? Version, bool AlreadyCurrent, string? Detail);

/// <summary>Kurulmuş ama henüz etkinleşmemiş yeni sürüm.</summary>
public sealed record SideBySideStaged(InstalledPgComponent Installed, UpdateSignatureState Signature, string Directory)
{
    public string Version => Installed.Version;
}
