/*
 * Runs the app's update lifecycle. An UpdateState is held under the _gate lock and changed only
 * through UpdateRules: release checks (automatic once per run, or by button) go to the transport,
 * and their results are folded into new state that is saved on a background task. For MSI targets,
 * a pending release the user has answered is downloaded in the background, paused while recording
 * and resumed afterwards or when the network returns. Every change ends in Publish, which rebuilds
 * an immutable snapshot and raises Changed through the UI poster. At exit PrepareExit may launch a
 * helper process with an InstallPlan. The static DecideAtStartup does the same before the service
 * exists, after reading the previous install's result.
 */
using System.Globalization;
using torraVik.Core.Update;
using torraVik.Network.Updates;
using torraVik.WinApp.Logic;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Обновление продукта: состояние из файла, две проверки за запуск и кнопки, панелька на окнах, полоска на главном окне,
/// напоминание, скачивание по возможности, установка на выходе и помощник, который ставит в тени предшествующего. Жизнь отделена от
/// границ: минимум службы живёт вслед за окном, последние окна закрывают процесс. Состояние и загрузки изменяются под замком,
/// все обращения к интерфейсу и моментальному снимку идут только с UI-потока. Установка в разработке — только тренировочный
/// двойник, никогда не настоящий установщик.
/// </summary>
public sealed class UpdateService : IAsyncDisposable {
    // === Автоматическая проверка ===
    internal static readonly TimeSpan StartupCheckDelay = TimeSpan.FromSeconds(3);

    // === Восстановление сети ===
    // Не чаще раза в десять минут: иначе каждое подключение запустило бы новую попытку и вышло бы россыпь над медленной связью.
    internal static readonly TimeSpan NetworkResumeInterval = TimeSpan.FromMinutes(10);

    // === Процесс установки ===
    internal const string UpdatesFolderName = "updates";

    private readonly AppPaths _paths;
    private readonly InstallInfo _install;
    private readonly UpdateDevOptions _dev;
    private readonly UpdateStateFile _file;
    /// <summary>
    /// Null whenever no update target was resolved; every check and download path tests it first,
    /// so a null transport turns updates off entirely.
    /// </summary>
    private readonly IUpdateTransport? _transport;
    private readonly UpdateTrustedKeys _keys;
    private readonly AppActivity _activity;
    private readonly RecordingController _recording;
    private readonly SettingsService _settings;
    private readonly IUpdaterLauncher _launcher;
    /// <summary>
    /// Passed to UpdateRules.AtExit so the exit decision can take into account whether the system
    /// itself is shutting down.
    /// </summary>
    private readonly Func<bool> _isShuttingDown;
    private readonly TimeProvider _time;
    /// <summary>
    /// Delegate that posts work to the UI; both the Changed event and RunOnUiAsync go through it.
    /// </summary>
    private readonly UiPoster _post;
    private readonly ILogger<UpdateService> _logger;

    /// <summary>
    /// Version compared against releases: the dev override if set, otherwise the parsed app
    /// version, with 0.0.0 when parsing fails.
    /// </summary>
    private readonly ProductVersion _installed;
    private readonly UpdateChannel _channel;
    /// <summary>
    /// Null means this install kind takes no updates; MSI and Portable targets differ in how offers
    /// are shown and whether downloads happen.
    /// </summary>
    private readonly UpdateTarget? _target;
    /// <summary>
    /// Only set for MSI targets; defaults to "ru-RU" when the install reports no culture.
    /// </summary>
    private readonly string? _msiCulture;
    /// <summary>
    /// True only for an MSI target on a real MSI install, or on a development install that has a
    /// FakeInstall configured.
    /// </summary>
    private readonly bool _installSupported;

    /// <summary>
    /// Cancelled by StopForExitAsync and DisposeAsync; each download's token source is linked to
    /// it, so cancelling it also stops the running download and any pending startup delay.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Serialises writes of the state file so two queued saves never write at once.
    /// </summary>
    private readonly Lock _saveLock = new();
    /// <summary>
    /// Guards _state and every field that derives from it, including the download fields below.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Tasks registered through Track and removed when they finish; WaitForBackgroundAsync drains
    /// it.
    /// </summary>
    private readonly List<Task> _background = [];

    // Состояние и всё, что от него зависит, изменяется строго под замком.
    private UpdateState _state;
    /// <summary>
    /// Set while a check is in flight; a second check returns early instead of overlapping.
    /// </summary>
    private bool _checking;
    /// <summary>
    /// Result shown next to the check button; only button checks set it, and it is cleared when a
    /// new button check starts.
    /// </summary>
    private UpdateButtonResult? _buttonResult;
    /// <summary>
    /// Offer for portable targets, built straight from the release; a failed check keeps the
    /// previous value.
    /// </summary>
    private UpdateOfferView? _portableOffer;
    /// <summary>
    /// The bar is shown only while this equals the pending version, so clearing it hides the bar
    /// without touching state.
    /// </summary>
    private ProductVersion? _barVersion;
    private UpdateSnapshot _snapshot;
    /// <summary>
    /// Set to Now by ExitNowAsync and reset to Normal by OnExitCancelled; the panel is hidden
    /// unless it is Normal.
    /// </summary>
    private ExitIntent _exitIntent;
    /// <summary>
    /// Ensures at most one automatic check per run, whichever of the two startup hooks fires first.
    /// </summary>
    private bool _autoCheckStarted;
    /// <summary>
    /// Volatile because it is read outside the lock by checks and startup hooks; once true, no new
    /// check or download starts.
    /// </summary>
    private volatile bool _exiting;
    private bool _disposed;

    // Скачивание.
    private UpdateDownloadView? _download;
    /// <summary>
    /// Set when free disk space is below what the download or install needs; it hides the panel and
    /// is shown as a notice instead.
    /// </summary>
    private UpdateSpaceShortage? _noSpace;
    /// <summary>
    /// Non-null while a download runs; EligibleForDownloadLocked requires it to be null, which
    /// keeps downloads to one at a time.
    /// </summary>
    private Task? _downloadTask;
    private CancellationTokenSource? _downloadCts;
    /// <summary>
    /// Version being downloaded, used by CancelDownloadIfStale to notice that a newer check has
    /// replaced the pending release.
    /// </summary>
    private ProductVersion? _downloadVersion;
    /// <summary>
    /// Tells FinishDownloadAsync that a cancellation was a pause for recording rather than a real
    /// stop.
    /// </summary>
    private bool _pauseForRecording;
    /// <summary>
    /// Exit callback stored when Install is pressed before the file exists; it runs once the
    /// download succeeds, and is dropped by backgrounding, failure, missing space or exit.
    /// </summary>
    private Func<Task>? _installRequested;
    /// <summary>
    /// Time of the last network-triggered resume, used for the NetworkResumeInterval throttle.
    /// </summary>
    private DateTimeOffset? _lastNetworkResume;

