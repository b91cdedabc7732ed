/*
 * Runs the session store end to end on a real SQLite file, through the public `SessionStore`
 * methods. Calls are recorded through the `StoreFolder` helpers, then read back, listed, searched,
 * edited, re-attributed to speakers, recovered after a lost recorder, deleted and checked. Lines
 * that the public path cannot create, such as overlap moments, are seeded with raw SQL, followed
 * by a reindex.
 */
using NAudio.Wave;
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Tests.Core.Storage;

// Работа хранилища звонков на настоящем файле SQLite через публичные методы SessionStore, как их зовёт программа.
public sealed class SessionStoreJobTests : StoreFolder
{
    /// <summary>
    /// Short aliases for the two channels: the microphone is the user, loopback is the other side.
    /// </summary>
    private const AudioChannelKind Mic = AudioChannelKind.Microphone;
    private const AudioChannelKind Remote = AudioChannelKind.Loopback;

    [Fact]
    public async Task RecordedCallIsReadBackAndListedByPeriod()
    {
        // Two lines: the microphone line is at 0 s and the loopback line at 1 s.
        var id = await RecordAsync(Monday, (Mic, "Добрый день"), (Remote, "Здравствуйте, слышно хорошо"));
        // A second call a week later stays outside the one-week window queried below.
        await RecordAsync(Monday.AddDays(7), (Remote, "Вторая неделя"));

        // `includeEvents: true` also loads the stored event log that is checked below.
        var session = await Store.GetSessionAsync(id, includeEvents: true, default);
        Assert.Equal(StoredSessionState.Completed, session.Summary.State);
        Assert.Equal(["Добрый день", "Здравствуйте, слышно хорошо"], session.Utterances.Select(u => u.Text));
        // Each line's role comes from its speaker, and that speaker follows the channel it was
        // written on.
        Assert.Equal([SpeakerRole.Me, SpeakerRole.Remote], session.Utterances.Select(u => session.Speakers.Single(s => s.Id == u.SpeakerId).Role));
        // The `Running` and `Stopped` changes written by the helpers are stored as `State` events.
        Assert.Contains(session.Events, e => e.Kind == StoredEventKind.State);

        // The window runs from one day before to one day after the first call, so only that call
        // falls in it.
        var week = await Store.ListSessionCardsAsync(new SessionListQuery { StartedFrom = Monday.AddDays(-1), StartedBefore = Monday.AddDays(1) }, default);
        Assert.Equal(id, Assert.Single(week).Summary.Id);
        // The list card carries the call's first line for preview.
        Assert.Equal("Добрый день", week[0].FirstUtterance!.Text);
        // A session created directly, without a recorder, is already `Completed` and has no lines.
        var created = await Store.CreateSessionAsync(new NewSession(Info(Monday.AddDays(1))));
        Assert.Equal((StoredSessionState.Completed, 0), (created.Summary.State, created.Utterances.Count));
        // Three sessions in all: the two recorded calls and the created one.
        Assert.Equal(3, (await Store.GetInfoAsync(default)).Sessions);
    }

    [Fact]
    public async Task SearchMatchesRussianWordFormsAndEnglishWithHighlightsAndSurvivesReindex()
    {
        var id = await RecordAsync(Monday, (Remote, "Мы подписали договоры вчера"), (Mic, "The meeting is over"));

        // The query `договор` finds the plural form `договоры`, so the search matches word forms,
        // not only the exact string.
        var russian = await Store.SearchAsync(new SearchRequest("договор"), default);
        var hit = Assert.Single(russian.Hits);
        Assert.Equal(id, hit.SessionId);
        var span = Assert.Single(hit.Highlights);
        // The highlight span covers the whole word form found in the text, not just the query
        // string.
        Assert.Equal("договоры", hit.Text.Substring(span.Start, span.Length));
        Assert.Single((await Store.SearchAsync(new SearchRequest("meeting"), default)).Hits);

        // Reindexing returns 2, one for each line in the store.
        Assert.Equal(2, await Store.ReindexAsync(default));
        // After the rebuild, the stem form `подписал` still finds `подписали`.
        Assert.Single((await Store.SearchAsync(new SearchRequest("подписал"), default)).Hits);
    }

