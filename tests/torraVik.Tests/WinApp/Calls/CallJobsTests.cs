/*
 * Runs the call features end to end through services built by CallsApp, the same composition the
 * application uses, with WAV files standing in for the microphone and the meeting sound. Each test
 * creates its own throwaway app and usually starts it with the first run and licence already
 * accepted. It then drives controllers, flows and the session store directly, and checks both the
 * stored data and the view models built from it. StartUi stands in for the page's consent dialog
 * and recording window and counts how often each is used. `await using` on the app runs shutdown
 * and deletes its directory, so each test starts from an empty store.
 */
using System.Globalization;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Export;
using torraVik.Core.Playback;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Popups;
using torraVik.WinApp.Services;

namespace torraVik.Tests.WinApp.Calls;

/// <summary>Работа со звонками через службы, собранные так, как их собирает приложение.</summary>
public sealed class CallJobsTests
{
    /// <summary>
    /// The Russian culture passed to the text builders, so the asserted captions, speaker names and
    /// validation messages come out in Russian.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    [Fact]
    public async Task Recording_StartsAfterConsent_FeedsTheWindow_StopsIntoAStoredCall()
    {
        // Tuples are (start, frequency, length). The microphone has one 300 Hz tone from 0.3 s to
        // 0.84 s, and the meeting channel has one 1500 Hz tone from 1.2 s to 1.92 s. That should
        // give one utterance per channel, with the microphone line first.
        await using var app = CallsApp.Create(2.4, [(0.3, 300, 0.54)], [(1.2, 1500, 0.72)]);
        await app.StartAsync();
        var recording = app.Get<RecordingController>();
        var flow = app.Get<RecordingStartFlow>();
        var ui = new StartUi(new ConsentAnswer(true, DontShowAgain: true));

        // The answer carries DontShowAgain, and the settings check below expects the consent to be
        // kept. Asked and Opened both at 1 mean the dialog was shown once and the window was
        // opened once.
        var started = await flow.RunAsync(ui, default);
        Assert.Equal((RecordingStartOutcome.Started, 1, 1), (started.Outcome, ui.Asked, ui.Opened));
        Assert.Equal(RecordingPhase.Recording, recording.Phase);
        // Первое согласие запомнено; дальше — напоминание.
        Assert.True(app.Get<SettingsService>().Current.Recording.ConsentConfirmed);
        // Вторая запись, пока идёт первая, не начинается; проверка звука тоже.
        Assert.Equal(RecordingStartOutcome.Failed, (await flow.RunAsync(ui, default)).Outcome);
        // The sound check reports the conflict with a running recording as
        // InvalidOperationException rather than as an outcome value.
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Get<SoundCheckService>().StartAsync(null, null));

        // Окно записи: лента из уведомлений, уровни из метрик записи.
        var store = app.Get<AppStoreHost>().Store!;
        // The session id is available once recording has started; the feed's loader uses it to
        // read the session back from the store.
        long sessionId = recording.Recording!.SessionId!.Value;
        // The screen state is named after the resolved "me" name, and the loader reads the stored
        // session without its second option.
        var feed = new RecordingFeedSession(new RecordingScreenState(recording.ResolveMeName(), TimeProvider.System, Ru),
            cancellation => store.GetSessionAsync(sessionId, false, cancellation), NullLogger.Instance);
        // The feed consumes the recording's notification stream from here on.
        feed.Start(recording.Events!, default);
        // Levels are polled every 100 ms until two speaker groups appear or about 15 s have
        // passed. The polling is what fills the level bars checked after the stop.
        for (int wait = 0; wait < 150 && feed.State.Feed.Groups.Count < 2; wait++)
        {
            // Each poll reads the current levels from the running recording's metrics.
            feed.PollLevels(recording.Recording);
            await Task.Delay(100);
        }

        // The recording is stopped before waiting on Drained, so the feed gets the remaining
        // notifications.
        await recording.StopAsync();
        // Waiting on Drained ensures the feed has handled every notification before its state is
        // inspected.
        await feed.Drained;
        Assert.Equal(RecordingPhase.Completed, recording.Phase);
        // The group order follows the tone order: the microphone ("me") at 0.3 s, then the meeting
        // channel at 1.2 s.
        Assert.Equal(["Я", "Собеседники"], feed.State.Feed.Groups.Select(group => group.Speaker));
        Assert.NotNull(feed.State.Shares.Percent);
        // At least one of the last 30 bars must show sound on either side, which proves the polled
        // levels reached the state.
        Assert.Contains(feed.State.Levels.Bars(30), bar => bar.Mine > 0 || bar.Their > 0);

