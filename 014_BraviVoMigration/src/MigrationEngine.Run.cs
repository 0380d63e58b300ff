/*
 * Drives the move from the legacy installation to the new one as a saved state machine. Each step
 * is written through Save before the next begins, so a later start can resume from the Committing
 * or RollingBack step found in the store. RunUnlockedAsync dispatches on the plan's action, runs
 * install, copy and staging, and then hands off to CommitAsync. Any non-cancellation error in
 * either method goes through FailAsync, which records the failure, marks RollingBack, rolls back
 * and returns the exception to throw. FinalizeCoreAsync runs after commit and does each
 * post-commit task once, guarded by a flag saved right after it.
 */
namespace BraviVo.Migration;

public sealed partial class MigrationEngine
{
    /// <summary>
    /// Planın adımlarını göç kilidi altında yürütür: kur, kopyala, doğrula, yerine taşı; bir köprü
    /// sonra yeni uygulamayı başlatır. Kayıttan önceki her hata geri alınır.
    /// </summary>
    private async Task<MigrationRunResult> RunUnlockedAsync(MigrationPlan plan, CancellationToken cancellationToken)
    {
        // The store may return null when no earlier attempt was saved; the null-conditional reads
        // and NewAttempt below allow for that.
        var state = _store.Load();
        switch (plan.Action)
        {
            case MigrationAction.None:
                return new MigrationRunResult(MigrationOutcome.Continue, "GOC_NOT_NEEDED");
            case MigrationAction.Legacy:
                // The code of an earlier recorded failure, if any, is passed on as the reason the
                // legacy program keeps running.
                return new MigrationRunResult(MigrationOutcome.ContinueLegacy, state?.FailureCode ?? "GOC_LEGACY");
            // From the old folder the moved data belongs to the new program; from the new folder a
            // failed move leaves the old program in charge.
            case MigrationAction.RedirectToOld or MigrationAction.RedirectToNew:
                return plan.Mode == MigrationMode.Bridge
                    ? Launch(state, "GOC_ALREADY_MOVED")
                    : StartOld(state?.FailureCode ?? "GOC_FAILED");
            // A rollback cut short is finished first, then the originally recorded failure is
            // thrown again with its transient flag.
            case MigrationAction.Resume when state is { Step: MigrationStep.RollingBack }:
                await RollbackAsync(state, cancellationToken);
                throw new MigrationFailure(state.FailureCode ?? "GOC_ROLLED_BACK", state.FailureTransient);
            case MigrationAction.Resume when state is { Step: MigrationStep.Committing }:
                // Legacy copies are closed and locked again before a resumed commit. A Resume at
                // any other step, or with no saved state, matches neither guard and falls through
                // to a fresh attempt.
                await TakeLegacyAsync(cancellationToken);
                return await CommitAsync(plan.Mode, state, cancellationToken);
        }

        // Every action not returned above reaches this point, and the attempt builds on the saved
        // state or on a blank one.
        var attempt = NewAttempt(plan.Mode, state ?? new MigrationState());
        try
        {
            Begin(attempt);
            await TakeLegacyAsync(cancellationToken);
            await InstallAsync(plan.Mode, attempt, cancellationToken);
            attempt.Step = MigrationStep.Installed;
            Save(attempt, "installed");
            attempt.Step = MigrationStep.Copying;
            // The flag is saved before Stage runs, so a crash in the middle of the copy still
            // leaves it recorded.
            attempt.DataCopyStarted = true;
            Save(attempt, "copying");
            Stage(attempt, cancellationToken);
            // Committing is saved before CommitAsync is called, which lets a later Resume jump
            // straight to the commit through the case above.
            attempt.Step = MigrationStep.Committing;
            Save(attempt, "committing");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so a cancelled run keeps its last saved step
            // and can be resumed. Other errors roll back inside FailAsync before its failure is
            // thrown.
            throw await FailAsync(attempt, error, cancellationToken);
        }
        return await CommitAsync(plan.Mode, attempt, cancellationToken);
    }

    /// <summary>Running old copies are closed and their locks held, so none starts during the move.</summary>
    /// <remarks>On a resumed commit a failure here rolls nothing back; the next start resumes again.</remarks>
    private async Task TakeLegacyAsync(CancellationToken cancellationToken)
    {
        await CloseLegacyInstancesAsync(cancellationToken);
        // A null from HoldLegacyLocks means the locks could not be held; the failure is marked
        // transient. Locks that are held stay in _carriedLegacyLocks after this method returns.
        _carriedLegacyLocks = HoldLegacyLocks() ?? throw new MigrationFailure("GOC_OLD_APP_RUNNING", true);
    }

    private async Task<MigrationRunResult> CommitAsync(MigrationMode mode, MigrationState state, CancellationToken cancellationToken)
    {
        try
        {
            // Old data that changed after the copy would be lost by the move.
            if (VerifyUnchanged(state) is { } changed) throw new MigrationFailure(changed, true);
            Commit(state);
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            throw await FailAsync(state, error, cancellationToken);
        }
        // Committed is saved only after Commit has succeeded, with WelcomePending set in the same
        // save.
        state.Step = MigrationStep.Committed;
        state.CommittedAt = _now();
        state.WelcomePending = true;
        Save(state, "committed");
        // The new program finishes the move at its own start (FinalizeAsync).
        return mode == MigrationMode.Bridge
            ? Launch(state, "GOC_COMMITTED")
            : new MigrationRunResult(MigrationOutcome.Continue, "GOC_COMMITTED");
    }