    [Fact]
    public async Task RenamedSpeakerFiltersCallsAndIsListedByName()
    {
        var named = await RecordAsync(Monday, (Remote, "Алло"));
        await RecordAsync(Monday.AddHours(1), (Remote, "Другой звонок"));
        var remote = (await Store.GetSessionAsync(named)).Speakers.Single(s => s.Role == SpeakerRole.Remote);

        // The name is trimmed and runs of inner spaces become one space before it is saved.
        var renamed = await Store.RenameSpeakerAsync(named, remote.Id, "  Анна   Петрова ", default);

        Assert.Equal("Анна Петрова", renamed.DisplayName);
        // The name list holds the normalized name once.
        Assert.Equal("Анна Петрова", Assert.Single(await Store.ListSpeakerNamesAsync(default)).Name);
        // Filtering by speaker name leaves only the call that has this speaker.
        var cards = await Store.ListSessionCardsAsync(new SessionListQuery { SpeakerNames = ["Анна Петрова"] }, default);
        Assert.Equal(named, Assert.Single(cards).Summary.Id);
        // Renaming to null clears the name, and the name list becomes empty again.
        Assert.Null((await Store.RenameSpeakerAsync(named, remote.Id, null, default)).DisplayName);
        Assert.Empty(await Store.ListSpeakerNamesAsync(default));
    }

    [Fact]
    public async Task NewSpeakerTakesMovedLinesAndMergesBack()
    {
        var id = await RecordAsync(Monday, (Remote, "Первый"), (Remote, "Второй"));
        var remote = (await Store.GetSessionAsync(id)).Speakers.Single(s => s.Role == SpeakerRole.Remote);

        var created = await Store.CreateNewSpeakerAsync(id, default);
        var moved = await Store.MoveUtterancesAsync(id, [2], created.Id);
        Assert.Equal(1, moved.Moved);
        var session = await Store.GetSessionAsync(id);
        Assert.Equal(created.Id, session.Utterances.Single(u => u.Sequence == 2).SpeakerId);
        // A line moved by hand is marked as `Manual`, not as decided by diarization.
        Assert.Equal(UtteranceSpeakerSource.Manual, session.Utterances.Single(u => u.Sequence == 2).SpeakerSource);

        // The new speaker is merged into the original one. Its lines return to the original, and
        // the new speaker is removed.
        await Store.MergeSpeakersAsync(id, created.Id, remote.Id);
        session = await Store.GetSessionAsync(id);
        Assert.All(session.Utterances, u => Assert.Equal(remote.Id, u.SpeakerId));
        Assert.DoesNotContain(session.Speakers, s => s.Id == created.Id);
    }

    [Fact]
    public async Task MicrophoneSpeakerTakesMeAndCollapsesBack()
    {
        // Microphone diarization is enabled, so more than one speaker is allowed on the microphone
        // channel.
        var id = await RecordAsync(Monday, new SessionRecordingOptions { MicDiarization = true }, (Mic, "Я говорю"), (Mic, "Коллега рядом"));
        var me = (await Store.GetSessionAsync(id)).Speakers.Single(s => s.Role == SpeakerRole.Me);
        // The channel argument puts the new speaker on the microphone.
        var colleague = await Store.CreateNewSpeakerAsync(id, Mic, default);
        await Store.MoveUtterancesAsync(id, [2], colleague.Id);

        // The `Me` role passes to the colleague. The result returns the speaker that held it
        // before.
        var assigned = await Store.AssignMeSpeakerAsync(id, colleague.Id);
        Assert.Equal(SpeakerRole.Me, assigned.MeSpeaker.Role);
        Assert.Equal(me.Id, assigned.PreviousMeSpeaker!.Id);

        // All microphone lines go back to a single `Me` speaker, and diarization is turned off for
        // the session.
        var collapsed = await Store.CollapseMicrophoneToMeAsync(id);
        var session = await Store.GetSessionAsync(id);
        Assert.Equal(collapsed.MeSpeaker.Id, Assert.Single(session.Speakers, s => s.Channel == Mic).Id);
        Assert.All(session.Utterances, u => Assert.Equal(collapsed.MeSpeaker.Id, u.SpeakerId));
        Assert.False(session.MicDiarizationEnabled);
    }