    internal UpdateService(
        AppPaths paths, InstallInfo install, UpdateDevOptions dev, UpdateStateFile stateFile,
        UpdateState initialState, IUpdateTransport? transport, UpdateTrustedKeys keys, AppActivity activity, RecordingController recording,
        SettingsService settings, IUpdaterLauncher launcher, Func<bool> isShuttingDown, TimeProvider timeProvider, UiPoster post, ILogger<UpdateService> logger) {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(install);
        ArgumentNullException.ThrowIfNull(dev);
        ArgumentNullException.ThrowIfNull(stateFile);
        ArgumentNullException.ThrowIfNull(initialState);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(activity);
        ArgumentNullException.ThrowIfNull(recording);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(isShuttingDown);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);

        _paths = paths;
        _install = install;
        _dev = dev;
        _file = stateFile;
        _state = initialState;
        _keys = keys;
        _activity = activity;
        _recording = recording;
        _settings = settings;
        _launcher = launcher;
        _isShuttingDown = isShuttingDown;
        _time = timeProvider;
        _post = post;
        _logger = logger;

        // The version, channel, target and install support below are fixed for the lifetime of the
        // service.
        _installed = InstalledVersion(dev);
        _channel = AppVersionInfo.Current.IsBeta ? UpdateChannel.Beta : UpdateChannel.Stable;
        (_target, _msiCulture) = ResolveTarget(install, dev);
        _installSupported = IsInstallSupported(install, dev, _target);
        // The transport is dropped when there is no target, so every later null check on
        // _transport also covers "updates off".
        _transport = _target is null ? null : transport;

        // Unsubscribed again in DisposeAsync.
        if (_transport is not null) _transport.NetworkAvailable += OnNetworkAvailable;
        // MSI — в каждом запуске, с первого же мгновения: через двести миллисекунд объявление уже должно быть в подсказке и в «О программе».
        if (_target == UpdateTarget.Msi && initialState.Pending is { Answered: false } p) _barVersion = p.Version;

