/*
 * Covers the ways the session store refuses work. Opening fails on a newer schema, on a file with
 * a foreign application id, and on a file that is not SQLite. Edits fail on empty, overlong or
 * stale text and on unknown sessions, lines or speakers. Speakers on different channels cannot be
 * merged, and a call that is being recorded or diarized cannot be edited. The tests tamper with
 * the database through `Sql` from `StoreFolder` and reopen it through `OpenAsync`.
 */
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Tests.Core.Storage;

// Проверки, которыми хранилище отказывает: чужой или новый файл, неверный текст и говорящий, занятая сессия.
public sealed class SessionStoreCheckTests : StoreFolder
{
    [Fact]
    public async Task OpeningRefusesNewerSchemaAndFilesThatAreNotStores()
    {
        await Store.DisposeAsync();
        // Version 7 is above any schema this store knows.
        Sql("PRAGMA user_version = 7");
        Assert.Equal(StoreErrorCode.NewerSchema, (await Assert.ThrowsAsync<SessionStoreException>(() => OpenAsync())).Code);

        // An application id other than the store's own. `user_version` is still 7 here, so the id
        // check is reported ahead of the version check.
        Sql("PRAGMA application_id = 42");
        Assert.Equal(StoreErrorCode.NotAStore, (await Assert.ThrowsAsync<SessionStoreException>(() => OpenAsync())).Code);

        // Pooled connections are released first, so the WAL and shared-memory files can be deleted
        // and the database overwritten.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(Store.DatabasePath + "-wal");
        File.Delete(Store.DatabasePath + "-shm");
        // 8192 bytes of `x` carry no SQLite header, so opening fails as not a database rather than
        // as a foreign store.
        File.WriteAllText(Store.DatabasePath, new string('x', 8192));
        Assert.Equal(StoreErrorCode.NotADatabase, (await Assert.ThrowsAsync<SessionStoreException>(() => OpenAsync())).Code);
        File.Delete(Store.DatabasePath);
        // Puts a fresh store in `Store`, so the shared `DisposeAsync` has an open store to close.
        await InitializeAsync();
    }

    [Fact]
    public async Task EditsRefuseBadTextChangedTextAndUnknownLinesOrSpeakers()
    {
        var id = await RecordAsync(Monday, (AudioChannelKind.Loopback, "Исходный текст"));

        // Text made only of whitespace is rejected as an argument, before any database check.
        await Assert.ThrowsAsync<ArgumentException>(() => Store.EditUtteranceAsync(id, 1, " \t ", "Исходный текст", default));
        // 10,001 characters is refused, so the text limit is at most 10,000.
        await Assert.ThrowsAsync<ArgumentException>(() => Store.EditUtteranceAsync(id, 1, new string('а', 10_001), "Исходный текст", default));
        // A speaker name of 101 characters is refused, so the name limit is at most 100.
        await Assert.ThrowsAsync<ArgumentException>(() => Store.RenameSpeakerAsync(id, 1, new string('а', 101), default));
        // The expected old text does not match the stored text, so the edit is refused as a
        // conflict instead of overwriting it.
        Assert.Equal(StoreErrorCode.Conflict, (await Assert.ThrowsAsync<SessionStoreException>(
            () => Store.EditUtteranceAsync(id, 1, "Новый", "Устаревший текст", default))).Code);
        // Only one line was recorded, so sequence 9 does not exist.
        Assert.Equal(StoreErrorCode.UtteranceNotFound, (await Assert.ThrowsAsync<SessionStoreException>(
            () => Store.EditUtteranceAsync(id, 9, "Новый", "Исходный текст", default))).Code);
        Assert.Equal(StoreErrorCode.SpeakerNotFound, (await Assert.ThrowsAsync<SessionStoreException>(
            () => Store.RenameSpeakerAsync(id, 999, "Анна", default))).Code);
        // `id + 1` names no session, since this test recorded only one.
        Assert.Equal(StoreErrorCode.SessionNotFound, (await Assert.ThrowsAsync<SessionStoreException>(
            () => Store.RevertUtteranceAsync(id + 1, 1, default))).Code);
    }

    [Fact]
    public async Task SpeakersOfDifferentChannelsAreNotMerged()
    {
        // One line on each channel, so the session has a `Me` speaker on the microphone and a
        // `Remote` speaker on loopback.
        var id = await RecordAsync(Monday, (AudioChannelKind.Microphone, "Я"), (AudioChannelKind.Loopback, "Собеседник"));
        var speakers = (await Store.GetSessionAsync(id)).Speakers;

        var error = await Assert.ThrowsAsync<SessionStoreException>(() => Store.MergeSpeakersAsync(
            id, speakers.Single(s => s.Role == SpeakerRole.Me).Id, speakers.Single(s => s.Role == SpeakerRole.Remote).Id));
        Assert.Equal(StoreErrorCode.SpeakerChannelMismatch, error.Code);
    }

    [Fact]
    public async Task CallBeingRecordedOrDiarizedIsNotEdited()
    {
        // The recorder is still open, so the session counts as being recorded.
        await using var recorder = await StartAsync(Store, Monday, new SessionRecordingOptions(), (AudioChannelKind.Loopback, "Идёт запись"));
        Assert.Equal(StoreErrorCode.SessionInUse, (await Assert.ThrowsAsync<SessionStoreException>(
            () => Store.EditUtteranceAsync(recorder.SessionId, 1, "Правка", "Идёт запись", default))).Code);
        // After the recording is finished, the editing block comes only from the diarization row
        // inserted below.
        await FinishAsync(recorder, 1);

        // Разметку ведёт другой живой процесс.
        Sql("""
            INSERT INTO session_diarization (session_id, channel, state, owner_pid, owner_started_at_ms)
            VALUES ($s, 1, 'running', 1, 0)
            """, ("$s", recorder.SessionId));
        // With liveness fixed to true, the row's owner process 1 counts as alive, so the
        // diarization is treated as still running.
        await using var store = await OpenAsync(new StoreOpenOverrides { ProcessLiveness = new FixedLiveness(true) });
        var remote = (await store.GetSessionAsync(recorder.SessionId)).Speakers.Single(s => s.Role == SpeakerRole.Remote);
        Assert.Equal(StoreErrorCode.DiarizationInProgress, (await Assert.ThrowsAsync<SessionStoreException>(
            () => store.RenameSpeakerAsync(recorder.SessionId, remote.Id, "Анна", default))).Code);
    }
}
