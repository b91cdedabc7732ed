/*
 * Starts the assembled application through BackgroundApp and drives its background jobs:
 * diarization, overlap processing, retranscription, update download and install, model setup,
 * first-run settings and the diarization attempts file. Most tests wait on a controller's
 * StateChanged event, filtered to one call id, through BackgroundApp.WaitAsync, which also takes a
 * getter for the current state and a predicate for the state to wait for. Some tests replace a
 * runner in the service collection. ObservedRunner wraps the real child-process runner to see its
 * start and to fake engine failures, HeldOverlapRunner blocks until cancelled, and StartClock
 * holds the background pass's delay until the test releases it. Update tests copy a signed source
 * folder into the app root and point the app at it through the variables built by
 * UpdateEnvironment.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Diarization;
using torraVik.Core.Models;
using torraVik.Core.Overlaps.Worker;
using torraVik.Core.Recording;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.Core.Update;
using torraVik.Core.Transcription.Retranscription;
using torraVik.Network.Models;
using torraVik.Tests.Network.Updates;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;

namespace torraVik.Tests.WinApp.Background;

// Фоновые работы приложения через его собранные службы; исполнители — сама программа дочерним процессом.
public sealed class BackgroundJobsTests
{
    [Fact]
    public async Task DiarizationAfterCallAndRedoRunTheProgramAsWorker()
    {
        // Each test starts its own application and disposes it asynchronously when the using scope
        // ends.
        await using var app = await BackgroundApp.StartAsync();
        var diarization = app.Get<DiarizationController>();
        // Both utterances are recorded with the flag set to true, and the worker below reports
        // NoRemoteSpeech for this call.
        long call = await app.RecordAsync((true, "Добрый день"), (true, "Начнём"));

        // Enqueue with no explicit request kind is asserted below to come back as an
        // AfterRecording request.
        diarization.Enqueue(call);
        var afterCall = await WaitAsync(diarization, call, DiarizationRunKind.Finished);
        Assert.Equal((DiarizationWorkerOutcomeKind.Completed, DiarizationRequestKind.AfterRecording),
            (afterCall.Outcome, afterCall.Request));
        // Исполнитель прочитал звонок из хранилища: речи собеседников нет — размечать нечего.
        Assert.Equal((DiarizationState.Skipped, DiarizationReason.NoRemoteSpeech), (afterCall.Result!.State, afterCall.Result.Reason));

        // The redo goes through DiarizationRequests rather than the controller. The wait below
        // also filters on the Redo kind, so the Finished state left by the first run cannot
        // satisfy it.
        await app.Get<DiarizationRequests>().RedoAsync(call, speakers: 2, SpeakerNamePolicy.Reset);
        var redo = await WaitAsync(diarization, call, DiarizationRunKind.Finished, DiarizationRequestKind.Redo);
        Assert.Equal((2, SpeakerNamePolicy.Reset, DiarizationWorkerOutcomeKind.Completed), (redo.Speakers, redo.SpeakerNames, redo.Outcome));
    }

    [Fact]
    public async Task JobsWithoutModelsFailWithTheirReason()
    {
        await using var app = await BackgroundApp.StartAsync();
        long call = await app.RecordAsync((true, "Слышно?"), (false, "Да, слышно"));

        var diarization = app.Get<DiarizationController>();
        // The app runs without models here, so the real worker child fails with ModelsUnavailable.
        // The controller turns that error into the localized Problem text checked below.
        diarization.Enqueue(call, DiarizationRequestKind.Manual);
        var failed = await WaitAsync(diarization, call, DiarizationRunKind.Failed);
        Assert.Equal((DiarizationWorkerOutcomeKind.Failed, DiarizationWorkerError.ModelsUnavailable),
            (failed.Outcome, failed.Error));
        Assert.Equal(UiText.Get("CallView_Diarization_Reason_ModelsUnavailable"), failed.Problem);
        diarization.Enqueue(call, DiarizationRequestKind.Repair); // «Повторить» после сбоя: исполнитель запускается снова
        // Filtering on Repair keeps the earlier Manual failure, which is also Failed, from ending
        // this wait.
        Assert.Equal(DiarizationWorkerError.ModelsUnavailable,
            (await WaitAsync(diarization, call, DiarizationRunKind.Failed, DiarizationRequestKind.Repair)).Error);

        var overlaps = app.Get<OverlapController>();
        // Overlap processing fails for the same reason, but its problem text comes from a
        // different UiText key than diarization's.
        overlaps.Enqueue(call, [1], OverlapRequestKind.User);
        var state = await BackgroundApp.WaitAsync<OverlapQueueState>(
            handler => overlaps.StateChanged += (id, value) => { if (id == call) handler(value); },
            () => overlaps.GetState(call), value => value.Kind == OverlapQueueKind.Failed);
        Assert.Equal(UiText.Get("Overlaps_Problem_Models"), state.Problem);

        var retranscription = app.Get<RetranscriptionController>();
        Exception? reported = null;
        retranscription.Failed += (_, error) => reported = error;
        // A failed start reaches the caller twice: StartAsync throws, and the Failed event
        // receives an exception of the same type. Both are asserted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => retranscription.StartAsync(call,
            new RetranscriptionOptions(RetranscriptionTargetChannel.Loopback, AutoDiarize: true)));
        Assert.IsType<InvalidOperationException>(reported);
        // Сессия освобождается в finally фоновой задачи, уже после сбоя ожидаемой задачи.
        Assert.True(SpinWait.SpinUntil(() => !retranscription.IsRunning(call), TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task OverlapRunInterruptedByRecordingResumesItsMomentsAndStopClearsThem()
    {
        // HeldOverlapRunner replaces the real overlap runner, so a run stays active until the
        // controller cancels it and the test decides when interruptions happen.
        var runner = new HeldOverlapRunner();
        await using var app = await BackgroundApp.StartAsync(replace: services => services.AddSingleton<IOverlapWorkerRunner>(runner));
        long call = await app.RecordAsync((false, "Алло"));
        var overlaps = app.Get<OverlapController>();

        overlaps.Enqueue(call, [1, 2], OverlapRequestKind.User);
        // The first start receives both moment ids in one request.
        Assert.Equal([1L, 2L], (await runner.Started.Reader.ReadAsync()).MomentIds);
        // Marking recording active interrupts the running overlap job. The call's state goes back
        // to Queued with both moments still pending, rather than to Failed or to an empty list.
        overlaps.SetRecordingActive(true);
        var paused = await WaitAsync(overlaps, call, state => state.Kind == OverlapQueueKind.Queued);
        Assert.Equal([1L, 2L], paused.Pending);
        overlaps.SetRecordingActive(false);
        // Once recording ends, the same two moments start again and arrive as a second request on
        // the Started channel.
        Assert.Equal([1L, 2L], (await runner.Started.Reader.ReadAsync()).MomentIds);

        // StopAsync ends the job for good. Unlike the pause above, it leaves the Stopped state
        // with no pending moments.
        await overlaps.StopAsync(call);
        Assert.Equal((OverlapQueueKind.Stopped, 0), (overlaps.GetState(call)!.Kind, overlaps.GetState(call)!.Pending.Count));
    }

    [Fact]
    public async Task UpdateCheckDownloadsTheOfferedInstallerAndRejectsAForeignSignature()
    {
        // UpdateSourceFolder builds a signed update source, and Publish adds version 2.0.0 with
        // this installer under "site".
        using var folder = new UpdateSourceFolder();
        var installer = UpdateSourceFolder.Installer(5000);
        folder.Publish("site", "2.0.0", installer);
        // UpdateEnvironment sets the installed version to 1.0.0, so the published 2.0.0 is newer
        // and gets offered.
        await using var app = await BackgroundApp.StartAsync(root => UpdateEnvironment(root, folder));
        var updates = app.Get<UpdateService>();

        // CheckNowAsync reads and verifies the manifest. The snapshot then reports Available with
        // the offered version string.
        await updates.CheckNowAsync();
        Assert.Equal((UpdateButtonResult.Available, "2.0.0"), (updates.Snapshot.ButtonResult, updates.Snapshot.Offer?.Version.ToString()));
        updates.Later(); // ответ на полоску: скачивание идёт в фоне
        await BackgroundApp.WaitAsync<UpdateSnapshot>(handler => updates.Changed += handler, () => updates.Snapshot,
            snapshot => snapshot.Offer?.Downloaded == true);
        // Exactly one .msi may exist in the updates directory, and its bytes must equal the
        // published installer.
        Assert.Equal(installer, File.ReadAllBytes(Directory.GetFiles(updates.UpdatesDirectory, "*.msi").Single()));

        // A key the app does not trust signs the 2.0.1 manifest. A second app over the same folder
        // then reports NotConfirmed instead of an offer.
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        folder.Publish("site", "2.0.1", installer, signer: stranger);
        await using var rejecting = await BackgroundApp.StartAsync(root => UpdateEnvironment(root, folder));
        await rejecting.Get<UpdateService>().CheckNowAsync();
        Assert.Equal(UpdateButtonResult.NotConfirmed, rejecting.Get<UpdateService>().Snapshot.ButtonResult);
    }

    [Fact]
    public async Task InstallAtExitAndInstallNowWriteThePlanAndLaunchTheCopiedUpdater()
    {
        using var folder = new UpdateSourceFolder();
        folder.Publish("site", "2.0.0", UpdateSourceFolder.Installer(5000));
        // The scenario runs twice, each time with its own app: false takes the install-at-exit
        // path and true takes install-now.
        foreach (bool now in new[] { false, true })
        {
            var launched = new List<(string Helper, string CommandLine)>();
            await using var app = await BackgroundApp.StartAsync(
                root => new(UpdateEnvironment(root, folder)) { [UpdateDevOptions.FakeInstallVariable] = "0" },
                startUpdater: (string helper, string commandLine, string _, out int id, out IHelperProcess process, out bool breakaway) =>
                {
                    // This delegate replaces the real process launch. It only records the helper
                    // path and command line, and reports id 7, no process and no breakaway, so
                    // nothing is actually started.
                    launched.Add((helper, commandLine));
                    (id, process, breakaway) = (7, null!, false);
                    return 0;
                });
            var updates = app.Get<UpdateService>();
            var shutdown = app.Get<AppShutdown>();
            await updates.CheckNowAsync();
            if (now)
            {
                // «Установить»: файла ещё нет — он скачивается, затем приложение выходит с установкой.
                var exited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The exit action runs the whole shutdown sequence and then completes exited, so
                // the test knows the install-now path reached the exit.
                await updates.InstallNowAsync(async () => { await shutdown.RunAsync(); exited.SetResult(); });
                // The 60-second limit turns a hung download or shutdown into a failure instead of
                // a blocked test.
                await exited.Task.WaitAsync(TimeSpan.FromSeconds(60));
            }
            else
            {
                updates.Later();
                await BackgroundApp.WaitAsync<UpdateSnapshot>(handler => updates.Changed += handler, () => updates.Snapshot,
                    snapshot => snapshot.Offer?.Downloaded == true);
                await shutdown.RunAsync(); // обычный выход: установка при закрытии
            }

            // Launch must use the updater copied into the updates directory, not the one beside
            // the test assembly. It is passed a quoted --plan argument that points at the plan
            // file in the same directory.
            string helperCopy = Path.Combine(updates.UpdatesDirectory, "torraVik.Updater.exe");
            string planPath = Path.Combine(updates.UpdatesDirectory, InstallPlanFile.FileName);
            // Assert.Single requires exactly one updater launch per iteration.
            Assert.Equal((helperCopy, $"\"{helperCopy}\" --plan \"{planPath}\""), Assert.Single(launched));
            // The copy must be byte-identical to the updater shipped next to the test binaries.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "torraVik.Updater.exe")), File.ReadAllBytes(helperCopy));
            // План в разработке называет исполняемым файлом процесс тестов, а папкой установки — клон: читается как JSON.
            using var plan = JsonDocument.Parse(File.ReadAllBytes(planPath));
            // The plan's mode is "now" or "close" depending on the iteration, it goes from 1.0.0
            // to 2.0.0, and its installer path is the single downloaded .msi.
            Assert.Equal((now ? "now" : "close", "1.0.0", "2.0.0", Directory.GetFiles(updates.UpdatesDirectory, "*.msi").Single()),
                (plan.RootElement.GetProperty("mode").GetString(), plan.RootElement.GetProperty("currentVersion").GetString(),
                plan.RootElement.GetProperty("targetVersion").GetString(),
                plan.RootElement.GetProperty("installer").GetProperty("path").GetString()));
        }
    }

    [Fact]
    public async Task BackgroundPassWaitsItsDelayRunsTheWorkerAndCountsOnlyTheCallsOwnFailures()
    {
        // Timers that the background pass creates on this clock do not fire until the test calls
        // Elapse.
        var clock = new StartClock();
        await using var app = await BackgroundApp.StartAsync(replace: services =>
        {
            // ObservedRunner wraps the real SystemWorkerRunner, so calls not listed in EngineFails
            // still run the program as a child process.
            services.AddSingleton<IDiarizationWorkerRunner>(provider => new ObservedRunner(provider.GetRequiredService<SystemWorkerRunner>()));
            // Проход с часами теста; проверка моделей прохода отвечает «есть» — исполнитель сам упрётся в их отсутствие.
            services.AddSingleton(provider => new BackgroundDiarization(provider.GetRequiredService<AppStoreHost>(),
                provider.GetRequiredService<DiarizationController>(), provider.GetRequiredService<DiarizationAttemptsFile>(),
                _ => Task.FromResult(true), clock, NullLogger<BackgroundDiarization>.Instance));
        });
        // There are three calls: models starts with no recorded failures, engine with 2 and spent
        // with 3.
        long models = await app.RecordAsync((false, "Алло")), engine = await app.RecordAsync((false, "Да")),
            spent = await app.RecordAsync((false, "Нет"));
        var host = app.Get<AppStoreHost>();
        // The attempts file is keyed by session uid rather than numeric id, so the uids are taken
        // from the pending-diarization list.
        var uid = (await host.Store!.ListPendingDiarizationsAsync(default)).ToDictionary(item => item.SessionId, item => item.SessionUid);
        // StoreKey derives the key from the store's root directory, so failure counts are kept per
        // store.
        string store = DiarizationAttemptsFile.StoreKey(host.RootDirectory);
        foreach (var (call, failures) in new[] { (engine, 2), (spent, 3) })
            for (int attempt = 0; attempt < failures; attempt++)
                await app.Get<DiarizationAttemptsFile>().RecordFailureAsync(store, uid[call], default);
        var runner = (ObservedRunner)app.Get<IDiarizationWorkerRunner>();
        // The engine call's run returns EngineFailed at once without starting the child.
        runner.EngineFails.Add(engine);
        var diarization = app.Get<DiarizationController>();
        var background = app.Get<BackgroundDiarization>();

        Assert.Null(diarization.GetState(models)); // ждёт свои 10 с
        // Elapse releases the held delay. RunPassAsync then queues the eligible calls as
        // Background requests.
        clock.Elapse();
        await background.RunPassAsync(default);
        // The models call goes to the real worker, which fails with ModelsUnavailable.
        var failed = await WaitAsync(diarization, models, DiarizationRunKind.Failed);
        Assert.Equal((DiarizationRequestKind.Background, DiarizationWorkerError.ModelsUnavailable), (failed.Request, failed.Error));
        Assert.Equal(models, await runner.Started.Reader.ReadAsync()); // исполнитель — дочерний процесс программы
        await WaitAsync(diarization, engine, DiarizationRunKind.Failed);
        // OutcomesSettledAsync waits for the attempts bookkeeping, so the counts read below are
        // final. Worked example: engine had 2 failures and its EngineFailed outcome makes 3, at
        // which point AttemptsExhausted is true. The ModelsUnavailable failure leaves models at 0,
        // and spent already had 3, so the pass never queued it.
        await background.OutcomesSettledAsync();
        // Нет моделей — не вина звонка; сбой движка — третья попытка; исчерпавший попытки не ставится.
        Assert.Equal((0, 3, true, (DiarizationRunState?)null), (background.AttemptsOf(uid[models]), background.AttemptsOf(uid[engine]),
            background.AttemptsExhausted(uid[engine]), diarization.GetState(spent)));
    }

    [Fact]
    public async Task SecondVoiceOfAStoredMomentIsOfferedAssignedAndRejected()
    {
        await using var app = await BackgroundApp.StartAsync();
        // Both utterances are recorded with the flag set to false.
        long call = await app.RecordAsync((false, "Давайте начнём"), (false, "Минуту"));
        var store = app.Get<AppStoreHost>().Store!;
        // The moment is written straight into the SQLite file. Pooling=False stops a pooled
        // connection from keeping the database open after dispose.
        using (var connection = new SqliteConnection($"Data Source={store.DatabasePath};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // One overlap record and one 'done' moment are attached to the utterance with seq = 1.
            // The moment carries a recognized second voice from 200 to 700 ms, which is the state
            // the second-voice actions work on.
            command.CommandText = $"""
                INSERT INTO session_overlaps (session_id, source, detected_at_ms) VALUES ({call}, 'scan', 0);
                INSERT INTO overlap_moments (session_id, utterance_id, channel, overlap_start_ms, overlap_ms, more_voices, state,
                                             voice_text, voice_recognized_text, voice_start_ms, voice_end_ms)
                SELECT session_id, id, 1, 200, 500, 0, 'done', 'перебил собеседник', 'перебил собеседник', 200, 700
                FROM utterances WHERE session_id = {call} AND seq = 1;
                """;
            command.ExecuteNonQuery();
        }

        var culture = CultureInfo.GetCultureInfo("ru-RU");
        var model = app.Get<OverlapModelState>();
        // LoadAsync reloads the session on each call and rebuilds OverlapPanelInput from the
        // current controller, model and recording states, so each check sees the store after the
        // preceding change. Assert.Single requires exactly one moment.
        async Task<(StoredSession, StoredOverlapMoment, OverlapPanelInput)> LoadAsync()
        {
            var session = await store.GetSessionAsync(call);
            return (session, Assert.Single(session.Overlaps!.Moments), new OverlapPanelInput(session, null,
                app.Get<OverlapController>().GetState(call), app.Get<DiarizationController>().GetState(call),
                model.IsReady, model.Bytes, model.SourceHost, app.Get<RecordingController>().Phase));
        }

        var (stored, moment, input) = await LoadAsync();
        // For this done moment with a recognized voice, the menu offers Edit, Revert,
        // ChooseSpeaker and Reject in that order, with no reason blocking the speaker choice.
        var menu = SecondVoiceActions.For(moment, input, culture);
        Assert.Equal([SecondVoiceAction.Edit, SecondVoiceAction.Revert, SecondVoiceAction.ChooseSpeaker, SecondVoiceAction.Reject], menu.Actions);
        Assert.Null(menu.SpeakerReason);
        // Choices without a speaker id are skipped, and the first real speaker is assigned.
        var speaker = SecondVoiceActions.SpeakerChoices(stored, moment, culture).First(choice => choice.SpeakerId is not null);
        await store.SetSecondVoiceSpeakerAsync(call, moment.Id, speaker.SpeakerId, default);
        (stored, moment, _) = await LoadAsync();
        // After the reload, exactly one choice is marked current, and it is the speaker just
        // assigned.
        Assert.Equal(speaker.SpeakerId, SecondVoiceActions.SpeakerChoices(stored, moment, culture).Single(choice => choice.IsCurrent).SpeakerId);

        // After rejection, the moment's overlap actions include RestoreVoice, and reprocessing it
        // requires confirmation.
        await store.RejectSecondVoiceAsync(call, moment.Id, default);
        (_, moment, input) = await LoadAsync();
        Assert.Equal(OverlapMomentState.Rejected, moment.State);
        Assert.Contains(OverlapAction.RestoreVoice, OverlapActions.For(moment, input));
        Assert.True(OverlapActions.NeedsReprocessConfirmation(moment));
    }

    [Fact]
    public async Task CancelledWorkerChildStopsAsInterrupted()
    {
        // ObservedRunner is used here only to signal that the child has started. EngineFails stays
        // empty.
        await using var app = await BackgroundApp.StartAsync(replace: services =>
            services.AddSingleton<IDiarizationWorkerRunner>(provider => new ObservedRunner(provider.GetRequiredService<SystemWorkerRunner>())));
        // Файлы моделей в размер каталога: исполнитель считает их отпечатки (с отменой), пока до него идёт cancel.
        foreach (var spec in ModelCatalog.RequiredForDiarization)
            foreach (var file in spec.Files)
            {
                string path = Path.Combine(app.Paths.ModelsRoot.Path, spec.RelativeDirectory, file.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                using var stream = File.Create(path);
                // SetLength gives each file its catalog size without writing any content.
                stream.SetLength(file.SizeBytes);
            }
        long call = await app.RecordAsync((false, "Алло"));
        var diarization = app.Get<DiarizationController>();

        diarization.Enqueue(call, DiarizationRequestKind.Manual);
        // Waiting for the started signal makes the cancel reach a worker that is already running.
        Assert.Equal(call, await ((ObservedRunner)app.Get<IDiarizationWorkerRunner>()).Started.Reader.ReadAsync());
        await diarization.CancelAsync(call); // как кнопка «Остановить»: cancel в stdin исполнителя
        var state = diarization.GetState(call);
        // A cancelled child ends as Interrupted in both the run kind and the worker outcome, not
        // as Failed.
        Assert.Equal((DiarizationRunKind.Interrupted, DiarizationWorkerOutcomeKind.Interrupted), (state.Kind, state.Outcome));
    }

    // Часы фонового прохода: его ожидание кончается, когда тест скажет.
    private sealed class StartClock : TimeProvider
    {
        /// <summary>
        /// Every timer created is kept here under the lock, so Elapse can release each one.
        /// </summary>
        private readonly List<ITimer> _timers = [];
        /// <summary>
        /// Once set, timers created afterwards start with a zero due time and fire immediately
        /// instead of waiting forever.
        /// </summary>
        private bool _elapsed;

        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        {
            lock (_timers)
            {
                // The requested dueTime is ignored: until Elapse, the timer's due time is
                // infinite.
                var timer = base.CreateTimer(callback, state, _elapsed ? TimeSpan.Zero : Timeout.InfiniteTimeSpan, period);
                _timers.Add(timer);
                return timer;
            }
        }

        public void Elapse()
        {
            lock (_timers)
            {
                _elapsed = true;
                // Change(Zero, Infinite) fires each held timer once right away and drops the
                // period given at creation.
                _timers.ForEach(timer => timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan));
            }
        }
    }

    // Исполнитель разметки приложения (программа дочерним процессом), у которого тест видит строку «started»; сессиям из
    // EngineFails он отвечает сбоем движка — без моделей настоящий исполнитель до движка не доходит.
    private sealed class ObservedRunner(IDiarizationWorkerRunner program) : IDiarizationWorkerRunner
    {
        /// <summary>
        /// The channel is unbounded, so TryWrite always succeeds and never blocks the worker's
        /// progress callback.
        /// </summary>
        public Channel<long> Started { get; } = Channel.CreateUnbounded<long>();
        public HashSet<long> EngineFails { get; } = [];

        public Task<DiarizationWorkerOutcome> RunAsync(DiarizationWorkerRequest request, IProgress<DiarizationWorkerMessage> progress,
            CancellationToken cancellationToken)
            => EngineFails.Contains(request.SessionId)
                ? Task.FromResult(new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.Failed, DiarizationWorkerExitCodes.Failed,
                    Failure: new WorkerFailed(DiarizationWorkerError.EngineFailed, "сбой движка")))
                : program.RunAsync(request, new Relay(message =>
                {
                    // Only WorkerStarted messages are signalled, but every message is still
                    // forwarded to the controller's progress.
                    if (message is WorkerStarted) Started.Writer.TryWrite(request.SessionId);
                    progress.Report(message);
                }), cancellationToken);

        /// <summary>
        /// Relay calls the lambda synchronously on the reporting thread. Progress&lt;T&gt; would
        /// instead post each report to a captured context or the thread pool.
        /// </summary>
        private sealed class Relay(Action<DiarizationWorkerMessage> report) : IProgress<DiarizationWorkerMessage>
        {
            public void Report(DiarizationWorkerMessage value) => report(value);
        }
    }

    // Источник обновлений — каталог внутри temp клона; манифест подписан ключом теста, которому приложение верит
    // через TALVETEC_DEV_UPDATE_TEST_KEY; установленная версия — 1.0.0, установщик — MSI ru-RU.
    private static Dictionary<string, string> UpdateEnvironment(string root, UpdateSourceFolder folder)
    {
        // The source is copied under the app's root at temp/update-source, keeping the folder's
        // relative layout. File.Copy without overwrite expects an empty target.
        string source = Path.Combine(root, "temp", "update-source");
        foreach (string file in Directory.EnumerateFiles(folder.Root, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(source, Path.GetRelativePath(folder.Root, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        // StartAsync's environment callback returns this dictionary, and the test for installing
        // adds FakeInstallVariable on top of it.
        return new()
        {
            [UpdateDevOptions.SourceDirVariable] = source,
            [UpdateDevOptions.TestKeyVariable] = folder.TestKeyVariable,
            [UpdateDevOptions.KindVariable] = "msi-ru-RU",
            [UpdateDevOptions.AppVersionVariable] = "1.0.0",
        };
    }

    [Fact]
    public async Task ModelsStayMissingWhenTheSourceLacksThemOrAnImportedFileIsWrong()
    {
        // The model source is an empty directory under root/temp, so neither download nor import
        // can find real model files.
        await using var app = await BackgroundApp.StartAsync(root => new()
        {
            [FirstRunDevOptions.ModelSourceDirVariable] = Directory.CreateDirectory(Path.Combine(root, "temp", "model-source")).FullName,
        });
        var models = app.Get<ModelSetupService>();
        await models.RefreshAsync();
        // Before any action, setup reports Missing and speech is not ready.
        Assert.Equal((ModelSetupState.Missing, false), (models.Current.State, models.Current.SpeechReady));

        // A download from the empty source fails, and the overall setup state becomes Failed.
        var download = await models.StartDownloadAsync(includeDiarization: false, includeSeparation: false);
        Assert.Equal((ModelDownloadState.Failed, ModelSetupState.Failed), (download.State, models.Current.State));

        // This is a 4096-byte all-zero file named like a model file.
        string wrong = Path.Combine(app.Root, "temp", "silero_vad.onnx");
        File.WriteAllBytes(wrong, new byte[4096]);
        var import = await models.ImportAsync([wrong], includeDiarization: false, includeSeparation: false);
        // Import rejects the file and reports it by its source file name. Setup then reports
        // Missing again, not Failed.
        Assert.Equal("silero_vad.onnx", Assert.Single(import.Rejected).SourceFileName);
        Assert.Equal((ModelSetupState.Missing, false), (models.Current.State, models.Current.SpeechReady));
    }

    [Fact]
    public async Task FirstRunAndSupportBannerChoicesAreSavedInTheSettingsFile()
    {
        await using var app = await BackgroundApp.StartAsync();
        var firstRun = app.Get<FirstRunSession>();
        await firstRun.AcceptLicenseAsync(UsageType.Personal);
        await firstRun.CompleteAsync(reminder: true, "Анна", CultureInfo.GetCultureInfo("ru-RU"));
        var support = app.Get<SupportService>();
        Assert.False(await support.IsBannerHiddenAsync());
        await support.HideBannerAsync();
        Assert.True(await support.IsBannerHiddenAsync());
        // FlushAsync writes pending settings to disk before the file is read back.
        await app.Get<SettingsService>().FlushAsync();

        // A separate AppSettingsFile reads the settings directory directly, so the check covers
        // what was persisted rather than the service's in-memory copy.
        var saved = new AppSettingsFile(app.Paths.SettingsDirectory, TimeProvider.System, NullLogger<AppSettingsFile>.Instance).Load().Settings;
        Assert.Equal(("2026.10-beta1", UsageType.Personal, "Анна", true), (saved.License.AcceptedEula, saved.License.Usage,
            saved.Recording.MeName, saved.FirstRun.Completed));
        Assert.NotNull(saved.Support.BannerHiddenUntil);
    }

    [Fact]
    public async Task AttemptsFileCountsFailuresPerStoreAndSurvivesADamagedFile()
    {
        // A unique temporary directory keeps this file apart from other tests and is deleted at
        // the end.
        string directory = Directory.CreateTempSubdirectory("torraVik-attempts-").FullName;
        var file = new DiarizationAttemptsFile(directory, TimeProvider.System, NullLogger<DiarizationAttemptsFile>.Instance);
        string store = DiarizationAttemptsFile.StoreKey(Path.Combine(directory, "store") + Path.DirectorySeparatorChar);
        string other = DiarizationAttemptsFile.StoreKey(Path.Combine(directory, "other"));

        // Counts grow per uid: a gets 1, then 2, and b gets 1.
        Assert.Equal((1, 2, 1), (await file.RecordFailureAsync(store, "a", default),
            await file.RecordFailureAsync(store, "a", default), await file.RecordFailureAsync(store, "b", default)));
        // The same uid under another store key is counted separately.
        await file.RecordFailureAsync(other, "a", default);
        // Forget removes b. Then c is recorded, and Prune, which keeps only the listed uid a,
        // drops c. The store is left with a = 2, and the other store still has a = 1.
        await file.ForgetAsync(store, "b", default);
        await file.RecordFailureAsync(store, "c", default);
        await file.PruneAsync(store, ["a"], default);
        Assert.Equal(new Dictionary<string, int> { ["a"] = 2 }, await file.ReadAsync(store, default));
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1 }, await file.ReadAsync(other, default));

        // With a damaged file, reading yields an empty map and the next failure starts again from
        // 1.
        File.WriteAllText(Path.Combine(directory, DiarizationAttemptsFile.FileName), "{ не json");
        Assert.Empty(await file.ReadAsync(store, default));
        Assert.Equal(1, await file.RecordFailureAsync(store, "a", default));
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void StartupUpdateCheckIsDueOncePerLocalDay()
    {
        // The current time is built as local noon with the local offset, so the day comparisons
        // use local days.
        var now = new DateTimeOffset(2026, 12, 10, 12, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 12, 10, 12, 0, 0)));
        // With no previous check, a check is due. A check 11 hours earlier is on the same local
        // day and is not due; 13 hours earlier falls on the previous day and is due. A last check
        // 5 minutes in the future also counts as due.
        Assert.True(UpdateCheckSchedule.IsStartupCheckDue(null, now));
        Assert.False(UpdateCheckSchedule.IsStartupCheckDue(now.AddHours(-11), now));
        Assert.True(UpdateCheckSchedule.IsStartupCheckDue(now.AddHours(-13), now));
        Assert.True(UpdateCheckSchedule.IsStartupCheckDue(now.AddMinutes(5), now));
    }

    /// <summary>
    /// The overlap state getter is read first, so a state reached before the handler is attached
    /// still ends the wait.
    /// </summary>
    private static Task<OverlapQueueState> WaitAsync(OverlapController overlaps, long call, Func<OverlapQueueState, bool> done)
        => BackgroundApp.WaitAsync<OverlapQueueState>(
            handler => overlaps.StateChanged += (id, state) => { if (id == call) handler(state); }, () => overlaps.GetState(call), done);

    // Исполнитель наложений, который работает, пока его не отменят: порядок прерываний проверяется без гонки с процессом.
    private sealed class HeldOverlapRunner : IOverlapWorkerRunner
    {
        /// <summary>
        /// Each request is written here when its run starts, so the test reads starts in order.
        /// </summary>
        public Channel<OverlapWorkerRequest> Started { get; } = Channel.CreateUnbounded<OverlapWorkerRequest>();

        public async Task<OverlapWorkerOutcome> RunAsync(OverlapWorkerRequest request, IProgress<OverlapWorkerMessage> progress,
            CancellationToken cancellationToken)
        {
            Started.Writer.TryWrite(request);
            // The delay ends only on cancellation. ContinueWith absorbs the resulting cancellation
            // exception, so the runner returns a Cancelled outcome instead of throwing.
            await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken).ContinueWith(_ => { }, TaskScheduler.Default);
            return new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.Cancelled, OverlapWorkerExitCodes.Interrupted, null, null, null, "прервано");
        }
    }

    /// <summary>
    /// A null request matches any request kind, and a given one narrows the wait to that kind.
    /// </summary>
    private static Task<DiarizationRunState> WaitAsync(DiarizationController diarization, long call, DiarizationRunKind kind,
        DiarizationRequestKind? request = null)
        => BackgroundApp.WaitAsync<DiarizationRunState>(
            handler => diarization.StateChanged += (id, state) => { if (id == call) handler(state); },
            () => diarization.GetState(call),
            state => state.Kind == kind && (request is null || state.Request == request));
}
