namespace torraVik.Core.Update;

/// <summary>
/// The update decisions.
/// </summary>
/// <remarks>
/// Every method here is pure: time and current version arrive as arguments and
/// nothing is written. That keeps the rules that protect users from a bad update
/// testable without running one.
/// </remarks>
public static class UpdateRules
{
    /// <summary>Failures after which no installation is prepared again.</summary>
    public const int MaxAutomaticAttempts = 2;

    /// <summary>
    /// Turns one check into the state it leaves behind.
    /// </summary>
    /// <remarks>
    /// A check that confirmed no newer build removes the pending update and
    /// hands back its files for deletion. A check that failed touches
    /// nothing at all — the user may already be looking at an offered build,
    /// and an unreachable server must not be able to take it away.
    /// </remarks>
    public static CheckApplied ApplyCheck(
        UpdateState state, UpdateCheckResult result, UpdateEnvironment environment)
    {
        // A null argument throws before anything is read, so a missing environment can never leave
        // a half-applied check.
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(environment);

        var manifest = result.Manifest;
        if (manifest is null)
        {
            // No manifest means nothing was confirmed. A result that names no failure is still
            // reported as NotConfirmed, so None is only ever paired with a selection, and the
            // state comes back unchanged.
            return new CheckApplied(state, null, result.Failure == CheckFailure.None
                ? CheckFailure.NotConfirmed : result.Failure, Array.Empty<string>());
        }

        var selection = UpdateSelector.Select(
            manifest, environment.Installed, environment.Channel, environment.Target, environment.MsiCulture);

        if (selection.Outcome == UpdateCheckOutcome.NotConfirmed)
        {
            // An unconfirmed selection leaves everything as it was, including LastSuccessfulCheck
            // and the pending update.
            return new CheckApplied(state, null, CheckFailure.NotConfirmed, Array.Empty<string>());
        }

        var pending = state.Pending;
        PendingUpdate? next = null;
        // This is the default for a confirmed check: the current pending update is dropped and all
        // of its files are deleted. Only the MSI branch below can replace it.
        var filesToDelete = pending is null ? (IReadOnlyList<string>)Array.Empty<string>() : FilesOf(pending);

        // Only the MSI target keeps a pending update. For any other target, or when nothing is
        // available, next stays null and a confirmed check clears what was pending.
        if (environment.Target == UpdateTarget.Msi
            && selection is { Outcome: UpdateCheckOutcome.Available, Release: { } availableRelease, File: { } availableFile })
        {
            next = Merge(pending, availableRelease, availableFile, out filesToDelete);
        }

        // The newest manifest accepted so far: nothing older may be taken for a
        // fresher one even if its signature is genuine.
        var lastPublished = state.LastAcceptedPublished is { } last && last > manifest.Published
            ? last : manifest.Published;

        // LastSuccessfulCheck only advances here, after the manifest has been confirmed.
        var updated = state with
        {
            LastSuccessfulCheck = environment.Now,
            LastAcceptedPublished = lastPublished,
            Pending = next,
        };
        return new CheckApplied(updated, selection, CheckFailure.None, filesToDelete);
    }

