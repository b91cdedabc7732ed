/*
 * Opens recording sessions in the SQLite history and edits some per-session settings.
 * BeginSessionAsync moves the blocking work to the thread pool. There BeginSession creates the
 * diarization audio folder when needed, opens a connection, and inserts the session, its channels
 * and its diarization rows in one transaction. It then hands that open connection to a
 * SessionRecorder. CreateSessionAsync drives such a recorder through Running, Stopped and
 * completion at zero offsets to leave an empty finished session, then reads it back. Other members
 * toggle microphone diarization, report which track files exist, collect per-channel audio failure
 * times and queue an utterance replacement.
 */
using System.Collections.Generic;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Transcription;
using torraVik.Core.Transcription.Retranscription;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>История распознанных сессий в SQLite. SQLite — версия БД пакета и платформенный SQLite.</summary>
public sealed partial class SessionStore : IAsyncDisposable
{
    /// <summary>
    /// Only SaveAudio is set here; every other recording option keeps the default that
    /// SessionRecordingOptions gives it.
    /// </summary>
    public Task<SessionRecorder> BeginSessionAsync(SessionInfo info, bool saveAudio, CancellationToken cancellationToken) =>
        BeginSessionAsync(info, new SessionRecordingOptions { SaveAudio = saveAudio }, cancellationToken);