        _activity.Changed += OnActivityChanged;
        // The initial snapshot is stored without publishing, so Snapshot is readable before any
        // Changed event fires.
        _snapshot = BuildSnapshot();
    }

    // Для служб и подключения.
    public UpdateService(
        AppPaths paths, InstallInfo install, UpdateDevOptions dev, UpdateStateFile stateFile, UpdateState initialState,
        torraVik.Network.Updates.UpdateClient? client, UpdateTrustedKeys keys, AppActivity activity, RecordingController recording,
        SettingsService settings, IUpdaterLauncher launcher, Func<bool> isShuttingDown,
        TimeProvider timeProvider, UiPoster post, ILogger<UpdateService> logger)
        : this(paths, install, dev, stateFile, initialState, client is null ? null : new UpdateClientTransport(client), keys, activity, recording, settings, launcher, isShuttingDown, timeProvider, post, logger) { }

    // Способ узнать место на диске; в работе разбор пути на корень и закон обращения к ОС, испытанию — свой.
    internal Func<string, long> FreeSpace { get; init; } = DefaultFreeSpace;

    // === Состояние ===

    public UpdateSnapshot Snapshot => Volatile.Read(ref _snapshot);
    /// <summary>
    /// Raised via the UI poster with the snapshot captured at publish time, not a later one.
    /// </summary>
    public event Action<UpdateSnapshot>? Changed;
    public ExitIntent ExitIntent { get { lock (_gate) return _exitIntent; } }

    // === Запуск ===

    /// <summary>Окно появилось: скачиваемый файл уже подлежит продолжению, затем — автоматическая проверка.</summary>
    public void OnMainWindowReady() {
        // Runs before the check so that a release answered in an earlier run resumes downloading
        // right away.
        TryStartDownload();
        if (CanStartAutomaticCheck()) {
            // The flag is set before the task is queued, so a later OnFirstRunCompleted finds it
            // set and does not start a second check.
            lock (_gate) _autoCheckStarted = true;
            Track(RunAutomaticCheckAsync(StartupCheckDelay));
        }
    }

    /// <summary>Первый запуск завершён: проверка идёт без оттяжки.</summary>
    public void OnFirstRunCompleted() {
        // Same gate as OnMainWindowReady, but without a delay.
        if (CanStartAutomaticCheck()) {
            lock (_gate) _autoCheckStarted = true;
            Track(RunAutomaticCheckAsync(TimeSpan.Zero));
        }
    }

    /// <summary>
    /// The button path skips the once-per-run and daily gates but still returns early if a check is
    /// already running or the app is exiting.
    /// </summary>
    public Task CheckNowAsync() => CheckCoreAsync(byButton: true);

    /// <summary>Автоматическая обкатывается один раз за запуск; при неизвестной приписке установщика она пропускается.</summary>
    private bool CanStartAutomaticCheck() {
        // Returns false when updates are off, while exiting, or once a check has already started
        // this run.
        if (_transport is null || _target is null || _exiting) return false;
        lock (_gate) { if (_autoCheckStarted) return false; }
        return StartupCheckIsDue();
    }

    /// <summary>Ежедневная автоматическая проверка не должна повторяться при каждом из многочисленных запусков за сегодня.</summary>
    private bool StartupCheckIsDue() {
        // No automatic check runs until the licence agreement has been accepted.
        if (_settings.Current.License.AcceptedEula is null) return false;
        DateTimeOffset? last;
        lock (_gate) last = _state.LastSuccessfulCheck;
        // The daily rule itself lives in UpdateCheckSchedule, which gets the last successful check
        // time and the current time.
        return UpdateCheckSchedule.IsStartupCheckDue(last, _time.GetUtcNow());
    }
    private async Task RunAutomaticCheckAsync(TimeSpan delay) {
        try {
            // The delay uses the injected TimeProvider and the lifetime token; cancellation
            // surfaces as OperationCanceledException and is swallowed below.
            if (delay > TimeSpan.Zero) await Task.Delay(delay, _time, _lifetime.Token).ConfigureAwait(false);
            if (_exiting || !StartupCheckIsDue()) return; // выход мог начаться в паузу, а день — смениться за полночь
            await CheckCoreAsync(byButton: false).ConfigureAwait(false);
        } catch (OperationCanceledException) { }
    }

    private async Task CheckCoreAsync(bool byButton) {
        if (_transport is null || _target is null || _exiting) return;
        DateTimeOffset? lastAccepted;
        lock (_gate) {
            // A check already in flight wins; the caller just returns, and the result of the
            // running check is the one shown.
            if (_checking) return;
            _checking = true;
            // Clears the previous button result so the UI does not show a stale outcome while the
            // new check runs.
            if (byButton) _buttonResult = null;
            // Passed to the transport together with the trusted keys; the check uses both when
            // judging releases.
            lastAccepted = _state.LastAcceptedPublished;
        }
        // Published outside the lock so the UI shows the checking state.
        Publish();

        UpdateCheckResult result;
        try {
            // Task.Run always starts with CancellationToken.None, so the only cancellation comes
            // from the lifetime token inside CheckAsync.
            result = await Task.Run(() => _transport.CheckAsync(_keys, lastAccepted, _lifetime.Token), CancellationToken.None).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            lock (_gate) _checking = false;
            Publish();
            return;
        } catch (Exception ex) {
            _logger.LogWarning("Обновление: проверка завершилась сбоем ({ErrorType})", ex.GetType().Name);
            result = new UpdateCheckResult(null, CheckFailure.SourcesUnavailable, null, Array.Empty<SourceFailure>());
        }
        ApplyCheck(result, byButton);
    }

    private void ApplyCheck(UpdateCheckResult result, bool byButton) {
        CheckApplied applied;
        UpdateButtonResult buttonResult;
        lock (_gate) {
            // UpdateRules returns the next state, any offer, a failure kind and the files to
            // delete; this method only applies them.
            applied = UpdateRules.ApplyCheck(_state, result, Env());
            _state = applied.State;
            _checking = false;
            buttonResult = ButtonOutcome(applied);
            if (byButton) _buttonResult = buttonResult;

            // Portable offers carry size 0 and downloaded false. An Available outcome replaces the
            // offer, a failure keeps the old one, and any other outcome clears it.
            if (_target == UpdateTarget.Portable) {
                _portableOffer = applied.Offer is { Outcome: UpdateCheckOutcome.Available } offer && offer.Release is { } r
                    ? new UpdateOfferView(r.Version, 0, NotesOf(r.NotesRu, r.NotesEn, CultureInfo.CurrentUICulture), IsNewEula(r.EulaVersion), false)
                    : applied.Failure != CheckFailure.None ? _portableOffer : null;
            }

            // No pending release hides the bar. It is lit only by an automatic check that finds an
            // unanswered release available; a button check never lights it and otherwise leaves it
            // as it was.
            if (_state.Pending is not { } pending) _barVersion = null;
            else if (!byButton && !pending.Answered && applied.Offer is { Outcome: UpdateCheckOutcome.Available })
                _barVersion = pending.Version;
        }

        _logger.LogInformation(
            "Обновление: проверка завершена ({Outcome}{Source})", buttonResult, result.Source is { } s ? ", источник " + s : string.Empty);

        // File work happens outside the lock. A stale download is cancelled before the new state
        // is saved and published, and the last step starts a download if the new state allows one.
        DeleteUpdateFiles(applied.FilesToDelete);
        CancelDownloadIfStale();
        Track(PersistAsync());
        Publish();
        TryStartDownload();
    }

    /// <summary>
    /// Failures take precedence over the offer: an Offline failure yields Offline even if an offer
    /// exists. A null offer, or any other outcome, yields Latest.
    /// </summary>
    private static UpdateButtonResult ButtonOutcome(CheckApplied applied) {
        if (applied.Failure == CheckFailure.Offline) return UpdateButtonResult.Offline;
        if (applied.Failure == CheckFailure.SourcesUnavailable) return UpdateButtonResult.Unavailable;
        if (applied.Failure == CheckFailure.NotConfirmed) return UpdateButtonResult.NotConfirmed;
        return applied.Offer?.Outcome switch {
            UpdateCheckOutcome.Available => UpdateButtonResult.Available,
            UpdateCheckOutcome.NotConfirmed => UpdateButtonResult.NotConfirmed,
            _ => UpdateButtonResult.Latest
        };
    }

    private void DeleteUpdateFiles(IEnumerable<string> names) {
        foreach (var name in names) {
            // Names with a path separator or ".." are skipped, so only files directly inside the
            // updates folder can be deleted.
            if (name.Length == 0 || name.Contains('\\') || name.Contains('/') || name.Contains("..")) continue;
            // A failed delete is logged and the loop moves on to the next name.
            try { File.Delete(Path.Combine(UpdatesDirectory, name)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { _logger.LogWarning("Обновление: файл прежней версии не удалён ({ErrorType})", ex.GetType().Name); }
        }
    }

    // === Напоминание, полоска и панелька ===

    public void Later() {
        // The user's "Later" counts as an answer: the bar is hidden and an answered release
        // becomes eligible for download.
        bool changed;
        lock (_gate) changed = AnswerLocked();
        // State is saved only when answering actually changed it.
        if (changed) Track(PersistAsync());
        // Answered: true is one of the download conditions, so this may start the download right
        // away.
        TryStartDownload();
        Publish();
    }

    public void SendDownloadToBackground() {
        lock (_gate) {
            // Backgrounding also drops a pending "install when done" request, so the finished
            // download will not exit the app.
            _installRequested = null;
            if (_download is { Foreground: true } running) _download = running with { Foreground = false };
        }
        Publish();
    }

    public void DismissNotice() {
        // UpdateRules records that the notice has been shown; the new state is then saved and
        // published.
        lock (_gate) _state = UpdateRules.OnNoticeShown(_state);
        Track(PersistAsync());
        Publish();
    }

    public void OnExitCancelled() {
        // Resetting to Normal lets the panel show again, since panelVisible requires a Normal
        // intent.
        lock (_gate) _exitIntent = ExitIntent.Normal;
        Publish();
    }

    // === Завершение службы ===

    public async ValueTask DisposeAsync() {
        // Repeated calls return at once.
        if (_disposed) return;
        _disposed = true;
        // Set first so that no handler still running starts a new check or download.
        _exiting = true;
        _activity.Changed -= OnActivityChanged;
        if (_transport is not null) _transport.NetworkAvailable -= OnNetworkAvailable;

        // Cancels checks, delays and downloads through the linked tokens before waiting for them.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        // Waits at most five seconds; on timeout the remaining tasks are left running and only a
        // warning is logged.
        try { await WaitForBackgroundAsync().WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (TimeoutException) { _logger.LogWarning("Обновление: фоновые задачи не закончились за 5 с"); }
        _transport?.Dispose();
        _lifetime.Dispose();
    }

    /// <summary>
    /// An unparsable app version falls back to 0.0.0, so any published release compares as newer.
    /// </summary>
    internal static ProductVersion InstalledVersion(UpdateDevOptions dev) =>
        dev.AppVersion ?? (ProductVersion.TryParse(AppVersionInfo.Current.Version, out var v) ? v : new ProductVersion(0, 0, 0));

    /// <summary>
    /// MSI and Portable installs map directly. Any other kind takes the dev Kind (its default value
    /// if unset) only when a dev SourceDirectory is set. Otherwise there is no target.
    /// </summary>
    internal static (UpdateTarget? Target, string? MsiCulture) ResolveTarget(InstallInfo install, UpdateDevOptions dev) => install.Kind switch {
        AppInstallKind.Msi => (UpdateTarget.Msi, install.MsiCulture ?? "ru-RU"),
        AppInstallKind.Portable => (UpdateTarget.Portable, null),
        _ when dev.SourceDirectory is { } => (dev.Kind.GetValueOrDefault(), dev.Kind.GetValueOrDefault() == UpdateTarget.Msi ? dev.MsiCulture ?? "ru-RU" : null),
        _ => (null, null)
    };

    /// <summary>
    /// Only MSI targets can install in-app; on a development install a FakeInstall must also be
    /// configured, so the helper always gets a fake plan there.
    /// </summary>
    internal static bool IsInstallSupported(InstallInfo install, UpdateDevOptions dev, UpdateTarget? target) =>
        target == UpdateTarget.Msi && (install.Kind == AppInstallKind.Msi ||
            (install.Kind == AppInstallKind.Development && dev.FakeInstall is not null));

    /// <summary>
    /// The installer, partial downloads, logs and result files all live in this folder.
    /// </summary>
    internal string UpdatesDirectory => Path.Combine(_paths.AppDataDirectory, UpdatesFolderName);

    /// <summary>
    /// Built fresh on each call so UpdateRules sees the current time. The fixed string is the same
    /// one IsNewEula compares release agreements against.
    /// </summary>
    private UpdateEnvironment Env() => new(
        _installed, _channel, _target.GetValueOrDefault(), _msiCulture, "2026.10-beta1", _time.GetUtcNow());

    /// <returns><c>true</c>, если ответ внёс изменение; ответ закрывает и полоску, и файл объявленной версии.</returns>
    private bool AnswerLocked() {
        // Must be called under _gate. Answering always hides the bar, even when the state itself
        // does not change.
        _barVersion = null;
        var next = UpdateRules.OnAnswered(_state);
        // Change is detected by reference, so when OnAnswered returns the same instance nothing is
        // saved.
        var changed = !ReferenceEquals(next, _state);
        _state = next;
        return changed;
    }

    /// <summary>
    /// Each call queues a save; SaveLatest reads the state when the write actually runs.
    /// </summary>
    private Task PersistAsync() => Task.Run(SaveLatest);

    private void SaveLatest() {
        // The state is read inside _saveLock, so the last write to finish always carries the
        // newest state, whichever order the tasks ran in.
        using (_saveLock.EnterScope()) {
            UpdateState snapshot;
            lock (_gate) snapshot = _state;
            // Write failures are logged and swallowed; the state in memory stays authoritative.
            try { _file.Save(snapshot); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                { _logger.LogWarning("Обновление: состояние не записано ({ErrorType})", ex.GetType().Name); }
        }
    }

    private void Track(Task task) {
        // Adding under _gate pairs with the removal in the continuation; a task may finish before
        // the continuation is attached, and the continuation still runs.
        lock (_gate) _background.Add(task);
        task.ContinueWith(finished => {
            lock (_gate) _background.Remove(finished);
            // Only faulted tasks are logged here; cancellation is not treated as an error.
            if (finished.IsFaulted) _logger.LogError(finished.Exception!.GetBaseException(), "Обновление: фоновая задача завершилась ошибкой");
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    internal async Task WaitForBackgroundAsync() {
        // Loops because finishing tasks can queue new ones (FinishDownloadAsync queues a save), so
        // one WhenAll could miss them.
        while (true) {
            Task[] tasks;
            lock (_gate) tasks = _background.ToArray();
            if (tasks.Length == 0) return;
            // Exceptions are ignored here because Track already logs them.
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
        }
    }

    // === Сведения для интерфейса ===

    private void Publish() {
        UpdateSnapshot snapshot;
        // Built and stored under the lock so Snapshot and the event always carry the same value.
        lock (_gate) { snapshot = BuildSnapshot(); _snapshot = snapshot; }
        // The captured snapshot is posted, so a handler sees the value of this publish even if
        // another publish happens in between.
        _post(() => Changed?.Invoke(snapshot));
    }

    private UpdateSnapshot BuildSnapshot() {
        var pending = _state.Pending;
        var reason = _activity.Reason;

        // MSI offers come from the pending release in state; portable offers come from
        // _portableOffer. With no target there is no offer.
        UpdateOfferView? offer = _target == UpdateTarget.Msi && pending is not null ? OfferOf(pending) : _target == UpdateTarget.Portable ? _portableOffer : null;

        // MSI — отдельно от ответа и полезности: «Позже» и кнопка «Обновить» зажигает полоску рядом с признаком, но сведения об
        // обновлении показывает и после ответа.
        var barVisible = _target == UpdateTarget.Msi && pending is not null && _barVersion == pending.Version
            && !pending.Answered && reason is null && !_exiting;
        // Example: a downloaded MSI release with no activity, enough space and Normal intent shows
        // the panel, unless a foreground download is running, in which case the download view
        // takes its place.
        var panelVisible = _installSupported && pending is not null && !pending.RebootRequired && reason is null
            && _noSpace is null && !_exiting && _exitIntent == ExitIntent.Normal
            && _download is not { Foreground: true, Phase: UpdateDownloadPhase.Running };

        // The extra flag is raised once the pending release has failed at least two install
        // attempts.
        return new UpdateSnapshot(
            _target, _checking, _state.LastSuccessfulCheck, _buttonResult, offer,
            _target == UpdateTarget.Msi ? _download : null, _noSpace, reason, _state.Notice,
            barVisible, panelVisible, _installSupported, pending is not null && pending.FailedAttempts >= 2,
            UpdateSources.DisplayHosts);
    }

    /// <summary>
    /// The size and downloaded flag come from the pending release, unlike portable offers.
    /// </summary>
    internal static UpdateOfferView OfferOf(PendingUpdate pending) => new(
        pending.Version, pending.Size, NotesOf(pending.NotesRu, pending.NotesEn, CultureInfo.CurrentUICulture), IsNewEula(pending.EulaVersion), pending.Downloaded);

    /// <summary>Если новая версия описывает другое соглашение, пользователю нельзя предлагать установку, пока он не прочитает новый текст.</summary>
    internal static bool IsNewEula(string? releaseEula) =>
        releaseEula is not null && !string.Equals(releaseEula, "2026.10-beta1", StringComparison.Ordinal);

    /// <summary>
    /// A Russian UI prefers ru notes and falls back to en; any other language prefers en and falls
    /// back to ru. Example: a German UI with only ru notes gets ru.
    /// </summary>
    internal static string? NotesOf(string? ru, string? en, CultureInfo culture) =>
        culture.TwoLetterISOLanguageName.Equals("ru", StringComparison.OrdinalIgnoreCase) ? ru ?? en : en ?? ru;

    // === Отдых работы ===

    /// <summary>Слово от <see cref="AppActivity.Changed"/>: стало занято — ответ закрывает объявление.</summary>
    private void OnActivityChanged() {
        // Начало записи ставит точку «больше не спрашиваем»; а если панелька уже завернута — так оно и есть ответом.
        var barWasVisible = Volatile.Read(ref _snapshot).BarVisible;
        // The last published snapshot is read rather than recomputed, so "visible" means what the
        // UI was last given. Starting a recording while the bar shows counts as answering it.
        if (_activity.Reason == ActivityKind.Recording && barWasVisible) {
            bool changed;
            lock (_gate) changed = AnswerLocked();
            if (changed) Track(PersistAsync());
        }
        if (_activity.Reason == ActivityKind.Recording) {
            // Запись забирает бюджет скачивания: файл остаётся как есть, ждёт конца записи или всё-таки установки.
            PauseDownloadForRecording();
        } else {
            // Any reason other than recording, including becoming free, tries to resume;
            // TryStartDownload does nothing when the release is not eligible.
            ResumeAfterRecording();
        }
        // Published in every case, because the activity reason itself is part of the snapshot.
        Publish();
    }

    // === Установка на выходе, передумывание и помощник ===

    /// <summary>Нажатие «Установить» в приложении или «Установить сейчас» во всплывающем напоминании: завершение само, без дополнительного вопроса.</summary>
    public async Task InstallNowAsync(Func<Task> requestExit) {
        // The callback performs the actual app exit and is run on the UI thread later.
        ArgumentNullException.ThrowIfNull(requestExit);
        PendingUpdate pending;
        lock (_gate) {
            // Silently returns when install is unsupported, there is nothing pending, a reboot is
            // required, the app is exiting or the app is busy.
            if (!_installSupported || _state.Pending is not { } p || p.RebootRequired || _exiting || !_activity.IsFree) return;
            // Pressing Install is also an answer, which makes a not-yet-downloaded release
            // eligible for download.
            if (AnswerLocked()) Track(PersistAsync());
            pending = _state.Pending!;
        }
        if (pending.Downloaded) {
            // HasSpaceFor records any shortage, and the publish shows it instead of exiting.
            if (!HasSpaceFor(pending)) { Publish(); return; }
            await ExitNowAsync(requestExit).ConfigureAwait(false);
            return;
        }
        // Нет файла — нет выбора: файл тянется здесь, выход стетится уже потом.
        lock (_gate) {
            // Stored so FinishDownloadAsync can exit once the file arrives. A new download started
            // by TryStartDownload is foreground because this is set.
            _installRequested = requestExit;
            // A download that is already running is brought to the foreground.
            if (_download is { } running) _download = running with { Foreground = true };
        }
        Publish();
        TryStartDownload();
    }

    private async Task ExitNowAsync(Func<Task> requestExit) {
        // Intent Now hides the panel while the exit is in progress.
        lock (_gate) _exitIntent = ExitIntent.Now;
        Publish();
        // Awaits the callback on the UI thread; any exception it throws means the exit failed.
        try { await RunOnUiAsync(requestExit).ConfigureAwait(false); }
        catch (Exception ex) {
            _logger.LogError(ex, "Обновление: выход с установкой не удался");
            // A failed exit resets the intent so the panel comes back.
            OnExitCancelled();
        }
    }

    /// <summary>Завершение на UI-потоке со взвешиванием результата; положение закрывается во всех ответах и исключениях.</summary>
    private Task RunOnUiAsync(Func<Task> action) {
        // Continuations run asynchronously so that the awaiting code does not run inline inside
        // the UI callback.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The posted lambda forwards success or the exception into the task source, so callers see
        // the callback's outcome.
        _post(async () => {
            try { await action().ConfigureAwait(true); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    private bool HasSpaceFor(PendingUpdate pending) {
        // The full size is passed where TryStartDownload passes the received bytes, since the file
        // is already complete.
        var required = UpdateSpace.Required(pending.Size, pending.Size, pending.InstalledSize);
        var free = FreeSpace(UpdatesDirectory);
        if (free >= required) return true;
        // Recorded so the snapshot shows the shortage with both numbers.
        lock (_gate) _noSpace = new UpdateSpaceShortage(required, free);
        return false;
    }

    // === Скачивание ===

    private PendingUpdate? EligibleForDownloadLocked() =>
        _transport is not null && _target == UpdateTarget.Msi && !_exiting && _downloadTask is null && _activity.Reason != ActivityKind.Recording
            && _state.Pending is { Answered: true, Downloaded: false } p ? p : null;

    private void TryStartDownload() {
        PendingUpdate pending;
        bool started;
        lock (_gate) {
            // Eligibility requires an MSI target, no running download, no recording, not exiting,
            // and a pending release that is answered but not downloaded.
            var candidate = EligibleForDownloadLocked();
            if (candidate is null) return;
            pending = candidate;
        }

        // Место считается до начала: недостача — уведомлением под панелькой, без запроса сначала.
        var received = PartLength(pending);
        // Disk I/O runs outside the lock. Example: a 100 MB release with 40 MB already in the
        // .part file passes 40 MB as received.
        var required = UpdateSpace.Required(pending.Size, received, pending.InstalledSize);
        var free = FreeSpace(UpdatesDirectory);

        started = false;
        lock (_gate) {
            // State may have changed during the I/O, so eligibility is checked again and the
            // version must still match.
            if (EligibleForDownloadLocked() is not { } current || current.Version != pending.Version) return;
            if (free < required) {
                _noSpace = new UpdateSpaceShortage(required, free);
                _download = null; _installRequested = null; // без места нет и установки «нажму и забуду»
            } else {
                _noSpace = null;
                // A new start clears any previous recording pause.
                _pauseForRecording = false;
                _downloadVersion = current.Version;
                // Linked to _lifetime so exit and disposal also stop this download.
                _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                // The view starts from the bytes already on disk; it is foreground when an Install
                // press is waiting.
                _download = new UpdateDownloadView(UpdateDownloadPhase.Running, _installRequested is not null, received, current.Size);
                // Captured locally so DownloadAsync receives and disposes its own source even
                // after the field is cleared.
                var cts = _downloadCts;
                _downloadTask = Task.Run(() => DownloadAsync(current, cts));
                // Tracked so disposal waits for it, and so a fault in it is logged.
                Track(_downloadTask);
                started = true;
            }
        }
        // A shortage is logged; the notice itself reaches the UI through the publish that follows.
        if (!started) _logger.LogInformation("Обновление: скачивание не начато, места не хватает");
        Publish();
    }

    private async Task DownloadAsync(PendingUpdate pending, CancellationTokenSource cts) {
        // Describes the expected installer (name, size, hash) so the transport can check what it
        // receives.
        var file = new UpdateFile(UpdateFileKind.Msi, pending.Culture, pending.FileName, pending.Size, pending.Sha256, pending.InstalledSize);
        InstallerDownloadResult result;
        try {
            // Progress is reported synchronously on the download's own thread through
            // SyncProgress.
            result = await _transport!.DownloadInstallerAsync(
                pending.Version, file, UpdatesDirectory, new SyncProgress(OnDownloadProgress), cts.Token).ConfigureAwait(false);
        } catch (OperationCanceledException) {
            result = new InstallerDownloadResult(InstallerDownloadState.Cancelled, InstallerDownloadError.None, null, null, 0);
        } catch (Exception ex) {
            _logger.LogWarning("Обновление: скачивание завершилось сбоем ({ErrorType})", ex.GetType().Name);
            result = new InstallerDownloadResult(InstallerDownloadState.Failed, InstallerDownloadError.EmbeddedOperationFailed, null, null, 0);
        }
        // Every outcome, including cancellation, goes through FinishDownloadAsync so the download
        // fields are always cleared.
        await FinishDownloadAsync(pending, result, cts).ConfigureAwait(false);
    }

    private void OnDownloadProgress(InstallerDownloadProgress progress) {
        lock (_gate) {
            // Progress is applied only while the view is Running, so late reports cannot overwrite
            // a paused or failed view.
            if (_download is { Phase: UpdateDownloadPhase.Running } running)
                _download = running with { ReceivedBytes = progress.ReceivedBytes, TotalBytes = progress.TotalBytes };
        }
        // Publishes on every report.
        Publish();
    }

    private async Task FinishDownloadAsync(PendingUpdate pending, InstallerDownloadResult result, CancellationTokenSource cts) {
        Func<Task>? installNow = null;
        string[] discard = [];
        var retryAfterPause = false;
        lock (_gate) {
            // Cleared first so that TryStartDownload sees the release as eligible again on retry.
            _downloadTask = null;
            _downloadCts = null;
            _downloadVersion = null;
            // False when a check replaced or removed the pending release during the download.
            var currentVersion = _state.Pending is { } p && p.Version == pending.Version;
            // The last progress values are kept so a paused or failed view still shows how far the
            // download got.
            var received = _download?.ReceivedBytes ?? 0;
            var total = _download?.TotalBytes ?? pending.Size;
            var foreground = _download?.Foreground ?? false;

            // Объявление сменено во время скачивания: расклад уже не этот, результат не трогает состояние.
            if (!currentVersion) { _download = null; }
            else switch (result.State) {
                case InstallerDownloadState.Success:
                    // UpdateRules marks the release downloaded; the view and any space shortage
                    // are cleared.
                    _state = UpdateRules.OnDownloaded(_state);
                    _download = null;
                    _noSpace = null;
                    // Нажатие «Установить» рядом с полоской переживало скачивание: файл он бросил из-за отмены приложения, а
                    // проверка того и присылает снова, — значит, отказаться от установки есть основание только здесь, когда
                    // файл на месте.
                    if (_installRequested is { } requested && _activity.IsFree && !_exiting) installNow = requested;
                    // Cleared whether or not it was used, so a later download will not exit the
                    // app on its own.
                    _installRequested = null;
                    break;
                case InstallerDownloadState.Cancelled:
                    // A pause keeps the bytes and size in a PausedRecording view; a cancel that
                    // was not a pause just removes the view.
                    if (_pauseForRecording) {
                        _download = new UpdateDownloadView(UpdateDownloadPhase.PausedRecording, foreground, received, total);
                        retryAfterPause = _activity.Reason != ActivityKind.Recording; // запись успела закончиться до этого же отсчёта
                    } else {
                        _download = null;
                    }
                    break;
                default:
                    _installRequested = null;
                    // Any other result is a failure, which also cancels a waiting install request.
                    HandleDownloadFailureLocked(pending, result, received, total, foreground, ref discard);
                    break;
            }
        }
        // Disposed outside the lock, after which PauseDownloadForRecording and
        // CancelDownloadIfStale can hit ObjectDisposedException, which they ignore.
        cts.Dispose();

        _logger.LogInformation("Обновление: скачивание — {State} {Error}", result.State, result.Error);
        DeleteUpdateFiles(discard);
        // Saved every time, even when only the view changed, because a saved save is harmless.
        Track(PersistAsync());
        Publish();

        // Either exits for an install the user asked for, or retries after a recording that ended
        // before this point; never both.
        if (installNow is not null) await ExitNowAsync(installNow).ConfigureAwait(false);
        else if (retryAfterPause) TryStartDownload();
    }

    private void HandleDownloadFailureLocked(
        PendingUpdate pending, InstallerDownloadResult result, long received, long total, bool foreground, ref string[] filesToDelete) {
        switch (result.Error) {
            // A corrupted file has its installer, partial file and sidecar removed, and
            // UpdateRules updates the state for the corruption.
            case InstallerDownloadError.HashMismatch:
                _state = UpdateRules.OnDownloadCorrupted(_state, Env());
                filesToDelete = [pending.FileName, pending.FileName + ".part", pending.FileName + ".part.json"];
                _barVersion = null; // файл непригодной версии не предлагается, даже если показывался в этом запуске
                _download = null;
                break;
            // The needed space is recomputed from the bytes already received, and the current free
            // space is read now.
            case InstallerDownloadError.DiskFull:
                _noSpace = new UpdateSpaceShortage(UpdateSpace.Required(pending.Size, received, pending.InstalledSize), FreeSpace(UpdatesDirectory));
                _download = null;
                break;
            // Only an offline pause is resumed later by OnNetworkAvailable.
            case InstallerDownloadError.NetworkUnavailable:
                // Обрыв связи — уведомления о месте и о таком объявлении не добавляет, отличается только нижняя строка состояния.
                _download = new UpdateDownloadView(UpdateDownloadPhase.PausedOffline, foreground, received, total);
                break;
            default:
                // Any other error leaves a Failed view with the progress reached so far.
                _download = new UpdateDownloadView(UpdateDownloadPhase.Failed, foreground, received, total);
                break;
        }
    }

    private void PauseDownloadForRecording() {
        CancellationTokenSource? cts;
        // Does nothing when no download is running, so no pause flag is left behind.
        lock (_gate) { cts = _downloadCts; if (cts is null) return; _pauseForRecording = true; }
        // The source may already be disposed by FinishDownloadAsync; that race is ignored.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Resuming is just another start attempt; the .part length lets it continue from the bytes
    /// already received.
    /// </summary>
    private void ResumeAfterRecording() => TryStartDownload();

    private void CancelDownloadIfStale() {
        CancellationTokenSource? cts = null;
        lock (_gate) {
            // A running download counts as stale when the pending release is gone or has a
            // different version than the one being fetched.
            if (_downloadVersion is { } v && (_state.Pending is null || _state.Pending.Version != v)) cts = _downloadCts;
        }
        // FinishDownloadAsync then sees the version is no longer current and only clears the view.
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    // === Сеть и прекращение службы ===

    private void OnNetworkAvailable() {
        bool resume;
        lock (_gate) {
            var now = _time.GetUtcNow();
            // Example: if the last resume was 4 minutes ago the event is ignored; at 10 minutes or
            // more the download resumes.
            resume = _download is { Phase: UpdateDownloadPhase.PausedOffline } && _downloadTask is null
                && (_lastNetworkResume is not { } last || now - last >= NetworkResumeInterval);
            // The time is recorded only when a resume actually starts.
            if (resume) _lastNetworkResume = now;
        }
        if (resume) TryStartDownload();
    }

    public async Task StopForExitAsync() {
        Task? task;
        lock (_gate) {
            // Set under the lock together with dropping the install request, so a download that
            // finishes now will not trigger an exit.
            _exiting = true;
            _installRequested = null;
            task = _downloadTask;
        }
        // Cancelling the lifetime stops the download through its linked token.
        await _lifetime.CancelAsync().ConfigureAwait(false);
        if (task is not null) {
            // Waits at most one second; a timeout is logged and any other exception is ignored.
            try { await task.WaitAsync(TimeSpan.FromSeconds(1)).ConfigureAwait(false); }
            catch (TimeoutException) { _logger.LogWarning("Обновление: скачивание не остановилось за секунду"); }
            catch { }
        }
        // Publish sees _exiting, which hides the bar and panel.
        Publish();
    }

    /// <summary>
    /// Length of the ".part" file, used as the resume offset for the space check; a missing file or
    /// any path or I/O error gives 0.
    /// </summary>
    private long PartLength(PendingUpdate pending) {
        try {
            var info = new FileInfo(Path.Combine(UpdatesDirectory, pending.FileName + ".part"));
            return info.Exists ? info.Length : 0;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return 0; }
    }

    /// <summary>Свободно на разделе, где положен каталог обновлений; недоступное или неизвестное считается достаточным — отказ обязан проистекать из разыскания места, не из предположения.</summary>
    private static long DefaultFreeSpace(string directory) {
        try {
            // Walks up from the updates folder to the nearest folder that exists, since the
            // updates folder may not exist yet.
            var full = Path.GetFullPath(directory);
            for (; full is not null && !Directory.Exists(full); full = Path.GetDirectoryName(full)) { }
            // With no existing ancestor, or on error, free space counts as unlimited.
            return full is null ? long.MaxValue : new DriveInfo(Path.GetPathRoot(full)!).AvailableFreeSpace;
        } catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
            { return long.MaxValue; }
    }

    // === Установка на выходе ===

    /// <summary>Точка выхода после подтверждённого завершения и остановки записи.</summary>
    public void PrepareExit() {
        // Returns early, without reading state, when this install cannot install updates.
        if (!_installSupported) return;
        PendingUpdate pending;
        InstallMode mode;
        // Файл сверяется до изменения состояния: пустая папка не ставит установщик, а помощник не родится на пустом месте.
        lock (_gate) {
            // Only a downloaded release can be installed at exit.
            if (_state.Pending is not { Downloaded: true } p) return;
            // The file is checked before any state change, so a missing installer leaves the state
            // untouched.
            if (!InstallerFileMatches(p)) { _logger.LogWarning("Обновление: установщика нет на месте, помощник не запускается"); return; }

            // UpdateRules chooses the install mode from the exit intent and system shutdown; no
            // mode means no install this time.
            var decision = UpdateRules.AtExit(_state, _exitIntent, _isShuttingDown(), Env());
            if (decision.Mode is not { } m) return;
            _state = decision.State;
            // План уже описывает результат решения, записанный до запуска: отставания состояния от плана быть не должно.
            pending = _state.Pending!;
            mode = m;
        }
        // Saved synchronously before launch, so the recorded attempt is on disk before the helper
        // starts.
        SaveLatest();

        // The plan is built inside LaunchHelper so that an exception while building it also counts
        // as a failed launch.
        if (!LaunchHelper(() => BuildPlan(_paths, _install, _dev, pending, mode, _installed))) {
            // Записанное состояние не откатывается: установщик на месте и повтор начнётся на следующем запуске.
            lock (_gate) _state = UpdateRules.OnLaunchFailed(_state, mode, Env());
            // OnLaunchFailed records the failure for this mode, and the result is saved again.
            SaveLatest();
        }
    }

    private bool LaunchHelper(Func<InstallPlan> buildPlan) {
        // An exception from building the plan or from the launcher is logged and reported as
        // false.
        try { return _launcher.TryLaunch(buildPlan(), HelperSourcePath()); }
        catch (Exception ex) { _logger.LogWarning("Обновление: помощник не запущен ({ErrorType})", ex.GetType().Name); return false; }
    }

    /// <summary>
    /// Instance shortcut over the static check, using this service's updates folder.
    /// </summary>
    private bool InstallerFileMatches(PendingUpdate pending) => InstallerFileMatches(UpdatesDirectory, pending);

    /// <summary>Совпадение размера объявленной полезной нагрузки со скачанным файлом.</summary>
    internal static bool InstallerFileMatches(string updatesDirectory, PendingUpdate pending) {
        // Compares only the length with the declared size; a missing file or a path or I/O error
        // gives false.
        try {
            var info = new FileInfo(Path.Combine(updatesDirectory, pending.FileName));
            return info.Exists && info.Length == pending.Size;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { return false; }
    }

    /// <summary>
    /// The helper executable is expected next to the running app.
    /// </summary>
    internal static string HelperSourcePath() => Path.Combine(AppContext.BaseDirectory, "torraVik.Updater.exe");

    internal static InstallPlan BuildPlan(
        AppPaths paths, InstallInfo install, UpdateDevOptions dev, PendingUpdate pending, InstallMode mode, ProductVersion installed) {
        // Derives the updates folder from paths itself, so it works without a service instance.
        var updates = Path.Combine(paths.AppDataDirectory, UpdatesFolderName);

        // `with { }` makes a copy of the fake options, so setting RelaunchVersion does not change
        // the shared dev options.
        FakeInstall? fake = install.Kind == AppInstallKind.Development && dev.FakeInstall is { } fk ? fk with { } : null;
        if (fake is not null) {
            // The fake relaunches as the new version only when its simulated exit code is 0.
            fake.RelaunchVersion = fake.ExitCode == 0 ? pending.Version : null;
        }

        // The helper runs in Russian for a Russian UI and in English for everything else.
        var language = string.Equals(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, "ru", StringComparison.OrdinalIgnoreCase) ? "ru" : "en";
        // MSI installs relaunch the exe in the install folder; other kinds relaunch the current
        // process path, with a fallback when that is unavailable.
        var relaunch = install.Kind == AppInstallKind.Msi
            ? Path.Combine(install.InstallFolder, "torraVik.MauiApp.exe")
            : Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "torraVik.MauiApp.exe");

        // The helper gets this process's id and start ticks together with the installer path, size
        // and hash. Logs and install-result.json all sit in the updates folder, and the skip
        // seconds are set only in Startup mode.
        return new InstallPlan(
            mode, language, Environment.ProcessId, torraVik.WinApp.WinUI.NativeProcess.CurrentProcessStartTimeUtcTicks(), relaunch,
            install.InstallFolder, Path.Combine(updates, pending.FileName), pending.Size, pending.Sha256, installed, pending.Version,
            mode != InstallMode.Close, mode == InstallMode.Startup ? StartupSkipSeconds : 0,
            Path.Combine(updates, FormattableString.Invariant($"install-{pending.Version}.log")),
            Path.Combine(updates, "install-result.json"),
            Path.Combine(updates, "updater.log"))
            { Fake = fake };
    }

    /// <summary>
    /// Passed to the helper only for Startup installs.
    /// </summary>
    internal const int StartupSkipSeconds = 10;

    /// <summary>Решение до показа окна: разбирается итог прошлой установки и при необходимости запускается помощник.</summary>
    public static StartupOutcome DecideAtStartup(
        AppPaths paths, InstallInfo install, UpdateDevOptions dev, bool skipRequested,
        IUpdaterLauncher launcher, TimeProvider timeProvider, ILogger logger) {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(install);
        ArgumentNullException.ThrowIfNull(dev);
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        // The service does not exist yet, so a separate state file is opened here;
        // ForwardingLogger adapts the plain logger to the typed one the file expects.
        var file = new UpdateStateFile(paths.AppDataDirectory, timeProvider, new ForwardingLogger<UpdateStateFile>(logger));
        var loaded = file.Load();
        var (target, msiCulture) = ResolveTarget(install, dev);

        // Non-MSI targets and state saved by a newer version are returned as loaded, with no
        // launch and no save.
        if (target != UpdateTarget.Msi || loaded.Status == UpdateStateLoadStatus.Newer)
            return new StartupOutcome(false, loaded.State, loaded.Status); // чужой экземпляр нового выпуска свой счёт не ведёт

        var updates = Path.Combine(paths.AppDataDirectory, UpdatesFolderName);
        var resultPath = Path.Combine(updates, "install-result.json");
        // The previous helper's result is read only when its file exists; otherwise UpdateRules
        // gets null.
        var result = File.Exists(resultPath) ? InstallResultFile.TryRead(resultPath) : null;

        var installed = InstalledVersion(dev);
        // Mirrors Env() for use before the service exists, with the target fixed to MSI.
        var env = new UpdateEnvironment(
            installed, AppVersionInfo.Current.IsBeta ? UpdateChannel.Beta : UpdateChannel.Stable, UpdateTarget.Msi,
            msiCulture, "2026.10-beta1", timeProvider.GetUtcNow());

        // Файл решения проверяется до решения, чтобы его отсутствие и переименованный не открывий путь уже не походили на перепрыг на предшествующем.
        var pending = loaded.State.Pending;
        // Example: with no pending release the state is Missing; a file of the right size is
        // Present; a file of another size is SizeMismatch; no file is Missing.
        var fileState = pending is null ? InstallerFileState.Missing
            : InstallerFileMatches(updates, pending) ? InstallerFileState.Present
            : File.Exists(Path.Combine(updates, pending.FileName)) ? InstallerFileState.SizeMismatch : InstallerFileState.Missing;

        // UpdateRules chooses the state, the action and the files to delete from the loaded state,
        // the previous result, the file state and the skip request.
        var decision = UpdateRules.AtStartup(loaded.State, result, fileState, skipRequested, env);
        var state = decision.State;
        var action = decision.Action;

        // Решение ожидало — запуск не состоялся, обновление не исчезло из вида, и продукт идёт своим путём.
        if (action == StartupAction.Launch && !IsInstallSupported(install, dev, target)) {
            // When the install kind cannot install, the launch is dropped and the launch record is
            // cleared, but the pending release is kept.
            action = StartupAction.None;
            state = ClearLaunch(state);
        }

        // Cleanup uses the state before and after the decision, so logs are removed only for a
        // completed update.
        CleanUpAfterResult(updates, loaded.State, state, result, decision.FilesToDelete, logger);
        // The result file is deleted once read, so the next start does not process it again.
        if (File.Exists(resultPath)) TryDelete(resultPath, logger);

        var launched = false;
        if (action == StartupAction.Launch && state.Pending is { } installing) {
            Save(file, state, logger); // учёт попытки записывается до запуска, на ходу он неважен
            launched = TryLaunch(launcher, () => BuildPlan(paths, install, dev, installing, InstallMode.Startup, installed), logger);
            // A failed launch is recorded in the state and saved below.
            if (!launched) state = UpdateRules.OnLaunchFailed(state, InstallMode.Startup, env);
        }

        // Saves only when the decision changed the state; the launch path already saved before
        // starting the helper.
        if (!launched && !Equals(state, loaded.State)) Save(file, state, logger);
        return new StartupOutcome(launched, state, loaded.Status);
    }

    /// <summary>Скачанный том не объявляется успешным скачиванием загрузчиком, поэтому учёт запуска убирается сразу.</summary>
    private static UpdateState ClearLaunch(UpdateState state) =>
        state.Pending is { } p ? state with { Pending = p with { InstallLaunchedAt = null, InstallLaunchedMode = null } } : state;

    /// <summary>Итог, давший решению исчезнуть, закрывается и на бегу, и до разбора состояния, чтобы не оставалось у ближе.</summary>
    private static void CleanUpAfterResult(string updates, UpdateState before, UpdateState after,
        InstallResult? result, IReadOnlyList<string> names, ILogger logger) {
        foreach (var name in names) {
            // Names with a path separator are skipped, so deletes stay inside the updates folder.
            if (name.Length > 0 && !name.Contains('\\') && !name.Contains('/')) TryDelete(Path.Combine(updates, name), logger);
        }
        // The plan file is deleted on every MSI startup that reaches this point.
        TryDelete(Path.Combine(updates, "install-plan.json"), logger);
        // The version log is removed only when the pending release cleared with an Updated notice
        // and a result naming the target version exists.
        if (before.Pending is not null && after.Pending is null && after.Notice is { Kind: UpdateNoticeKind.Updated }
            && result is not null)
            TryDelete(Path.Combine(updates, FormattableString.Invariant($"install-{result.TargetVersion}.log")), logger);
    }

    private static void TryDelete(string path, ILogger logger) {
        // Delete failures are logged and swallowed, so startup continues.
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { logger.LogWarning("Обновление: файл не удалён ({ErrorType})", ex.GetType().Name); }
    }

    private static void Save(UpdateStateFile file, UpdateState state, ILogger logger) {
        // Catches the same exceptions as SaveLatest, so a write failure never stops startup.
        try { file.Save(state); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            { logger.LogWarning("Обновление: состояние не записано ({ErrorType})", ex.GetType().Name); }
    }

    private static bool TryLaunch(IUpdaterLauncher launcher, Func<InstallPlan> buildPlan, ILogger logger) {
        // Static twin of LaunchHelper for use before the service exists.
        try { return launcher.TryLaunch(buildPlan(), HelperSourcePath()); }
        catch (Exception ex) { logger.LogWarning("Обновление: помощник не запущен ({ErrorType})", ex.GetType().Name); return false; }
    }

    /// <summary>
    /// Calls the callback on the reporting thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context; OnDownloadProgress does its own locking and posting.
    /// </summary>
    private sealed class SyncProgress : IProgress<InstallerDownloadProgress> {
        private readonly Action<InstallerDownloadProgress> _report;
        public SyncProgress(Action<InstallerDownloadProgress> report) { _report = report; }
        public void Report(InstallerDownloadProgress value) => _report(value);
    }

    /// <summary>
    /// Passes every call through to the wrapped logger, so the state file logs under the caller's
    /// category.
    /// </summary>
    private sealed class ForwardingLogger<T> : ILogger<T> {
        private readonly ILogger _inner;
        public ForwardingLogger(ILogger inner) { _inner = inner; }
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            _inner.Log(logLevel, eventId, state, exception, formatter);
    }
}