    private async Task<MigrationFailure> FailAsync(MigrationState state, Exception error, CancellationToken cancellationToken)
    {
        // Classify turns any exception into a code and a transient flag; the raw exception is not
        // kept in the state.
        var failure = Classify(error);
        _log.Write("göç başarısız (" + failure.Code + ")");
        state.FailureCode = failure.Code;
        state.FailureTransient = failure.Transient;
        state.FailedVersion = _version;
        state.FailedAt = _now();
        state.Step = MigrationStep.RollingBack;
        // RollingBack is saved before the rollback starts, so an interrupted rollback is picked up
        // by the Resume case in RunUnlockedAsync.
        Save(state, "rolling-back");
        await RollbackAsync(state, cancellationToken);
        return failure;
    }

    /// <summary>
    /// Kayıttan sonraki işler, her biri bir kez: başlangıç değeri, bağlantı şeması, eski kısayollar,
    /// eski verinin arşivi ve eski kurulumun kaldırılması. Yarım kalan iş sonraki açılışta sürer.
    /// </summary>
    private async Task<MigrationState> FinalizeCoreAsync(CancellationToken cancellationToken, IDisposable heldLock)
    {
        var state = _store.Load();
        // Nothing is done before commit or once the state is Completed or BackupDeleted; a missing
        // state comes back as a blank one.
        if (state is not { IsCommitted: true } || state.Step is MigrationStep.Completed or MigrationStep.BackupDeleted)
            return state ?? new MigrationState();
        // The bridge that started this program must be gone before its folder is touched.
        if (state.BridgeProcessId is { } bridge && state.BridgeStartedAt is { } bridgeStarted &&
            !await _processes.WaitForExitAsync(bridge, bridgeStarted, BridgeExitTimeout, cancellationToken))
        {
            _log.Write("köprü kapanmadı; tamamlama sonraki açılışta");
            // WaitForExitAsync returns false only when the bridge outlives BridgeExitTimeout. The
            // state is returned unchanged, so the next start tries again.
            return state;
        }
        try
        {
            if (!state.RunSwitched)
            {
                // The new Run value is written only when the legacy one was enabled before the
                // move.
                if (state.RunWasEnabled) _registry.SetRunValue(_ids.NewRunValueName, "\"" + NewExe + "\" --tray");
                // The legacy value is deleted only if it still names LegacyExe, so an entry
                // pointing elsewhere is kept.
                if (_registry.RunValue(_ids.LegacyRunValueName) is { } run && run.Contains(LegacyExe, StringComparison.OrdinalIgnoreCase))
                    _registry.DeleteRunValue(_ids.LegacyRunValueName);
                state.RunSwitched = true;
                Save(state, "run-switched");
            }
            if (!state.LinkSwitched)
            {
                if (state.LinkWasLegacy) _registry.SetLink(_ids.LegacyLinkScheme, "URL:" + _ids.NewDisplayName, NewExe);
                state.LinkSwitched = true;
                Save(state, "link-switched");
            }
            if (!state.ShortcutsCleaned)
            {
                foreach (var folder in new[] { _roots.Desktop, _roots.Programs })
                foreach (var name in _ids.LegacyShortcutNames)
                {
                    var shortcut = Path.Combine(folder, name + ".lnk");
                    // Only shortcuts that resolve to the legacy executable are removed; same-named
                    // links to other targets stay.
                    if (File.Exists(shortcut) && Same(_shortcuts.Target(shortcut), LegacyExe)) File.Delete(shortcut);
                }
                state.ShortcutsCleaned = true;
                Save(state, "shortcuts-cleaned");
            }
            if (state.ArchiveName is null)
            {
                // This is only a warning and archiving still proceeds; the changed database ends
                // up inside the archive.
                if (DatabaseChangedSinceCopy(state))
                {
                    state.LastWarning = "GOC_OLD_DB_CHANGED";
                    _log.Write("eski veritabanı kopyadan sonra değişmiş; arşivde duruyor");
                }
                // The name is recorded before the move, so a move cut short is found again.
                var archive = FindArchive(state);
                if (archive is null && Directory.Exists(LegacyData))
                {
                    state.ArchivePendingName = NextArchiveName();
                    state.ArchivePendingAt = _now();
                    Save(state, "archive-pending");
                    _fs.MoveDirectory(LegacyData, ArchivePath(state.ArchivePendingName));
                    archive = (state.ArchivePendingName, state.ArchivePendingAt.Value);
                }
                // When there is no archive and no legacy folder, an empty name is stored instead
                // of null, so this block is not entered again.
                state.ArchiveName = archive?.Name ?? "";
                state.ArchivedAt = archive?.When;
                Save(state, "archived");
            }
            if (!state.OldUninstalled && !state.OldUninstallSkipped)
            {
                // A reported risk skips the uninstall for good and keeps the risk code as the
                // warning.
                if (LegacyUninstallRisk() is { } risk)
                {
                    state.OldUninstallSkipped = true;
                    state.LastWarning = risk;
                }
                else
                {
                    try
                    {
                        await UninstallAsync(_ids.LegacyInstallerAppId, Local(_ids.LegacyInstallFolder), cancellationToken);
                        state.OldUninstalled = true;
                    }
                    catch (MigrationFailure failure) when (!failure.Transient)
                    {
                        state.OldUninstallSkipped = true;
                        state.LastWarning = failure.Code;
                    }
                }
                // The save covers both outcomes, uninstalled or skipped.
                Save(state, "old-uninstalled");
            }
            state.Step = MigrationStep.Completed;
            state.CompletedAt = _now();
            Save(state, "completed");
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // A finalize error does not stop the program. The warning is saved with the step
            // unchanged, and the next start resumes at the first flag still unset.
            state.LastWarning = Classify(error).Code;
            _log.Write("tamamlama sürüyor (" + state.LastWarning + ")");
            _store.Save(state);
        }
        return state;
    }
}