    /// <summary>
    /// Decides what leaving the application does with a downloaded update.
    /// </summary>
    /// <remarks>
    /// A download is a yes that was already given, so leaving never asks again.
    /// <see cref="ExitIntent.Now"/> installs at once; any other intent installs
    /// on close. After two failures, or after a run that needed a restart, the
    /// decision goes back to the user.
    /// </remarks>
    public static ExitDecision AtExit(
        UpdateState state, ExitIntent intent, bool shuttingDown, UpdateEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(environment);

        // Outside the MSI target a stored pending update is never acted on at exit.
        var pending = environment.Target == UpdateTarget.Msi ? state.Pending : null;
        // There is nothing to install when the file is not downloaded, when the system is shutting
        // down, or when the installed version already reaches the pending one. For example,
        // installed 2.1 with 2.1 pending returns the state unchanged.
        if (pending is not { Downloaded: true } || shuttingDown
            || environment.Installed >= pending.Version)
        {
            return new ExitDecision(state, null);
        }

        InstallMode launch;
        // Now ignores both the attempt limit and the reboot flag; only the other intents are held
        // back by them.
        if (intent == ExitIntent.Now)
        {
            launch = InstallMode.Now;
        }
        else if (pending.FailedAttempts < MaxAutomaticAttempts && !pending.RebootRequired)
        {
            launch = InstallMode.Close;
        }
        else
        {
            // No launch, and the state is untouched, so the pending update and its counters stay
            // as they were.
            return new ExitDecision(state, null);
        }

        // Recorded at the moment of launch: the hand-off to the updater takes
        // seconds, and whatever happens after that must still count.
        var recorded = pending with
        {
            InstallLaunchedAt = environment.Now,
            InstallLaunchedMode = launch,
        };
        return new ExitDecision(state with { Pending = recorded }, launch);
    }

    /// <summary>
    /// Records that the updater could not be started.
    /// </summary>
    /// <remarks>
    /// The failure is counted like a failed installation, so an updater that
    /// cannot be started stops being launched once the attempts run out.
    /// </remarks>
    public static UpdateState OnLaunchFailed(UpdateState state, InstallMode mode, UpdateEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(environment);
        // Passing an undefined integer cast to InstallMode throws; mode does not otherwise affect
        // the result.
        ArgumentOutOfRangeException.ThrowIfEqual(Enum.IsDefined(mode), false);

        var pending = state.Pending;
        if (pending is null)
        {
            return state;
        }

        // Going through CountFailure caps the attempts at MaxAutomaticAttempts and clears the
        // launch markers.
        return CountFailure(
            state, pending,
            new InstallFailure(InstallFailureKind.LaunchFailed, null, environment.Now), environment);
    }

    /// <summary>Records that the user answered the offer.</summary>
    public static UpdateState OnAnswered(UpdateState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Answering twice returns the same instance, so callers can compare references to detect a
        // change.
        return state.Pending is { Answered: false } pending
            ? state with { Pending = pending with { Answered = true } }
            : state;
    }

    /// <summary>Records that the downloaded file checked out.</summary>
    public static UpdateState OnDownloaded(UpdateState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Repeated calls return the same instance once Downloaded is already true.
        return state.Pending is { Downloaded: false } pending
            ? state with { Pending = pending with { Downloaded = true } }
            : state;
    }

    /// <summary>
    /// Records that the downloaded file did not check out.
    /// </summary>
    /// <remarks>
    /// The file on disk is not what the manifest promised, so the pending
    /// update is dropped and the user is told.
    /// </remarks>
    public static UpdateState OnDownloadCorrupted(UpdateState state, UpdateEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(environment);

        var pending = state.Pending;
        if (pending is null)
        {
            return state;
        }

        return state with
        {
            Pending = null,
            Notice = new UpdateNotice(UpdateNoticeKind.Corrupted, pending.Version, null, environment.Installed, false),
        };
    }

    /// <summary>Records that a notice has been shown, so it is shown once.</summary>
    public static UpdateState OnNoticeShown(UpdateState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        // With no notice set, the same instance is returned.
        return state.Notice is null ? state : state with { Notice = null };
    }

    /// <summary>True when <paramref name="result"/> is about the pending update.</summary>
    /// <remarks>
    /// A result left from a launch that was later abandoned must not be able to
    /// change a different, newer pending update on the next start.
    /// </remarks>
    public static bool IsResultForPending(UpdateState state, InstallResult result)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(result);