    [Fact]
    public async Task EditedLineIsSearchableAndRevertsToRecognizedText()
    {
        var id = await RecordAsync(Monday, (Remote, "Созвонимся в пятницу"));

        // The edit gives the text the caller last saw, and the store checks it against the stored
        // text.
        var saved = await Store.EditUtteranceAsync(id, 1, "Созвонимся в четверг", "Созвонимся в пятницу", default);
        Assert.Equal(UtteranceEditStatus.Saved, saved.Status);
        // The recognized text is kept next to the edit, so it can be restored later.
        Assert.Equal("Созвонимся в пятницу", saved.Utterance.RecognizedText);
        Assert.NotNull(saved.Utterance.EditedAt);
        // Search follows the edited text: the new word is found and the replaced one is not.
        Assert.Single((await Store.SearchAsync(new SearchRequest("четверг"), default)).Hits);
        Assert.Empty((await Store.SearchAsync(new SearchRequest("пятницу"), default)).Hits);

        // Restores the recognized text and clears `EditedAt`. The search for `пятница` then finds
        // `пятницу` again through word forms.
        var reverted = await Store.RevertUtteranceAsync(id, 1, default);
        Assert.Equal(UtteranceEditStatus.Reverted, reverted.Status);
        Assert.Equal("Созвонимся в пятницу", (await Store.GetSessionAsync(id)).Utterances.Single().Text);
        Assert.Null(reverted.Utterance.EditedAt);
        Assert.Single((await Store.SearchAsync(new SearchRequest("пятница"), default)).Hits);
    }

    [Fact]
    public async Task CallLeftRecordingByGoneProcessIsRecoveredAsInterrupted()
    {
        // The recorder is never finished, so the session stays marked as recording by this
        // process.
        var recorder = await StartAsync(Store, Monday, new SessionRecordingOptions(), (Mic, "Успели сказать"));
        var id = recorder.SessionId;
        Assert.True((await Store.GetSessionAsync(id)).Summary.IsRecordingNow);

        // With liveness fixed to false, opening a second store treats the owner as gone.
        await using (var reopened = await OpenAsync(new StoreOpenOverrides { ProcessLiveness = new FixedLiveness(false) }))
        {
            var session = await reopened.GetSessionAsync(id);
            // It closes the orphaned session as `Interrupted`, keeps the lines written so far, and
            // sets an end time.
            Assert.Equal(StoredSessionState.Interrupted, session.Summary.State);
            Assert.Equal("Успели сказать", Assert.Single(session.Utterances).Text);
            Assert.NotNull(session.EndedAt);
        }
    }

    [Fact]
    public async Task DeletedAudioAndCallsAreErasedPurgedAndCheckFindsLeftovers()
    {
        // Both calls store one second of microphone audio.
        var audioOnly = await RecordWithAudioAsync("Звук уйдёт");
        var deletedCall = await RecordWithAudioAsync("Удаляемый звонок");
        // The check passes before anything is deleted.
        Assert.True((await Store.CheckAsync(default)).Ok);

        var audio = await Store.DeleteSessionAudioAsync(audioOnly, default);
        Assert.True(audio.Deleted);
        // 32,044 bytes is 32,000 bytes of samples (one second at 16 kHz, 16-bit, mono) plus the
        // 44-byte WAV header.
        Assert.Equal(32044, audio.Bytes);
        var kept = await Store.GetSessionAsync(audioOnly);
        Assert.Empty(kept.Audio);
        // Deleting only the audio keeps the call and its lines and records when the audio was
        // removed.
        Assert.NotNull(kept.AudioDeletedAt);

        // Deleting the call removes its one line and its 32,044 audio bytes, and the purge
        // completes.
        var deleted = await Store.DeleteSessionAsync(deletedCall, default);
        Assert.Equal((1, 32044L, true), (deleted.Utterances, deleted.AudioBytesRemoved, deleted.PurgeCompleted));
        Assert.Null(await Store.GetSessionAsync(deletedCall));
        // The deleted call's text is gone from the search index too.
        Assert.Empty((await Store.SearchAsync(new SearchRequest("удаляемый"), default)).Hits);
        Assert.Equal(audioOnly, Assert.Single(await Store.ListSessionCardsAsync(new SessionListQuery(), default)).Summary.Id);
        // Under the root only the `audio` directory is left, and it is empty, so both calls' audio
        // directories are removed.
        Assert.Equal(["audio"], Directory.GetDirectories(Root).Select(Path.GetFileName));
        Assert.Empty(Directory.GetDirectories(Path.Combine(Root, "audio")));

        // A directory that belongs to no session shows up as orphan audio.
        Directory.CreateDirectory(Path.Combine(Root, SessionStore.AudioDirectoryName, "stray"));
        // Emptying the full-text table leaves lines with no index entries.
        Sql("DELETE FROM utterance_search");
        var report = await Store.CheckAsync(default);
        // The report lists the search index problem first, then the orphan audio.
        Assert.Equal([StoreProblemKind.SearchIndex, StoreProblemKind.OrphanAudio], report.Problems.Select(p => p.Kind));
    }

