/*
 * Covers what the app does once a call's diarization finishes and overlap moments exist. With
 * auto-processing on and the separation model ready, moments are queued automatically and
 * re-queued on resume until a moment has failed three times. Without the model, the app offers the
 * moments instead. StartAsync swaps in DiarizedRunner, which writes a completed diarization and
 * one 'new' moment into the database, and CrashingOverlapRunner, which fails every run. It also
 * supplies an OverlapModelState whose separation readiness comes from a delegate the test
 * controls. DiarizeAsync records a short call with audio on both channels, enqueues its
 * diarization and waits for Finished.
 */
using System.Globalization;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using torraVik.Core.Audio;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Overlaps.Worker;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;

namespace torraVik.Tests.WinApp.Background;

// Решение после разметки созвона: автообработка спорных моментов и предложение. Исполнители — заместители: без настоящих
// моделей дочерний процесс до разметки и разделения голосов не доходит; готовность модели — её состояние для проверок.
public sealed class OverlapAutoAndOfferTests
{
    [Fact]
    public async Task AutoModeRunsTheMomentsOfADiarizedCallAndKeepsThePendingFlagUntilTheThirdCrash()
    {
        var runner = new CrashingOverlapRunner();
        await using var app = await StartAsync(() => true, runner);
        var (call, moment) = await DiarizeAsync(app);
        var overlaps = app.Get<OverlapController>();
        var store = app.Get<AppStoreHost>().Store!;

        // Each pass waits for one automatic run. On passes 2 and 3, ResumeAutoAsync re-queues the
        // auto work still pending.
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            if (attempt > 1) await overlaps.ResumeAutoAsync(default); // как при следующем запуске приложения
            var request = await runner.Started.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30));
            // The run is automatic and carries only the single moment.
            Assert.Equal((call, moment, true), (request.SessionId, Assert.Single(request.MomentIds), request.Automatic));
            await WaitAsync(overlaps, call, state => state.Kind == OverlapQueueKind.Failed);
            // Пороговый запуск держится, пока у момента остаются попытки; третье падение помечает момент ошибкой и снимает его.
            var pending = (await store.ListOverlapAutoWorkAsync(default)).SingleOrDefault(work => work.SessionId == call);
            // After crashes 1 and 2 the pending work still lists the moment. After crash 3 the
            // call has no pending entry.
            Assert.Equal(attempt < 3 ? [moment] : null, pending?.MomentIds);
        }

        var stored = Assert.Single((await store.GetSessionAsync(call)).Overlaps!.Moments);
        // The stored moment ends Failed, with AutoAttempts at 3.
        Assert.Equal((OverlapMomentState.Failed, 3), (stored.State, stored.AutoAttempts));
    }

    [Fact]
    public async Task WithoutTheModelAutoModeOffersTheMomentsAndOnlyTheAcceptedOfferQueuesThem()
    {
        var runner = new CrashingOverlapRunner();
        // The model-readiness delegate reads this local variable, so the test can make the model
        // ready later by flipping it.
        bool ready = false;
        await using var app = await StartAsync(() => ready, runner);
        var overlaps = app.Get<OverlapController>();
        var offered = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribing before DiarizeAsync ensures an offer raised as diarization finishes is not
        // missed.
        overlaps.Offers.Changed += id => offered.TrySetResult(id);
        var (call, moment) = await DiarizeAsync(app);

        Assert.Equal(call, await offered.Task.WaitAsync(TimeSpan.FromSeconds(60)));
        var offer = overlaps.Offers.Peek(call)!;
        // The offer comes from the AfterRecording run, covers one moment and records that the
        // model was not ready.
        Assert.Equal((DiarizationRequestKind.AfterRecording, 1, false), (offer.Kind, offer.Moments, offer.ModelReady));
        var store = app.Get<AppStoreHost>().Store!;
        Assert.Empty(await store.ListOverlapAutoWorkAsync(default)); // предложение — не автообработка: порогового запуска нет
        // Страница показывает предложение по моментам списка; без модели главная кнопка ведёт за моделью.
        var session = await store.GetSessionAsync(call);
        // The offered ids are computed from the offer's DetectedAt and a panel input built with
        // the model not ready and 0 bytes.
        var ids = OverlapOfferPolicy.Offered(offer.DetectedAt, new OverlapPanelInput(session,
            await torraVik.Core.Playback.CallAudioInspector.InspectAsync(session, default), overlaps.GetState(call),
            app.Get<DiarizationController>().GetState(call), false, 0, OverlapModelState.HuggingFaceHost, RecordingPhase.Idle));
        Assert.Equal([moment], ids);
        // With the model not ready, the primary answer of the offer view is GetModel.
        Assert.Equal(OverlapOfferAnswer.GetModel, OverlapOfferPolicy.View(session, ids, false, 1, OverlapModelState.HuggingFaceHost,
            CultureInfo.GetCultureInfo("ru-RU")).Primary);

        // Показ снимает предложение; отказ ничего не ставит и настроек не меняет.
        Assert.True(overlaps.Offers.Remove(call, OverlapOfferDrop.Shown));
        Assert.Null(overlaps.Offers.Peek(call));
        Assert.Null(overlaps.GetState(call));
        Assert.True(app.Get<SettingsService>().Current.Overlaps.AutoProcess);

        // Принятое (модель получена): моменты предложения идут в обработку как просьба пользователя.
        ready = true;
        overlaps.Enqueue(call, ids, OverlapRequestKind.User);
        // A User request reaches the runner with Automatic false.
        Assert.False((await runner.Started.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(30))).Automatic);
        await WaitAsync(overlaps, call, state => state.Kind == OverlapQueueKind.Failed);
        Assert.Equal(0, Assert.Single((await store.GetSessionAsync(call)).Overlaps!.Moments).AutoAttempts); // попытки — только автоматике
    }

    // Приложение с автообработкой: исполнитель разметки — заместитель, готовность модели разделения задаёт тест.
    private static async Task<BackgroundApp> StartAsync(Func<bool> modelReady, CrashingOverlapRunner runner)
    {
        // The diarization runner, the overlap runner and the model state are replaced before the
        // app builds its services.
        var app = await BackgroundApp.StartAsync(replace: services =>
        {
            services.AddSingleton<IDiarizationWorkerRunner>(provider => new DiarizedRunner(provider.GetRequiredService<AppStoreHost>()));
            services.AddSingleton<IOverlapWorkerRunner>(runner);
            // Apart from separation, every field reports missing models. SeparationReady calls
            // modelReady each time a status is built, and SeparationBytes is 1.
            services.AddSingleton(new OverlapModelState(() => new ModelSetupStatus(ModelSetupState.Missing, false, false, 0, 0, 0,
                null, null, null, null, SeparationReady: modelReady(), SeparationBytes: 1), _ => Task.CompletedTask));
        });
        // Auto-processing is switched on through the settings service after the app has started.
        await app.Get<SettingsService>().UpdateAsync(settings => settings with { Overlaps = settings.Overlaps with { AutoProcess = true } });
        return app;
    }

    // Звонок со звуком собеседника, разметка после записи; исполнитель-заместитель пишет её итог и список из одного момента.
    private static async Task<(long Call, long Moment)> DiarizeAsync(BackgroundApp app)
    {
        var store = app.Get<AppStoreHost>().Store!;
        // The session saves audio and uses Capture diarization, so it is recorded with files and a
        // diarization entry.
        await using (var recorder = await store.BeginSessionAsync(NewSession.DefaultInfo with { StartedAt = DateTimeOffset.Now },
            new SessionRecordingOptions { SaveAudio = true, Diarization = DiarizationMode.Capture }, default))
        {
            foreach (var channel in new[] { AudioChannelKind.Loopback, AudioChannelKind.Microphone })
            {
                // Each channel gets 32,000 silent samples as an Ogg Opus file. FileMode.CreateNew
                // requires that no file exists yet.
                using var writer = new OggOpusWriter(Path.Combine(recorder.AudioDirectory!, StoredAudioFormat.FileName(channel)),
                    static target => new FileStream(target, FileMode.CreateNew, FileAccess.Write));
                writer.WriteSamples(new float[32_000]);
                writer.Complete();
            }
            // The events run from Running, to one remote utterance on loopback from 0 to 1.5 s, to
            // Stopped. The session is then completed at 2 s.
            await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Running), default);
            await recorder.WriteAsync(new UtteranceRecognized(TimeSpan.FromSeconds(2), new Utterance(1, AudioChannelKind.Loopback,
                SpeakerRole.Remote, TimeSpan.Zero, TimeSpan.FromSeconds(1.5), "Давайте начнём", TimeSpan.FromMilliseconds(80))), default);
            await recorder.WriteAsync(new SessionStateChanged(TimeSpan.FromSeconds(2), SessionState.Stopped), default);
            await recorder.CompleteAsync(TimeSpan.FromSeconds(2), default);
            var diarization = app.Get<DiarizationController>();
            // Diarization is enqueued without a kind after the session completes, as after a
            // recording.
            diarization.Enqueue(recorder.SessionId);
            await BackgroundApp.WaitAsync<DiarizationRunState>(
                handler => diarization.StateChanged += (id, state) => { if (id == recorder.SessionId) handler(state); },
                () => diarization.GetState(recorder.SessionId), state => state.Kind == DiarizationRunKind.Finished);
            // Assert.Single holds because DiarizedRunner inserts one moment per utterance, and
            // this call has one.
            return (recorder.SessionId, Assert.Single((await store.GetSessionAsync(recorder.SessionId)).Overlaps!.Moments).Id);
        }
    }

    private static Task<OverlapQueueState> WaitAsync(OverlapController overlaps, long call, Func<OverlapQueueState, bool> done)
        => BackgroundApp.WaitAsync<OverlapQueueState>(
            handler => overlaps.StateChanged += (id, state) => { if (id == call) handler(state); }, () => overlaps.GetState(call), done);

    // Исполнитель разметки: пишет в хранилище то, что пишет настоящий по размеченному звонку (разметка завершена, найден
    // один спорный момент), и сообщает итог «размечено».
    private sealed class DiarizedRunner(AppStoreHost host) : IDiarizationWorkerRunner
    {
        public Task<DiarizationWorkerOutcome> RunAsync(DiarizationWorkerRequest request, IProgress<DiarizationWorkerMessage> progress,
            CancellationToken cancellationToken)
        {
            // The runner edits the SQLite file directly, with pooling off so the file is not held
            // open afterwards.
            using (var connection = new SqliteConnection($"Data Source={host.Store!.DatabasePath};Pooling=False"))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                // Marks diarization completed, adds an overlap record from 'diarization' detected
                // at 1000 ms, and adds one 'new' moment for each utterance of the session.
                command.CommandText = $"""
                    UPDATE session_diarization SET state = 'completed' WHERE session_id = {request.SessionId};
                    INSERT INTO session_overlaps (session_id, source, detected_at_ms) VALUES ({request.SessionId}, 'diarization', 1000);
                    INSERT INTO overlap_moments (session_id, utterance_id, channel, overlap_start_ms, overlap_ms, more_voices, state)
                    SELECT session_id, id, 1, 300, 600, 0, 'new' FROM utterances WHERE session_id = {request.SessionId};
                    """;
                command.ExecuteNonQuery();
            }

            // The outcome is Completed with the success exit code, independent of the request's
            // speakers or cancellation.
            return Task.FromResult(new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.Completed, DiarizationWorkerExitCodes.Success,
                new WorkerFinished(DiarizationState.Completed, DiarizationReason.None, 2, 1, 0, 0, TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(1), false, DiarizationSource.WorkingAudio)));
        }
    }

    // Исполнитель наложений, который падает на первом моменте без итога, как процесс, оборвавшийся в обработке.
    private sealed class CrashingOverlapRunner : IOverlapWorkerRunner
    {
        public Channel<OverlapWorkerRequest> Started { get; } = Channel.CreateUnbounded<OverlapWorkerRequest>();

        public Task<OverlapWorkerOutcome> RunAsync(OverlapWorkerRequest request, IProgress<OverlapWorkerMessage> progress,
            CancellationToken cancellationToken)
        {
            Started.Writer.TryWrite(request);
            // The run is reported as WorkerFailed with exit code -1, and the first requested
            // moment is named as the failing one.
            return Task.FromResult(new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.WorkerFailed, -1, null, null, request.MomentIds[0],
                "Исполнитель завершился без итога."));
        }
    }
}