        var pending = state.Pending;
        // Only the version is compared, so any result naming the pending version is treated as
        // belonging to it.
        return pending is not null && pending.Version == result.TargetVersion;
    }

    /// <summary>The three files one pending update uses.</summary>
    internal static string[] FilesOf(PendingUpdate pending) =>
        new[] { pending.FileName, pending.FileName + ".part", pending.FileName + ".part.json" };

    /// <summary>
    /// Builds the pending update for an available release, carrying over what is
    /// known about the current one when it is the same version.
    /// </summary>
    /// <remarks>
    /// The download is kept only when the file is the same one; otherwise the
    /// current files are handed back for deletion.
    /// </remarks>
    private static PendingUpdate Merge(
        PendingUpdate? current, UpdateRelease release, UpdateFile file, out IReadOnlyList<string> filesToDelete)
    {
        var fresh = new PendingUpdate(
            release.Version, release.Channel, file.Culture, file.Name, file.Size, file.Sha256,
            file.InstalledSize, release.Published, release.EulaVersion, release.NotesRu, release.NotesEn);

        if (current is null)
        {
            filesToDelete = Array.Empty<string>();
            return fresh;
        }

        // A different version discards everything known about the old one, including its failure
        // count, and deletes its files.
        if (current.Version != release.Version)
        {
            filesToDelete = FilesOf(current);
            return fresh;
        }

        // All three must match. The same name with a different size or hash counts as a new file,
        // and the old download is deleted.
        var sameFile = current.FileName == file.Name && current.Size == file.Size && current.Sha256 == file.Sha256;
        filesToDelete = sameFile ? Array.Empty<string>() : FilesOf(current);

        // For the same version the answer, failure count, launch markers and reboot flag survive a
        // re-check, so checking again cannot reset the attempts. Downloaded survives only for the
        // identical file.
        return fresh with
        {
            Answered = current.Answered,
            Downloaded = sameFile && current.Downloaded,
            FailedAttempts = current.FailedAttempts,
            LastFailure = current.LastFailure,
            InstallLaunchedAt = current.InstallLaunchedAt,
            InstallLaunchedMode = current.InstallLaunchedMode,
            RebootRequired = current.RebootRequired,
        };
    }

    /// <summary>
    /// Folds <paramref name="result"/> — read from the updater after a launch —
    /// into the state, counting failures and recording what happened.
    /// </summary>
    public static UpdateState ApplyResult(UpdateState state, InstallResult result, UpdateEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(environment);

        var pending = state.Pending;
        // This repeats the IsResultForPending guard, so a stale result is ignored even when a
        // caller skips that check.
        if (pending is null || pending.Version != result.TargetVersion)
        {
            return state;
        }

        // The launch markers are cleared in every branch. Outcomes that neither install nor fail
        // return this state; the others drop the pending update or go through CountFailure.
        var launchCleared = state with
        {
            Pending = pending with
            {
                InstallLaunchedAt = null,
                InstallLaunchedMode = null,
            },
        };

        switch (result.Outcome)
        {
            case UpdaterOutcome.MsiexecExited:
                return ApplyExitCode(state, launchCleared, pending, result.MsiExitCode, result.FinishedAt, environment);

            case UpdaterOutcome.VerifyFailed:
                // The updater could not verify the downloaded file: nothing was
                // installed. The file on disk cannot be trusted, so the pending
                // update is dropped.
                return state with
                {
                    Pending = null,
                    Notice = new UpdateNotice(UpdateNoticeKind.Corrupted, pending.Version, null, environment.Installed, false),
                };

            case UpdaterOutcome.Timeout:
                // A timeout only means the updater outlived its own limit. The
                // installation may still have gone through, so the version check
                // comes first: a newer installed version ends the update rather
                // than counting a failure that never happened.
                if (environment.Installed >= pending.Version)
                {
                    return state with
                    {
                        Pending = null,
                        Notice = new UpdateNotice(UpdateNoticeKind.Updated, pending.Version, null, environment.Installed, false),
                    };
                }

                return CountFailure(
                    state, pending,
                    new InstallFailure(InstallFailureKind.Timeout, null, result.FinishedAt), environment);

            case UpdaterOutcome.MsiexecNotStarted:
                return CountFailure(
                    state, pending, new InstallFailure(InstallFailureKind.Failed, null, result.FinishedAt), environment);

            default:
                // Skipped, ShuttingDown, AppDidNotExit, OtherInstance: nothing
                // was installed and nothing failed, so the pending update stays
                // for the next chance.
                return launchCleared;
        }
    }

    private static UpdateState ApplyExitCode(
        UpdateState state,
        UpdateState launchCleared,
        PendingUpdate pending,
        int? exitCode,
        DateTimeOffset at,
        UpdateEnvironment environment)
    {
        // Without a recorded exit code there is no record of what happened,
        // which is a failure like any other.
        if (exitCode is not { } code)
        {
            return CountFailure(
                state, pending, new InstallFailure(InstallFailureKind.Failed, null, at), environment);
        }

        // The exit code is trusted only together with the version actually installed.
        var installed = environment.Installed >= pending.Version;

        switch (MsiExitCodes.Classify(code))
        {
            case MsiExitClass.Success:
                if (installed)
                {
                    return state with
                    {
                        Pending = null,
                        Notice = new UpdateNotice(UpdateNoticeKind.Updated, pending.Version, null, environment.Installed, false),
                    };
                }

                // A success code while the installed version is still older counts as a failure.
                return CountFailure(
                    state, pending, new InstallFailure(InstallFailureKind.Failed, code, at), environment);

            case MsiExitClass.RebootRequired:
                if (installed)
                {
                    return state with
                    {
                        Pending = null,
                        Notice = new UpdateNotice(UpdateNoticeKind.Updated, pending.Version, null, environment.Installed, false),
                    };
                }

                // Restarting by itself would cut someone else's work short, so
                // the user is asked — and further automatic installs stop until
                // the files have been replaced properly.
                return state with
                {
                    Pending = launchCleared.Pending! with { RebootRequired = true },
                    Notice = new UpdateNotice(UpdateNoticeKind.RebootRequired, pending.Version, code, environment.Installed, false),
                };

            case MsiExitClass.Busy:
                // The installer was busy: not a failure — the next exit retries.
                return launchCleared;

            default:
                return CountFailure(
                    state, pending, new InstallFailure(InstallFailureKind.Failed, code, at), environment);
        }
    }

    private static UpdateState CountFailure(
        UpdateState state, PendingUpdate pending, InstallFailure failure, UpdateEnvironment environment)
    {
        // The count is capped. With a limit of 2, successive failures give 1, 2, 2, and willRetry
        // is true only after the first one.
        var attempts = Math.Min(pending.FailedAttempts + 1, MaxAutomaticAttempts);
        var willRetry = attempts < MaxAutomaticAttempts;

        var notice = new UpdateNotice(
            willRetry ? UpdateNoticeKind.Failed : UpdateNoticeKind.NoMoreAttempts,
            pending.Version,
            failure.MsiExitCode,
            environment.Installed,
            willRetry);

        // The downloaded file is kept: the next chance installs it again
        // without downloading anything.
        return state with
        {
            Pending = pending with
            {
                FailedAttempts = attempts,
                LastFailure = failure,
                InstallLaunchedAt = null,
                InstallLaunchedMode = null,
            },
            Notice = notice,
        };
    }

    /// <summary>
    /// Decides what the one start-up check does, without writing anything.
    /// </summary>
    /// <param name="state">The state as it stood at start-up.</param>
    /// <param name="result">
    /// What the updater reported, once it has finished. If it has not finished,
    /// this is null and <paramref name="skipRequested"/> matters instead.
    /// </param>
    /// <param name="file">Whether the downloaded file is still there.</param>
    /// <param name="skipRequested">
    /// True when this run must not launch the updater and must not count an
    /// earlier launch as interrupted.
    /// </param>
    public static StartupDecision AtStartup(
        UpdateState state,
        InstallResult? result,
        InstallerFileState file,
        bool skipRequested,
        UpdateEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(environment);
        // Outside the MSI target a stored pending update is ignored and returned unchanged.
        var pending = environment.Target == UpdateTarget.Msi ? state.Pending : null;
        if (pending is null)
        {
            return new StartupDecision(state, StartupAction.None, Array.Empty<string>());
        }

        var updated = state;
        var resultWasForPending = false;
        if (result is not null && IsResultForPending(state, result))
        {
            updated = ApplyResult(state, result, environment);
            // This blocks a second launch in the same run. A result in any mode other than Close
            // always blocks it. A Close result blocks it only if it recorded a new failure, so a
            // busy installer or a skipped run still allows a launch at start-up.
            resultWasForPending = result.Mode != InstallMode.Close
                || !Equals(updated.Pending?.LastFailure, pending.LastFailure);
        }

        if (updated.Pending is not { } current)
        {
            // The result dropped the pending update, so the files named by the pre-result pending
            // update are deleted.
            return new StartupDecision(updated, StartupAction.None, FilesOf(pending));
        }

        if (environment.Installed >= current.Version)
        {
            // Updated is announced only when this application took part, through a pending reboot
            // or a recorded launch. Otherwise the notice left by the result is kept.
            var notice = current.RebootRequired || current.InstallLaunchedAt is not null
                ? new UpdateNotice(UpdateNoticeKind.Updated, current.Version, null, environment.Installed, false)
                : updated.Notice;
            return new StartupDecision(
                updated with { Pending = null, Notice = notice }, StartupAction.None, FilesOf(current));
        }

        var interrupted = false;
        // A launch marker still set here means no result for this version cleared it.
        if (current.InstallLaunchedAt is not null)
        {
            if (skipRequested)
            {
                // The launch is not accounted for in this run: no failure is
                // counted and no notice is produced from it.
                current = current with { InstallLaunchedAt = null, InstallLaunchedMode = null };
            }
            else
            {
                // This is counted like CountFailure, but the notice is decided further down.
                current = current with
                {
                    FailedAttempts = Math.Min(current.FailedAttempts + 1, MaxAutomaticAttempts),
                    LastFailure = new InstallFailure(InstallFailureKind.Interrupted, null, environment.Now),
                    InstallLaunchedAt = null,
                    InstallLaunchedMode = null,
                };
                interrupted = true;
            }
        }

        var filesToDelete = new List<string>();
        // Any file state other than Present forces a fresh download. Only a size mismatch deletes
        // the file, because a missing file has nothing to delete.
        if (current.Downloaded && file != InstallerFileState.Present)
        {
            current = current with { Downloaded = false };
            if (file == InstallerFileState.SizeMismatch)
            {
                filesToDelete.Add(current.FileName);
            }
        }

        // All five conditions must hold. A retry after an interruption is still allowed while
        // attempts remain.
        var launchAction = current.Downloaded
            && !skipRequested
            && !resultWasForPending
            && current.FailedAttempts < MaxAutomaticAttempts
            && !current.RebootRequired;

        var noticeToShow = updated.Notice;
        if (interrupted)
        {
            // The interruption used up the last attempt, so the user is told no more attempts will
            // be made.
            if (current.FailedAttempts >= MaxAutomaticAttempts)
            {
                noticeToShow = new UpdateNotice(
                    UpdateNoticeKind.NoMoreAttempts, current.Version, null, environment.Installed, false);
            }
            else if (!launchAction)
            {
                // When this run launches again by itself the interruption is not
                // announced; otherwise the user is told it was interrupted and
                // will be retried.
                noticeToShow = new UpdateNotice(
                    UpdateNoticeKind.Interrupted, current.Version, null, environment.Installed, true);
            }
        }

        if (launchAction)
        {
            // The launch is recorded before it happens, so a crash during the hand-off is counted
            // as an interruption at the next start.
            current = current with
            {
                InstallLaunchedAt = environment.Now,
                InstallLaunchedMode = InstallMode.Startup,
            };
        }

        return new StartupDecision(
            updated with { Pending = current, Notice = noticeToShow },
            launchAction ? StartupAction.Launch : StartupAction.None,
            filesToDelete);
    }
}