    /// <summary>Звонок с сохранённым звуком микрофона: файл пишет захват звука в каталог записи.</summary>
    private async Task<long> RecordWithAudioAsync(string text)
    {
        // `SaveAudio` makes the recorder hand out an audio directory for the session.
        var recorder = await StartAsync(Store, Monday, new SessionRecordingOptions { SaveAudio = true }, (Mic, text));
        // The test creates the directory itself and writes the microphone file into it, as the
        // audio capture would.
        var directory = Directory.CreateDirectory(recorder.AudioDirectory!).FullName;
        using (var wave = new WaveFileWriter(Path.Combine(directory, "mic.wav"), new WaveFormat(16000, 16, 1)))
            wave.Write(new byte[32000], 0, 32000);
        // Finishes after one second, so the call length matches the audio.
        return await FinishAsync(recorder, 1);
    }

    [Fact]
    public async Task SecondVoiceIsRejectedRestoredAndEdited()
    {
        var id = await RecordAsync(Monday, (Remote, "Основной голос"));
        // Seeds one finished second-voice moment per line, with identical current and recognized
        // voice text. Writing SQL directly skips indexing, so a reindex follows.
        Sql("""
            INSERT INTO session_overlaps (session_id, source, detected_at_ms) VALUES ($s, 'scan', 0);
            INSERT INTO overlap_moments (session_id, utterance_id, channel, overlap_start_ms, overlap_ms, more_voices, state,
                                         voice_text, voice_recognized_text, voice_start_ms, voice_end_ms)
            SELECT $s, id, 1, 0, 500, 0, 'done', 'перебил собеседник', 'перебил собеседник', 0, 500 FROM utterances WHERE session_id = $s;
            """, ("$s", id));
        await Store.ReindexAsync(default);
        var moment = Assert.Single((await Store.GetSessionAsync(id)).Overlaps!.Moments).Id;
        // After the reindex, the second voice's text can be found.
        Assert.Single((await Store.SearchAsync(new SearchRequest("перебил"), default)).Hits);

        Assert.Equal(OverlapMomentState.Rejected, (await Store.RejectSecondVoiceAsync(id, moment, default)).State);
        // A rejected second voice drops out of search.
        Assert.Empty((await Store.SearchAsync(new SearchRequest("перебил"), default)).Hits);
        // Restoring the moment returns it to `Done`.
        Assert.Equal(OverlapMomentState.Done, (await Store.RestoreOverlapAsync(id, moment, default)).State);

        // The second voice is edited with the same stale-text check as a line edit.
        var edited = await Store.EditSecondVoiceAsync(id, moment, "перебила собеседница", "перебил собеседник", default);
        Assert.Equal(UtteranceEditStatus.Saved, edited.Status);
        Assert.Single((await Store.SearchAsync(new SearchRequest("собеседница"), default)).Hits);
        // Writing back the recognized text counts as a revert, not as a new edit.
        var reverted = await Store.EditSecondVoiceAsync(id, moment, "перебил собеседник", "перебила собеседница", default);
        Assert.Equal(UtteranceEditStatus.Reverted, reverted.Status);
    }
}