    public Task<SessionRecorder> BeginSessionAsync(
        SessionInfo info, SessionRecordingOptions options, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);
        ArgumentNullException.ThrowIfNull(options);
        // The disposed check runs on the caller's thread, before any work is queued.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // If the token is already cancelled, the task ends cancelled without running BeginSession;
        // once BeginSession has started, the token is no longer observed.
        return Task.Run(() => BeginSession(info, options), cancellationToken);
    }

    private SessionRecorder BeginSession(SessionInfo info, SessionRecordingOptions options)
    {
        // A version 7 GUID built from the store's TimeProvider, so uids order by creation time;
        // "D" gives the hyphenated form used both as sessions.uid and as the folder name.
        var uid = Guid.CreateVersion7(TimeProvider.GetUtcNow()).ToString("D");
        var diar = options.Diarization == DiarizationMode.Capture;
        // For SaveAudio the path is only computed and passed on; this method does not create that
        // folder.
        var audioDirectory = options.SaveAudio ? Path.Combine(RootDirectory, AudioDirectoryName, uid) : null;
        string? diarizationDirectory = null;
        SqliteConnection? connection = null;
        try
        {
            // The folder is created before any row is written, so a disk failure leaves nothing in
            // the database.
            if (diar) diarizationDirectory = CreateAudioDirectory(uid);
            connection = _connections.Open();
            var (sessionId, channels) = InsertSession(connection, info, uid, options);
            var settings = new RecorderSettings(
                _options.BusyTimeout, _options.RetryInterval, _options.RetryBusyTimeout, _options.CompleteTimeout);
            // On success the recorder takes over the open connection, which is why it is not
            // disposed in this method.
            return new SessionRecorder(
                connection, DatabasePath, RootDirectory, sessionId, uid, audioDirectory,
                diar ? DiarizationRows.FullAudioPath(RootDirectory, uid, AudioChannelKind.Loopback) : null,
                channels, settings, _erase, TimeProvider, _loggerFactory.CreateLogger<SessionRecorder>(),
                diar && options.MicDiarization ? DiarizationRows.FullAudioPath(RootDirectory, uid, AudioChannelKind.Microphone) : null);
        }
        catch (Exception exception)
        {
            // Cleanup covers only what this method made: the connection and the diarization
            // folder. An uncommitted transaction in InsertSession is already disposed by its
            // using, so no partial session remains.
            connection?.Dispose();
            DeleteAudioDirectory(diarizationDirectory);
            // A SqliteException that StoreErrors recognises is replaced by a store error; anything
            // else is rethrown with its stack intact.
            if (exception is SqliteException sqliteError &&
                StoreErrors.Translate(sqliteError, DatabasePath) is { } storeError) throw storeError;
            throw;
        }
    }

    private string CreateAudioDirectory(string uid)
    {
        var directory = Path.Combine(RootDirectory, AudioDirectoryName, uid);
        try
        {
            Directory.CreateDirectory(directory);
            return directory;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission failures become CannotOpen store errors; other exceptions
            // propagate unchanged.
            throw StoreErrors.Create(
                StoreErrorCode.CannotOpen, DatabasePath, "не удалось создать каталог аудио сессии",
                "Проверьте права на запись и свободное место.", exception);
        }
    }

    private void DeleteAudioDirectory(string? directory)
    {
        // A null directory means nothing was created; otherwise the folder is erased with the
        // configured erase setting and the outcome is logged.
        if (directory != null) LogErase(_logger, directory, SecureFileErase.EraseDirectory(directory, _erase));
    }

    private (long SessionId, Dictionary<AudioChannelKind, long> Channels) InsertSession(
        SqliteConnection connection, SessionInfo info, string uid, SessionRecordingOptions options)
    {
        // The session, channel and diarization inserts share this transaction, so either all of
        // them are committed or none is.
        using var transaction = connection.BeginTransaction();
        long sessionId;
        using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            insert.CommandText =
                """
                INSERT INTO sessions (uid, started_at_ms, utc_offset_min, state, mode, app_version, recognizer_model, vad_model,
                                      owner_pid, owner_started_at_ms, audio_mode, mic_diarization)
                VALUES ($uid, $started, $offset, 'recording', $mode, $app, $recognizer, $vad, $pid, $pidStarted, $audioMode, $micDiarization)
                RETURNING id
                """;
            insert.Parameters.AddWithValue("$uid", uid);
            insert.Parameters.AddWithValue("$started", info.StartedAt.ToUnixTimeMilliseconds());
            // The UTC offset is stored in whole minutes, for example +03:00 becomes 180; any
            // fraction of a minute is truncated by the cast.
            insert.Parameters.AddWithValue("$offset", (long)info.StartedAt.Offset.TotalMinutes);
            insert.Parameters.AddWithValue("$mode", info.Mode);
            insert.Parameters.AddWithValue("$app", info.AppVersion);
            insert.Parameters.AddWithValue("$recognizer", info.RecognizerModelId);
            insert.Parameters.AddWithValue("$vad", info.VadModelId);
            // Recording both the process id and that process's start time ties the row to one
            // process run rather than to a pid that could later be reused.
            insert.Parameters.AddWithValue("$pid", Environment.ProcessId);
            insert.Parameters.AddWithValue("$pidStarted", ProcessStartMs.Value);
            insert.Parameters.AddWithValue("$audioMode", StoredAudioColumns.ToColumn(
                options.SaveAudio ? SessionAudioMode.Stored : SessionAudioMode.NotStored));
            insert.Parameters.AddWithValue("$micDiarization", options.MicDiarization ? 1 : 0);
            // RETURNING id makes ExecuteScalar yield the new row id as a long.
            sessionId = (long)insert.ExecuteScalar()!;
        }

        var channels = new Dictionary<AudioChannelKind, long>();
        // Inputs are inserted in ascending channel-kind order, and each kind maps to the id of its
        // new channel row for the recorder.
        foreach (var (kind, deviceId) in info.Inputs.OrderBy(pair => pair.Key))
            channels[kind] = SessionRowWriter.InsertChannel(connection, transaction, sessionId, kind, deviceId, options.MicDiarization);

        DiarizationRows.InsertForNewSession(connection, transaction, sessionId, uid, options.Diarization, options.MicDiarization);
        transaction.Commit();
        return (sessionId, channels);
    }

    public async Task<StoredSession> CreateSessionAsync(NewSession session,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(session);
        var options = new SessionRecordingOptions
        {
            SaveAudio = session.SaveAudio, Diarization = session.Diarization,
            MicDiarization = session.MicDiarization
        };
        // A session without Info falls back to NewSession.DefaultInfo.
        var info = session.Info ?? NewSession.DefaultInfo;

        var recorder = await BeginSessionAsync(info, options, ct).ConfigureAwait(false);
        try
        {
            // Running and then Stopped, both at zero, followed by completion at zero, leave a
            // finished session that has no content.
            await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Running), ct)
                .ConfigureAwait(false);
            await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Stopped), ct)
                .ConfigureAwait(false);
            await recorder.CompleteAsync(TimeSpan.Zero, ct).ConfigureAwait(false);
            return await GetSessionAsync(recorder.SessionId, ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs even when a write or the completion throws, so the recorder's connection is
            // always released.
            await recorder.DisposeAsync();
        }
    }

    public Task SetSessionMicDiarizationAsync(long sessionId, bool enabled, CancellationToken ct = default) =>
        RunAsync(() => SetSessionMicDiarization(sessionId, enabled), ct);

    private void SetSessionMicDiarization(long sessionId, bool enabled)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        // Zero updated rows means there is no such session; the exception leaves the transaction
        // uncommitted, so nothing changes.
        if (Execute(connection, transaction, "UPDATE sessions SET mic_diarization = $enabled WHERE id = $id",
                ("$enabled", enabled ? 1 : 0), ("$id", sessionId)) == 0)
            throw StoreErrors.CreateRequest(StoreErrorCode.SessionNotFound, DatabasePath,
                $"В хранилище нет сессии #{sessionId}.");

        // The mic-as-remote experiment lives in speaker roles: local Mic ↔ remote.
        // Only rows with NULL cluster change — confirmed speakers are the user's truth.
        if (enabled)
        {
            // Only microphone-channel speakers with role Me and no cluster become Microphone;
            // clustered speakers and other roles stay as they are.
            Execute(connection, transaction,
                """
                UPDATE speakers SET role = $role
                WHERE session_id = $session AND channel = $channel AND cluster IS NULL AND role = $me
                """,
                ("$role", (int)SpeakerRole.Microphone), ("$session", sessionId),
                ("$channel", (int)AudioChannelKind.Microphone), ("$me", (int)SpeakerRole.Me));
            string? uid;
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = "SELECT uid FROM sessions WHERE id = $id";
                command.Parameters.AddWithValue("$id", sessionId);
                // The as cast yields null when the query returns no row, and no diarization job is
                // queued in that case.
                uid = command.ExecuteScalar() as string;
            }
            // A retrying re-run of an earlier toggle must not overwrite
            // the pending/done/failed state of a job that already ran.
            if (uid != null)
            {
                using var add = connection.CreateCommand();
                add.Transaction = transaction;
                // A new row starts as pending. An existing skipped row becomes pending, while
                // pending, done or failed rows keep their state. A stored audio_path is kept, and
                // the computed path fills it only when it is NULL.
                add.CommandText =
                    """
                    INSERT INTO session_diarization (session_id, channel, state, audio_path)
                    VALUES ($session, 0, 'pending', $path)
                    ON CONFLICT(session_id, channel) DO UPDATE SET
                        state = CASE WHEN session_diarization.state = 'skipped' THEN 'pending' ELSE session_diarization.state END,
                        audio_path = coalesce(session_diarization.audio_path, excluded.audio_path)
                    """;
                add.Parameters.AddWithValue("$session", sessionId);
                add.Parameters.AddWithValue("$path",
                    DiarizationRows.RelativeAudioPath(uid, AudioChannelKind.Microphone));
                add.ExecuteNonQuery();
            }
        }
        else
            Execute(connection, transaction,
                """
                UPDATE speakers SET role = $me
                WHERE session_id = $session AND channel = $channel AND cluster IS NULL AND role = $role
                """,
                ("$me", (int)SpeakerRole.Me), ("$session", sessionId),
                ("$channel", (int)AudioChannelKind.Microphone), ("$role", (int)SpeakerRole.Microphone));
        // When disabling, only the roles move back from Microphone to Me and the
        // session_diarization row is left unchanged; the commit makes the flag, roles and job row
        // visible together.
        transaction.Commit();
    }

    /// <summary>
    /// Existence on disk of both track files of a session.
    /// </summary>
    public async Task<SessionAudioAvailability> GetSessionAudioAvailabilityAsync(
        long sessionId, CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before the session is looked up.
        cancellationToken.ThrowIfCancellationRequested();
        var session = await GetSessionAsync(sessionId, cancellationToken).ConfigureAwait(false)
            ?? throw StoreErrors.CreateRequest(StoreErrorCode.SessionNotFound, DatabasePath,
                $"Сессия #{sessionId} не найдена в хранилище.");
        // Only the first recorded file for each channel is considered.
        var loopback = session.Audio.FirstOrDefault(file => file.Channel == AudioChannelKind.Loopback);
        var microphone = session.Audio.FirstOrDefault(file => file.Channel == AudioChannelKind.Microphone);
        // A track counts only if its file exists on disk now; a recorded but deleted file gives
        // false and a null path, yet its recorded duration is still reported.
        var hasLoopback = loopback != null && File.Exists(loopback.FullPath);
        var hasMicrophone = microphone != null && File.Exists(microphone.FullPath);
        // Audio is available when at least one of the two tracks exists.
        var hasAudio = hasLoopback || hasMicrophone;

        return new SessionAudioAvailability(
            sessionId, hasAudio, hasLoopback, hasMicrophone,
            hasLoopback ? loopback!.FullPath : null,
            hasMicrophone ? microphone!.FullPath : null,
            loopback?.Duration ?? TimeSpan.Zero,
            microphone?.Duration ?? TimeSpan.Zero);
    }

    /// <summary>
    /// For each channel, finds the earliest failed-audio warning; for example, warnings at 5000 and
    /// 12000 ms on one channel give 5 seconds. Events without a channel are skipped, and channels
    /// with no such warning are absent from the map.
    /// </summary>
    private static System.Collections.Generic.Dictionary<AudioChannelKind, TimeSpan> ReadAudioFailures(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        var failures = new Dictionary<AudioChannelKind, TimeSpan>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            """
            SELECT channel, min(at_ms) FROM session_events
            WHERE session_id = $id AND kind = 'warning' AND code = $code AND channel IS NOT NULL GROUP BY channel
            """;
        command.Parameters.AddWithValue("$id", sessionId);
        command.Parameters.AddWithValue("$code", StoredAudioColumns.FailedEventCode);
        using var reader = command.ExecuteReader();
        while (reader.Read()) failures[(AudioChannelKind)reader.GetInt64(0)] = TimeSpan.FromMilliseconds(reader.GetInt64(1));
        return failures;
    }

    /// <summary>
    /// The replacement runs through RunAsync, which hands ReplaceUtterancesAtomic the same
    /// cancellation token as RunAsync itself.
    /// </summary>
    public Task<IReadOnlyList<string>> ReplaceUtterancesAtomicAsync(
        long sessionId,
        IReadOnlyList<RetranscribedUtterance> newUtterances,
        IReadOnlyList<SpeakerMappingResult> speakerMappings,
        RetranscriptionTargetChannel targetChannel,
        CancellationToken cancellationToken = default) =>
        RunAsync(
            () => ReplaceUtterancesAtomic(sessionId, newUtterances, speakerMappings, targetChannel, cancellationToken),
            cancellationToken);
}