        // Сохранённый звонок: реплики обоих каналов, звук каналов, имя «я» у говорящего микрофона.
        var outcome = recording.LastOutcome!;
        // One tone per channel gives exactly one utterance per side.
        Assert.Equal((sessionId, 1L, 1L, false), (outcome.SessionId, outcome.MeUtterances, outcome.RemoteUtterances, outcome.IsLossy));
        StoredSession call = await store.GetSessionAsync(sessionId);
        Assert.Equal(StoredSessionState.Completed, call.Summary.State);
        // Sorting by start puts the microphone line (0.3 s) before the loopback line (1.2 s).
        Assert.Equal([AudioChannelKind.Microphone, AudioChannelKind.Loopback], call.Utterances.OrderBy(line => line.Start).Select(line => line.Channel));
        // Both channel audio files must be on disk after the stop.
        Assert.Equal(2, call.Audio.Count(file => file.Exists));
        Assert.Equal(recording.MeName, call.Speakers.Single(speaker => speaker.Channel == AudioChannelKind.Microphone).DisplayName);

        // Экран разговора: звук звонка играет через вывод приложения (немой вывод разработки), текущая строка идёт за ним.
        CallAudioInfo audio = await CallAudioInspector.InspectAsync(call, default);
        // The player is visible only when the inspected audio is usable for this call.
        Assert.True(AudioStatusText.Build(audio, call, Ru, TimeProvider.System).PlayerVisible);
        var protocol = new ProtocolTranscript(call, Ru);
        var follower = new CurrentLineFollower(TimeProvider.System);
        // The output factory comes from the container. The fake-output variable set in CallsApp
        // makes it a silent development output.
        await using var player = new CallAudioPlayer(app.Get<Func<IPlaybackOutput>>(), TimeProvider.System, NullLoggerFactory.Instance);
        await player.OpenAsync(audio, default);
        // 1.3 s lies inside the loopback tone (1.2–1.92 s), so playback starts within the second
        // protocol line.
        await player.SeekAsync(TimeSpan.FromSeconds(1.3));
        await player.PlayAsync();
        // Waits up to about 1 s, in 20 ms steps, for the position to pass 1.5 s.
        for (int wait = 0; wait < 50 && player.Position < TimeSpan.FromSeconds(1.5); wait++) await Task.Delay(20);
        await player.PauseAsync();
        // The paused position, just past 1.5 s, still falls in the loopback tone, so only line
        // index 1 is reported.
        Assert.Equal([1], protocol.SetPosition(player.Position));
        Assert.True(follower.OnCurrentChanged());
    }

    [Fact]
    public async Task RecordingStart_RefusedBeforeFirstRunAndWithoutConsent()
    {
        await using var app = CallsApp.Create(1, [], []);
        // Startup runs, but the wizard flags stay unset, so the flow stops at the first-run gate
        // before any consent dialog (Asked 0).
        await app.StartAsync(firstRunDone: false);
        var flow = app.Get<RecordingStartFlow>();
        var ui = new StartUi(ConsentAnswer.Declined);

        var gate = await flow.RunAsync(ui, default);
        Assert.Equal((RecordingStartOutcome.FirstRunRequired, FirstRunMode.Full, 0), (gate.Outcome, gate.RequiredMode, ui.Asked));

        // Starting again marks the first run done, so this time the flow reaches the consent
        // dialog.
        await app.StartAsync();
        // The declined consent cancels the start: one question, no window, an idle controller,
        // unconfirmed consent and an empty call list.
        Assert.Equal(RecordingStartOutcome.Cancelled, (await flow.RunAsync(ui, default)).Outcome);
        Assert.Equal((1, 0), (ui.Asked, ui.Opened));
        Assert.Equal(RecordingPhase.Idle, app.Get<RecordingController>().Phase);
        Assert.False(app.Get<SettingsService>().Current.Recording.ConsentConfirmed);
        Assert.Empty(await app.Get<AppStoreHost>().Store!.ListSessionsAsync(10, 0, default));
    }

    [Fact]
    public async Task Startup_OnADamagedStore_ShowsTheStoreProblem_AndRecordingIsRefused()
    {
        await using var app = CallsApp.Create(1, [], []);
        string store = app.Get<AppPaths>().StoreRoot.Path;
        Directory.CreateDirectory(store);
        // Overwriting the database file with plain text makes opening the store fail during
        // startup.
        File.WriteAllText(Path.Combine(store, "torraVik.db"), "это не база данных, а испорченный файл хранилища");

        // The startup result is false here, as in a normal start; the store failure shows up in
        // AppStoreHost.State instead.
        Assert.False(await app.Get<AppStartup>().RunAsync());
        var state = app.Get<AppStoreHost>().State;
        Assert.Equal(AppStoreStatus.Failed, state.Status);
        Assert.False(string.IsNullOrEmpty(MigrationText.StoreProblem(state, Ru)));
        // Проверка моделей идёт своим ходом и сбоем хранилища не задета.
        var models = app.Get<ModelsState>();
        // Waits up to about 5 s for model verification, which runs independently of the failed
        // store.
        for (int wait = 0; wait < 100 && models.Status != ModelsStatus.Ready; wait++) await Task.Delay(50);
        Assert.Equal(ModelsStatus.Ready, models.Status);
        // Marking the first run done ensures the refusal below comes from the unavailable store
        // and not from the first-run gate.
        await app.StartAsync();
        var start = await app.Get<RecordingStartFlow>().RunAsync(new StartUi(new ConsentAnswer(true, false)), default);
        Assert.Equal(RecordingStartOutcome.StoreUnavailable, start.Outcome);
    }

    [Fact]
    public async Task CallsList_FiltersByParticipantAndPeriod_AndSearchKeepsTheParticipant()
    {
        await using var app = CallsApp.Create(1, [], []);
        await app.StartAsync();
        // Two calls today. Both contain "бюджет", but only the first has a microphone line.
        long withAnna = await app.RecordAsync((AudioChannelKind.Microphone, "Обсудим бюджет"), (AudioChannelKind.Loopback, "Бюджет готов"));
        await app.RecordAsync((AudioChannelKind.Loopback, "Бюджет на следующий год"));
        var store = app.Get<AppStoreHost>().Store!;
        var remote = (await store.GetSessionAsync(withAnna)).Speakers.Single(speaker => speaker.Channel == AudioChannelKind.Loopback);
        // Naming the first call's remote speaker gives that call a distinct participant to filter
        // on.
        await store.RenameSpeakerAsync(withAnna, remote.Id, "Анна", default);

        var options = ParticipantFilter.Options(await store.ListSpeakerNamesAsync(default), Ru);
        // The first option, with null variants, stands for no participant filter; the second
        // selects "Анна".
        Assert.Equal([null, ["Анна"]], options.Select(option => option.Variants));
        var anna = options[1];
        var list = new CallsListState(TimeProvider.System);
        // With no participant filter, both of today's calls appear, as two cards in total.
        Assert.Equal(2, (await list.LoadFirstAsync(store, PeriodChoice.Today, Ru, default)).Sum(group => group.Cards.Count));
        // Passing Anna's variants narrows the list to a single group holding only the first call.
        var filtered = await list.LoadFirstAsync(store, PeriodChoice.Today, Ru, default, anna.Variants);
        Assert.Equal(withAnna, Assert.Single(Assert.Single(filtered).Cards).Summary.Id);

        // The same today range the list used is computed from the current time for the search
        // request.
        var (from, before) = PeriodFilter.Range(PeriodChoice.Today, DateTimeOffset.Now);
        // The word matches both calls, and the speaker filter keeps only the call with Anna.
        var hits = await store.SearchAsync(new SearchRequest("бюджет") { StartedFrom = from, StartedBefore = before, SpeakerNames = anna.Variants }, default);
        Assert.Equal(withAnna, Assert.Single(SearchView.Build("бюджет", hits, Ru).Sessions).SessionId);
        // Reselect returns the same option instance when it is still present in the rebuilt
        // options.
        Assert.Same(anna, ParticipantFilter.Reselect(anna, options));
    }

    [Fact]
    public async Task Export_WritesMarkdownAndDocxBesideAnExistingFile_DeleteRemovesTheCall()
    {
        await using var app = CallsApp.Create(1, [], []);
        await app.StartAsync();
        long id = await app.RecordAsync((AudioChannelKind.Microphone, "Обсудим бюджет"), (AudioChannelKind.Loopback, "Бюджет утвердили"));
        var export = app.Get<CallExportFlow>();

        // The development save directory variable makes the save picker write under SaveDirectory
        // without a dialog.
        var markdown = await export.RunAsync(id, ExportFormat.Markdown, default);
        Assert.Equal(ExportStatus.Saved, markdown.Status);
        Assert.StartsWith(app.SaveDirectory, markdown.Path);
        Assert.Contains("Бюджет утвердили", File.ReadAllText(markdown.Path!));
        // Файл с тем же именем уже есть: он не тронут, экспорт ложится рядом под новым именем.
        var again = await export.RunAsync(id, ExportFormat.Markdown, default);
        Assert.NotEqual(markdown.Path, again.Path);
        Assert.Equal(File.ReadAllText(markdown.Path!), File.ReadAllText(again.Path!));
        var docx = await export.RunAsync(id, ExportFormat.Docx, default);
        Assert.Equal(ExportStatus.Saved, docx.Status);
        // A .docx file is a ZIP package, so its first two bytes are the ZIP "PK" signature.
        Assert.Equal("PK"u8.ToArray(), File.ReadAllBytes(docx.Path!)[..2]);

        var deletion = app.Get<CallDeletion>();
        // Deletion is idempotent: the second call reports AlreadyGone, and a later export reports
        // SessionGone instead of failing.
        Assert.Equal(CallDeleteResult.Deleted, await deletion.DeleteAsync(id, default));
        Assert.Equal(CallDeleteResult.AlreadyGone, await deletion.DeleteAsync(id, default));
        Assert.Equal(ExportStatus.SessionGone, (await export.RunAsync(id, ExportFormat.Markdown, default)).Status);
    }

    [Fact]
    public async Task CallView_EditsAndRevertsALine_MovesRenamesAndMergesSpeakers_RefusesAnEmptyLine()
    {
        await using var app = CallsApp.Create(1, [], []);
        await app.StartAsync();
        // Passing true enables microphone diarization for this call, which the "this is me" steps
        // at the end rely on. The lines get ids 1, 2 and 3.
        long id = await app.RecordAsync(true, (AudioChannelKind.Microphone, "Привет"), (AudioChannelKind.Loopback, "Здравствуйте"),
            (AudioChannelKind.Loopback, "Слышно хорошо"));
        var store = app.Get<AppStoreHost>().Store!;
        async Task<ProtocolTranscript> ProtocolAsync() => new(await store.GetSessionAsync(id), Ru);

        // Пустая строка не сохраняется: правило страницы и его текст, хранилище отказывает так же.
        Assert.False(TranscriptEditRules.TryNormalizeUtteranceText("  ", out _, out _, out var problem));
        Assert.Equal("Реплика не может быть пустой.", EditMessages.Validation(problem, EditTarget.Utterance, false, Ru));
        // The arguments are the session, the utterance id, the new text and the text the caller
        // expects to replace. Blank text is rejected by the store too.
        await Assert.ThrowsAsync<ArgumentException>(() => store.EditUtteranceAsync(id, 2, " ", "Здравствуйте", default));

        // The expected old text matches the stored text, so the edit applies, marking the line
        // edited and revertible.
        await store.EditUtteranceAsync(id, 2, "Добрый день", "Здравствуйте", default);
        var line = (await ProtocolAsync()).Lines[1];
        Assert.Equal(("Добрый день", true, true), (line.Text, line.Edited, line.CanRevert));
        // Правка по устаревшему тексту — конфликт с понятным текстом.
        var conflict = await Assert.ThrowsAsync<SessionStoreException>(() => store.EditUtteranceAsync(id, 2, "Ещё", "Здравствуйте", default));
        Assert.Equal(UiText.Get("Edit_Conflict", Ru), EditMessages.StoreError(conflict.Code, Ru));
        // Reverting restores the recognized text and clears the edited flag.
        await store.RevertUtteranceAsync(id, 2, default);
        Assert.Equal(("Здравствуйте", false), ((await ProtocolAsync()).Lines[1].Text, (await ProtocolAsync()).Lines[1].Edited));

        // Новый голос получает последнюю строку, имя; потом сливается обратно с собеседниками.
        StoredSpeaker others = (await store.GetSessionAsync(id)).Speakers.Single(speaker => speaker.Channel == AudioChannelKind.Loopback);
        StoredSpeaker anna = await store.CreateNewSpeakerAsync(id, AudioChannelKind.Loopback);
        var move = new MoveRequest(anna.Id, WholeBlock: false);
        Assert.Equal(1, (await store.MoveUtterancesAsync(id, [3], move.TargetSpeakerId)).Moved);
        await store.RenameSpeakerAsync(id, anna.Id, "Анна", default);
        Assert.Equal(["Я", "Собеседники", "Анна"], (await ProtocolAsync()).Lines.Select(protocolLine => protocolLine.Speaker));
        Assert.Contains(SpeakerActions.MergeTargets(await store.GetSessionAsync(id), anna.Id, Ru), view => view.SpeakerId == others.Id);
        await store.MergeSpeakersAsync(id, anna.Id, others.Id, default);
        var merged = await ProtocolAsync();
        Assert.Equal(merged.Lines[1].Speaker, merged.Lines[2].Speaker);
        Assert.Equal(2, (await store.GetSessionAsync(id)).Speakers.Count);

        // Несколько говорящих у микрофона: «Это я» — второму голосу, прежний «я» остаётся голосом микрофона.
        StoredSpeaker oldMe = (await store.GetSessionAsync(id)).Speakers.Single(speaker => speaker.Role == SpeakerRole.Me);
        StoredSpeaker micVoice = await store.CreateNewSpeakerAsync(id, AudioChannelKind.Microphone);
        await store.MoveUtterancesAsync(id, [1], micVoice.Id);
        Assert.True(SpeakerActions.CanAssignMe(micVoice));
        // AssignMeAsync reports both the new "me" and the one it replaced; the new "me" cannot be
        // assigned again.
        var assigned = await SpeakerActions.AssignMeAsync(store, id, micVoice.Id);
        Assert.Equal((micVoice.Id, oldMe.Id), (assigned.MeSpeaker.Id, assigned.PreviousMeSpeaker?.Id));
        Assert.False(SpeakerActions.CanAssignMe(assigned.MeSpeaker));
    }

    [Fact]
    public async Task SoundCheck_ShowsTheMicrophoneLevel_AndATonelessSpeakerIsNotHeard()
    {
        // Звук собрания молчит: тон немого вывода разработки в нём не появляется.
        await using var app = CallsApp.Create(3, [(0, 300, 3)], []);
        await app.StartAsync();
        var sound = app.Get<SoundCheckService>();

        await sound.StartAsync(null, null);
        // Waits up to about 2 s for the microphone level to rise above the silence threshold.
        for (int wait = 0; wait < 100 && sound.Levels.MicrophoneDbfs < SoundCheckText.SilenceThresholdDbfs; wait++) await Task.Delay(20);
        var levels = sound.Levels;
        Assert.True(levels.MicrophoneDbfs > SoundCheckText.SilenceThresholdDbfs);
        Assert.True(levels.SpeakerDbfs < SoundCheckText.SilenceThresholdDbfs);
        Assert.True(levels.MicrophoneSilentFor < SoundCheckText.SilenceHintAfter);

        // The test tone goes to the silent development output, so it never shows up in the meeting
        // level and the result is NotHeard.
        var tone = await sound.PlayToneAsync(default);
        Assert.Equal(ToneOutcome.NotHeard, tone);
        var view = SoundCheckText.Build(levels, tone, tonePlaying: false, outputAvailable: true, Ru);
        // The microphone fill exceeds 0.1 and the hint is the tone-not-heard text.
        Assert.Equal((true, UiText.Get("FirstRun_Sound_ToneNotHeard", Ru)), (view.MicrophoneFill > 0.1, view.HintText));

        await sound.StopAsync();
        Assert.False(sound.IsRunning);
        // After the stop, playing a tone is refused with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sound.PlayToneAsync(default));
    }

    [Fact]
    public async Task Shutdown_StopsTheRunningRecordingIntoAStoredCall_AndRefusesANewOne()
    {
        // 30-second files keep the recording running long enough for shutdown to interrupt it.
        await using var app = CallsApp.Create(30, [(0.3, 300, 0.54)], [(1.0, 1500, 0.72)]);
        await app.StartAsync();
        var recording = app.Get<RecordingController>();
        var flow = app.Get<RecordingStartFlow>();
        Assert.Equal(RecordingStartOutcome.Started, (await flow.RunAsync(new StartUi(new ConsentAnswer(true, false)), default)).Outcome);
        Assert.Equal(ActivityKind.Recording, app.Get<AppActivity>().Reason);
        // Waits up to about 10 s until both utterances have been published, so the stored call
        // holds both.
        for (int wait = 0; wait < 200 && recording.Recording!.GetMetrics().UtterancesPublished < 2; wait++) await Task.Delay(50);

        // Shutdown runs while the recording is still going.
        await app.Get<AppShutdown>().RunAsync();

        Assert.Equal((RecordingPhase.Completed, true), (recording.Phase, recording.IsExiting));
        Assert.Null(app.Get<AppStoreHost>().Store);
        // After shutdown, a new start is cancelled even though consent is given.
        Assert.Equal(RecordingStartOutcome.Cancelled, (await flow.RunAsync(new StartUi(new ConsentAnswer(true, false)), default)).Outcome);
        // Хранилище закрыто по порядку: открытое заново, оно хранит звонок завершённым, с обеими репликами.
        var paths = app.Get<AppPaths>();
        // The store is reopened directly from its path to check what was written before it closed.
        await using var store = await SessionStore.OpenAsync(new SessionStoreOptions { RootDirectory = paths.StoreRoot.Path },
            TimeProvider.System, NullLoggerFactory.Instance, default);
        var call = await store.GetSessionAsync(recording.LastOutcome!.SessionId!.Value);
        Assert.Equal((StoredSessionState.Completed, 2), (call.Summary.State, call.Utterances.Count));
    }

    [Fact]
    public async Task AfterCall_WhenDiarizationEnds_TheWindowInTheBackgroundFlashesAndShowsTheCallBanner()
    {
        await using var app = CallsApp.Create(1, [], []);
        await app.StartAsync();
        long id = await app.RecordAsync((AudioChannelKind.Microphone, "Привет"), (AudioChannelKind.Loopback, "Здравствуйте"));
        int flashes = 0;
        // Of the attached callbacks, the first reports false and the third counts flashes, which
        // the test checks once the banner appears.
        app.Get<MainWindowState>().Attach(() => false, () => null, () => flashes++);
        var notices = app.Get<AppNotices>();
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside the
        // notice event handler.
        var shown = new TaskCompletionSource<AppNotice>(TaskCreationOptions.RunContinuationsAsynchronously);
        notices.Changed += notice => shown.TrySetResult(notice);
        // Resolving AfterCallNotices creates the singleton before diarization is queued; the
        // instance itself is not used.
        _ = app.Get<AfterCallNotices>();

        app.Get<DiarizationController>().Enqueue(id);

        // Fails the test if no notice arrives within 30 s.
        var banner = await shown.Task.WaitAsync(TimeSpan.FromSeconds(30));
        // Разметка здесь не проходит (исполнителя разметки нет): звонок сохранён без разметки, баннер ведёт к нему.
        Assert.Equal((id, AppNoticeKind.SavedNotDiarized, "Разговор"), (banner.SessionId, banner.Kind, banner.Title[..8]));
        Assert.Equal(1, flashes);
    }

    /// <summary>Окно записи и диалог согласия страницы «Разговоры».</summary>
    private sealed class StartUi(ConsentAnswer answer) : IRecordingStartUi
    {
        /// <summary>
        /// Counts consent dialogs shown.
        /// </summary>
        public int Asked { get; private set; }
        /// <summary>
        /// Counts recording windows opened.
        /// </summary>
        public int Opened { get; private set; }

        public Task<ConsentAnswer> ShowConsentAsync(ConsentContent content, CancellationToken closeToken)
        {
            Asked++;
            return Task.FromResult(answer);
        }

        public void OpenRecordingWindow() => Opened++;
    }
}
