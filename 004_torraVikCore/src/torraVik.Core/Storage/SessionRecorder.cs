using System.Collections.Generic;
using System.Data;
using System.IO;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Transcription;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>
/// Append-only writer for one session's event log. Commits each written batch before the
/// event is considered persisted.
/// </summary>
/// <remarks>
/// Every batch is committed in its own transaction. While the store answers, each event is
/// written on its own with the normal busy timeout. When a write fails, the event is queued in
/// memory and later events are only queued until the retry interval has passed; then the whole
/// queue is written again with the retry timeout. Completion folds whatever is still queued into
/// the final transaction and retries that transaction until the completion grace runs out.
/// Once completion has started, further writes are refused.
/// </remarks>
public sealed class SessionRecorder : IAsyncDisposable
{
    private static readonly TimeSpan CompleteRetryPause = TimeSpan.FromSeconds(1);

    private readonly SqliteConnection _connection;
    private readonly List<PendingEvent> _pending = [];
    private readonly string _databasePath;
    private readonly string _rootDirectory;
    private readonly RecorderSettings _settings;
    private readonly Dictionary<AudioChannelKind, TimeSpan> _audioFailedAt = [];
    private readonly EraseHooks _erase;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    private readonly SessionRowWriter _rows;
    private const string EventSavepoint = "event";
    private long _lastAttempt;
    private int _rejected;
    private bool _sawRunning;
    private long _utteranceCount;
    private StoredSessionState? _terminal;
    private Task<RecorderCompletion>? _completion;
    private bool _disposed;

    internal SessionRecorder(
        SqliteConnection connection,
        string databasePath,
        string rootDirectory,
        long sessionId,
        string uid,
        string? audioDirectory,
        string? diarizationAudioPath,
        Dictionary<AudioChannelKind, long> speakers,
        RecorderSettings settings,
        EraseHooks erase,
        TimeProvider time,
        ILogger logger,
        string? micDiarizationAudioPath = null)
    {
        _connection = connection;
        _databasePath = databasePath;
        _rootDirectory = rootDirectory;
        SessionId = sessionId;
        SessionUid = uid;
        AudioDirectory = audioDirectory;
        DiarizationAudioPath = diarizationAudioPath;
        MicDiarizationAudioPath = micDiarizationAudioPath;
        _erase = erase;
        SpeakerIds = new Dictionary<AudioChannelKind, long>(speakers);
        _rows = new SessionRowWriter(connection, sessionId, speakers);
        _settings = settings;
        _time = time;
        _logger = logger;
    }

    public long SessionId { get; }
    public string SessionUid { get; }

    /// <summary>Absolute path of the session's audio directory, or null when recording was disabled.</summary>
    public string? AudioDirectory { get; }

    /// <summary>Absolute path of the saved multi-speaker (loopback) work-audio file, or null when it was not saved.</summary>
    public string? DiarizationAudioPath { get; }

    /// <summary>Absolute path of the saved microphone work-audio file, or null when the microphone was off.</summary>
    public string? MicDiarizationAudioPath { get; }

    /// <summary>Speaker rows created for this session, by audio channel.</summary>
    public IReadOnlyDictionary<AudioChannelKind, long> SpeakerIds { get; }

    /// <summary>Events accepted but not yet committed.</summary>
    public int PendingEvents => _pending.Count;

    internal SqliteConnection Connection => _connection;

    /// <summary>
    /// Durably records <paramref name="transcriptEvent"/> or queues it for the next write.
    /// </summary>
    /// <remarks>
    /// When a write is needed it runs inside this call, so the event is durable before the
    /// task completes and the stall is bounded by the configured busy timeout.
    /// </remarks>
    /// <exception cref="ArgumentNullException">
    /// The event was not given, so there is nothing to record.
    /// </exception>
    /// <exception cref="ObjectDisposedException">
    /// The recorder was disposed.
    /// </exception>
    /// <exception cref="InvalidOperationException">
    /// The recorder is being completed or was completed.
    /// </exception>
    /// <exception cref="OperationCanceledException">
    /// Recording was stopped before the write (queued events stay queued).
    /// </exception>
    public ValueTask<RecorderWriteResult> WriteAsync(TranscriptEvent transcriptEvent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transcriptEvent);
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_completion is not null)
        {
            throw new InvalidOperationException("Запись сессии уже завершена.");
        }

        // This is checked before Observe, so a cancelled event is neither counted nor queued.
        cancellationToken.ThrowIfCancellationRequested();
        // Observe runs before any write, so an event that stays queued still counts towards the
        // discard decision and the terminal state.
        Observe(transcriptEvent);
        var item = new PendingEvent(transcriptEvent, _time.GetUtcNow().ToUnixTimeMilliseconds());
        // While anything is queued, a new event goes behind it, so events are never committed out
        // of their received order.
        return ValueTask.FromResult(_pending.Count == 0 ? WriteHealthy(item) : WriteFailing(item));
    }

    /// <summary>
    /// Writes a single event while nothing is queued, with the normal busy timeout. On failure
    /// the event is queued and the failure is reported.
    /// </summary>
    private RecorderWriteResult WriteHealthy(PendingEvent item)
    {
        try
        {
            WriteBatch([item], _settings.BusyTimeout);
            return new RecorderWriteResult(RecorderWriteState.Saved, 0, Message: null);
        }
        catch (SessionStoreException error)
        {
            // Stays queued and returns at once, so the capture pipeline keeps flowing.
            _pending.Add(item);
            _lastAttempt = _time.GetTimestamp();
            var message = FailureMessage(error);
            _logger.LogWarning("Запись сессии #{SessionId} не удалась ({Code}); события копятся в памяти", SessionId, error.Code);
            return new RecorderWriteResult(RecorderWriteState.Failed, _pending.Count, message);
        }
    }

    /// <summary>
    /// Queues the event behind those already waiting. Once the retry interval since the last
    /// failed attempt has passed, writes the whole queue with the retry busy timeout.
    /// </summary>
    private RecorderWriteResult WriteFailing(PendingEvent item)
    {
        _pending.Add(item);
        // The interval runs from the last failed attempt, on the recorder's TimeProvider clock.
        if (_time.GetElapsedTime(_lastAttempt) < _settings.RetryInterval)
        {
            return new RecorderWriteResult(RecorderWriteState.Deferred, _pending.Count, Message: null);
        }

        try
        {
            // The size is captured before Clear so it can be logged and reported.
            var count = _pending.Count;
            WriteBatch(_pending, _settings.RetryBusyTimeout);
            // The queue is cleared only after a successful commit. A failed batch leaves it whole
            // for the next retry.
            _pending.Clear();
            _logger.LogInformation("Хранилище снова доступно, сессия #{SessionId}: дописано событий {Count}", SessionId, count);
            return new RecorderWriteResult(RecorderWriteState.Recovered, 0, $"хранилище снова доступно: дописано {count} событий");
        }
        catch (SessionStoreException)
        {
            // Restarts the interval, so the next batch attempt waits another full RetryInterval.
            _lastAttempt = _time.GetTimestamp();
            return new RecorderWriteResult(RecorderWriteState.Deferred, _pending.Count, Message: null);
        }
    }

    /// <summary>Commits the session's terminal state and folds in anything still queued.</summary>
    /// <remarks>
    /// A failed final transaction is retried until the completion timeout runs out. A failed
    /// batch never removes events from the queue, so each retry carries the same list and
    /// duplicates nothing.
    /// </remarks>
    public Task<RecorderCompletion> CompleteAsync(TimeSpan? timelineDuration, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A second call gets the first completion task, and its own timeline and token are
        // ignored.
        return _completion ?? CompleteAsync(timelineDuration, retry: true, cancellationToken);
    }

    /// <summary>
    /// Starts completion before any await so a second call observes it.
    /// </summary>
    private Task<RecorderCompletion> CompleteAsync(TimeSpan? timelineDuration, bool retry, CancellationToken cancellationToken)
        => _completion = CompleteCoreAsync(timelineDuration, retry, cancellationToken);

    private async Task<RecorderCompletion> CompleteCoreAsync(TimeSpan? timelineDuration, bool retry, CancellationToken cancellationToken)
    {
        // A session that never ran and recognized nothing is discarded outright.
        var discard = !_sawRunning && _utteranceCount == 0;

        // A discarded session's audio goes with it, so there is nothing to scan.
        var audio = discard || AudioDirectory is null
            ? []
            : await Task.Run(() => AudioFileScanner.Scan(_rootDirectory, SessionUid), CancellationToken.None)
                .ConfigureAwait(false);

        // File sizes are read once before the retry loop, so every attempt registers the same
        // values.
        var workAudioBytes = !discard && DiarizationAudioPath is not null
            ? DiarizationRows.FileBytes(DiarizationAudioPath)
            : null;
        var micWorkAudioBytes = !discard && MicDiarizationAudioPath is not null
            ? DiarizationRows.FileBytes(MicDiarizationAudioPath)
            : null;

        // Taken once, so retries stamp the same end time. ended_at_ms keeps any time an earlier
        // stop or fault event already set.
        var nowMs = _time.GetUtcNow().ToUnixTimeMilliseconds();
        var started = _time.GetTimestamp();
        // A non-empty queue means the store was already failing, so even the first attempt uses
        // the retry timeout.
        var busy = _pending.Count == 0 ? _settings.BusyTimeout : _settings.RetryBusyTimeout;
        var problems = new List<string>();
        StoredSessionState? finalState = null;
        while (finalState is null)
        {
            try
            {
                // Off the calling thread: a synchronous batch would keep an async caller's
                // thread blocked for the whole batch.
                var outcome = await Task
                    .Run(() => FinishInTransaction(discard, timelineDuration, audio, workAudioBytes, micWorkAudioBytes, nowMs, busy), CancellationToken.None)
                    .ConfigureAwait(false);
                finalState = outcome;
            }
            catch (SessionStoreException error)
            {
                // A missing row is not worth waiting for; anything else is retried within the grace.
                var left = _settings.CompleteTimeout - _time.GetElapsedTime(started);
                // When retry is false, as on disposal without a prior CompleteAsync, there is
                // exactly one attempt.
                var giveUp = !retry || error.Code == StoreErrorCode.SessionNotFound || left <= TimeSpan.Zero;
                if (!giveUp)
                {
                    // A cancelled pause ends the retries just as an exhausted grace does.
                    giveUp = !await PauseAsync(left, cancellationToken).ConfigureAwait(false);
                }

                if (giveUp)
                {
                    problems.Add(
                        $"не удалось завершить запись сессии #{SessionId} {FailureReason(error)}: "
                        + "итог, длительность и аудио не записаны, "
                        + "строку дочистит восстановление при следующем открытии хранилища");
                    break;
                }

                // After the first failure, every later attempt waits with the longer retry
                // timeout.
                busy = _settings.RetryBusyTimeout;
            }
        }

        // The commit already happened above; what remains is cleanup and bookkeeping, kept off
        // the calling thread as well.
        return await Task.Run(() => Conclude(discard, finalState, audio, problems), CancellationToken.None)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Waits before the next completion attempt, at most <paramref name="left"/>.
    /// Returns false when the wait was cancelled.
    /// </summary>
    private async Task<bool> PauseAsync(TimeSpan left, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(left < CompleteRetryPause ? left : CompleteRetryPause, _time, cancellationToken)
                .ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Recording ended while waiting: no further attempts.
            return false;
        }
    }

    /// <summary>
    /// Disposal always completes the session, either by awaiting a completion already started or by
    /// running one attempt with no timeline. Completion errors are only logged, and the connection
    /// is disposed regardless.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            if (_completion is not null)
            {
                await _completion.ConfigureAwait(false);
            }
            else
            {
                await CompleteAsync(null, retry: false, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception error)
        {
            _logger.LogWarning(error, "Не удалось завершить запись сессии #{SessionId} при освобождении", SessionId);
        }
        finally
        {
            _disposed = true;
            _connection.Dispose();
        }
    }

    private StoredSessionState FinishInTransaction(bool discard, TimeSpan? timeline, IReadOnlyList<ScannedAudioFile> audio, long? workAudioBytes, long? micWorkAudioBytes, long nowMs, TimeSpan busyTimeout)
    {
        try
        {
            // One connection serves both the normal and the retry timeout, so the timeout is set
            // on every attempt.
            _connection.DefaultTimeout = StoreConnectionFactory.TimeoutSeconds(busyTimeout);
            using var transaction = _connection.BeginTransaction();
            Dictionary<AudioChannelKind, long>? rowsCreated = null;
            var rejected = 0;
            StoredSessionState result;
            if (discard)
            {
                Execute(transaction, "DELETE FROM sessions WHERE id = $session", ("$session", SessionId));
                // A discarded row has no state column to read back, so the state comes from the
                // events, or Interrupted.
                result = _terminal ?? StoredSessionState.Interrupted;
            }
            else
            {
                // Queued events commit in the same transaction as the final state, so they either
                // land together or not at all.
                rowsCreated = ApplyEvents(_pending, transaction, out rejected);
                result = UpdateFinalState(transaction, timeline, nowMs);
                foreach (var file in audio)
                {
                    AudioFileRegistry.Register(_connection, transaction, SessionId, file);
                }

                if (DiarizationAudioPath is not null)
                {
                    DiarizationRows.RefreshAudio(_connection, transaction, SessionId, workAudioBytes, AudioChannelKind.Loopback);
                }

                if (MicDiarizationAudioPath is not null)
                {
                    DiarizationRows.RefreshAudio(_connection, transaction, SessionId, micWorkAudioBytes, AudioChannelKind.Microphone);
                }
            }

            transaction.Commit();
            // In-memory bookkeeping changes only after Commit succeeds. A failed attempt leaves
            // the queue, the speaker map and the rejected count as they were for the retry.
            _rows.MergeSpeakers(rowsCreated);
            _pending.Clear();
            _rejected += rejected;
            return result;
        }
        catch (SqliteException error) when (StoreErrors.Translate(error, _databasePath) is { } translated)
        {
            // Only errors Translate maps are replaced by its result. Any other SqliteException
            // propagates unchanged.
            throw translated;
        }
    }

    private StoredSessionState UpdateFinalState(SqliteTransaction transaction, TimeSpan? timeline, long nowMs)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        // Terminal states set by stop or fault events are kept, and only a row still marked
        // recording becomes interrupted. The duration is the longer of the timeline and the last
        // utterance end: a 90 000 ms timeline with an utterance ending at 91 200 gives 91 200.
        // With no timeline and no utterances it is 0. The owner columns are cleared so the row is
        // no longer tied to this process.
        command.CommandText = """
            UPDATE sessions SET
              state = CASE WHEN state = 'recording' THEN 'interrupted' ELSE state END,
              ended_at_ms = coalesce(ended_at_ms, $now),
              duration_ms = max(coalesce($timeline, 0), coalesce((SELECT max(end_ms) FROM utterances WHERE session_id = $session), 0)),
              owner_pid = NULL,
              owner_started_at_ms = NULL
            WHERE id = $session
            RETURNING state
            """;
        command.Parameters.AddWithValue("$now", nowMs);
        command.Parameters.AddWithValue("$timeline", timeline is null ? DBNull.Value : TranscriptFormatting.Milliseconds(timeline.Value));
        command.Parameters.AddWithValue("$session", SessionId);
        // No returned row means the session row is gone. CompleteCoreAsync gives up on
        // SessionNotFound without retrying.
        if (command.ExecuteScalar() is not string state)
        {
            throw StoreErrors.Create(StoreErrorCode.SessionNotFound, _databasePath, "сессия удалена из хранилища");
        }

        return StoredSessionStates.FromColumn(state);
    }

    private void Execute(SqliteTransaction transaction, string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
        }

        command.ExecuteNonQuery();
    }

    private RecorderCompletion Conclude(
        bool discard,
        StoredSessionState? finalState,
        IReadOnlyList<ScannedAudioFile> audio,
        List<string> problems)
    {
        var committed = finalState.HasValue;
        // A committed discard drops its events deliberately, so nothing counts as lost. Otherwise
        // the loss is what is still queued plus every event rejected by a constraint: 3 queued and
        // 1 rejected gives 4.
        var lost = (discard && committed ? 0 : _pending.Count) + (discard && committed ? 0 : _rejected);
        if (lost > 0)
        {
            problems.Add($"не записано событий: {lost}");
            _logger.LogWarning("Сессия #{SessionId} завершена с потерянными событиями: {Count}", SessionId, lost);
        }

        // A discarded session's audio must go with its row, or the recordings folder keeps
        // files the user can never reach.
        if (committed)
        {
            if (discard)
            {
                EraseSessionAudio(problems);
            }
            else if (AudioDirectory is not null && audio.Count == 0)
            {
                RemoveAudioDirectory(problems);
            }
        }

        // Without a commit, report the terminal state the events announced, or "interrupted".
        var state = finalState ?? _terminal ?? StoredSessionState.Interrupted;

        IReadOnlyList<StoredAudioFile> storedAudio;
        if (!committed)
        {
            storedAudio = [];
        }
        else
        {
            var stored = new List<StoredAudioFile>();
            // Each file carries the latest failure time recorded for its channel, or null if that
            // channel never failed.
            stored.AddRange(audio.Select(file => AudioFileRegistry.ToStored(_rootDirectory, file, _audioFailedAt.TryGetValue(file.Channel, out var failed) ? failed : null)));
            storedAudio = stored;
        }

        // Cleared after the loss is counted. Writes are refused from now on, so the queue is never
        // used again.
        _pending.Clear();
        return new RecorderCompletion(SessionId, state, discard && committed, lost, storedAudio, problems, committed);
    }

    /// <summary>
    /// Text telling the user why a write failed, taken from the first line of the store's message.
    /// </summary>
    private static string FailureMessage(SessionStoreException error)
    {
        // Only the first line of the message is used, without the generic unavailable prefix and
        // the trailing period.
        var text = error.Message.Split('\n', 2)[0].Trim();
        if (text.StartsWith("Хранилище недоступно: ", StringComparison.Ordinal))
        {
            text = text["Хранилище недоступно: ".Length..];
        }

        return $"запись в хранилище не удалась ({error.Code}): {text.TrimEnd('.')}; события копятся в памяти";
    }

    private static string FailureReason(SessionStoreException error)
    {
        var text = error.Message.Split('\n', 2)[0].Trim();
        if (text.StartsWith("Хранилище недоступно: ", StringComparison.Ordinal))
        {
            text = text["Хранилище недоступно: ".Length..];
        }

        return $"({error.Code}) {text.TrimEnd('.')}";
    }

    private void EraseSessionAudio(List<string> problems)
    {
        var directory = Path.Combine(_rootDirectory, "audio", SessionUid);
        var result = SecureFileErase.EraseDirectory(directory, _erase);
        SessionStore.LogErase(_logger, directory, result);
        if (!result.IsClean)
        {
            problems.Add("не удалось удалить каталог аудио " + directory);
        }
    }

    /// <summary>
    /// The session produced no audio files, so its audio directory would otherwise linger empty.
    /// </summary>
    /// <remarks>
    /// Only removed while empty, via a non-recursive delete, so nothing inside is lost.
    /// </remarks>
    private void RemoveAudioDirectory(List<string> problems)
    {
        if (AudioDirectory is null || !Directory.Exists(AudioDirectory))
        {
            return;
        }

        try
        {
            Directory.Delete(AudioDirectory, recursive: false);
        }
        catch (IOException)
        {
            // Left in place: still holds files or is in use.
        }
        catch (UnauthorizedAccessException error)
        {
            problems.Add("не удалось удалить каталог аудио " + AudioDirectory);
            _logger.LogWarning(error, "Не удалось удалить каталог аудио сессии #{SessionId}", SessionId);
        }
    }

    /// <summary>
    /// Tracks what completion needs from the events: recognized utterances, whether the session
    /// ran, its terminal state and when each audio channel failed.
    /// </summary>
    private void Observe(TranscriptEvent transcriptEvent)
    {
        switch (transcriptEvent)
        {
            case UtteranceRecognized:
                _utteranceCount++;
                break;

            case SessionStateChanged { State: SessionState.Running }:
                _sawRunning = true;
                break;

            case SessionStateChanged { State: SessionState.Stopped }:
                _terminal = StoredSessionState.Completed;
                break;

            case SessionStateChanged { State: SessionState.Faulted }:
                _terminal = StoredSessionState.Faulted;
                break;

            // Keeps the latest failure time per channel. An older warning is ignored, and one with
            // an equal time overwrites.
            case PipelineWarning { Channel: { } channel } warning
                when TranscriptFormatting.SnakeCase(warning.Code) == StoredAudioColumns.FailedEventCode
                    && (!_audioFailedAt.TryGetValue(channel, out var known) || warning.At >= known):
                _audioFailedAt[channel] = warning.At;
                break;
        }
    }

    /// <summary>
    /// Commits <paramref name="items"/> in one transaction under the given busy timeout.
    /// </summary>
    private void WriteBatch(IReadOnlyList<PendingEvent> items, TimeSpan busyTimeout)
    {
        try
        {
            _connection.DefaultTimeout = StoreConnectionFactory.TimeoutSeconds(busyTimeout);
            using var transaction = _connection.BeginTransaction();
            var rowsCreated = ApplyEvents(items, transaction, out var rejected);
            transaction.Commit();

            _rows.MergeSpeakers(rowsCreated);
            _rejected += rejected;
        }
        catch (SqliteException error) when (StoreErrors.Translate(error, _databasePath) is { } translated)
        {
            throw translated;
        }
    }

    /// <summary>
    /// Writes each event inside its own savepoint. One event that the schema refuses is skipped
    /// instead of aborting the transaction, which would discard the whole batch.
    /// </summary>
    /// <remarks>Constraint failures other than FOREIGN KEY only - a FK miss still throws.</remarks>
    private Dictionary<AudioChannelKind, long>? ApplyEvents(IReadOnlyList<PendingEvent> items, SqliteTransaction transaction, out int rejected)
    {
        // This stays null until some event creates a speaker row. The caller merges only what
        // committed.
        Dictionary<AudioChannelKind, long>? rowsCreated = null;
        rejected = 0;
        foreach (var item in items)
        {
            // Restored when the savepoint rolls back: a speaker inserted by an event that was then
            // rejected must not be reported as created.
            var before = rowsCreated is null ? null : new Dictionary<AudioChannelKind, long>(rowsCreated);

            // The same savepoint name is reused on every iteration. This works because each one is
            // released before the next is opened.
            transaction.Save(EventSavepoint);
            try
            {
                _rows.Write(item.Event, transaction, ref rowsCreated);

                if (item.Event is SessionStateChanged state)
                {
                    UpdateSessionState(transaction, state, item.ReceivedAtMs);
                }
            }
            catch (SqliteException error) when (IsRejectedByConstraint(error))
            {
                transaction.Rollback(EventSavepoint);
                rowsCreated = before;
                rejected++;
                _logger.LogWarning("Событие сессии #{SessionId} отвергнуто ограничением схемы (SQLite {Code}) и пропущено", SessionId, error.SqliteExtendedErrorCode);
            }

            // ROLLBACK TO leaves the savepoint open in SQLite, so Release runs on both paths.
            // Without it, savepoints would pile up under the same name.
            transaction.Release(EventSavepoint);
        }

        return rowsCreated;
    }

    /// <summary>
    /// Constraint failures except FOREIGN KEY: a FOREIGN KEY miss means the write itself is
    /// broken, so that one must still propagate and surface as a real failure.
    /// </summary>
    private static bool IsRejectedByConstraint(SqliteException error)
        => error.SqliteErrorCode == 19 && error.SqliteExtendedErrorCode != 787;

    /// <summary>
    /// Drives the session's state column from the engine's own events, so a session that is
    /// stopped or faulted stops reporting itself as <c>recording</c>.
    /// </summary>
    private void UpdateSessionState(SqliteTransaction transaction, SessionStateChanged state, long receivedAtMs)
    {
        // Running and any other state leave the row untouched, so it stays marked recording until
        // the final update.
        var column = state.State switch
        {
            SessionState.Stopped => "completed",
            SessionState.Faulted => "faulted",
            _ => null,
        };
        if (column is null)
        {
            return;
        }

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "UPDATE sessions SET state = $state, fault_reason = $reason, ended_at_ms = $ended WHERE id = $session";
        command.Parameters.AddWithValue("$state", column);
        // fault_reason is set only for Faulted. A Stopped event writes NULL into it.
        command.Parameters.AddWithValue("$reason", state.State == SessionState.Faulted ? (object?)state.Reason ?? DBNull.Value : DBNull.Value);
        // The recorder's receive time is used here, not a time carried by the event.
        command.Parameters.AddWithValue("$ended", receivedAtMs);
        command.Parameters.AddWithValue("$session", SessionId);
        command.ExecuteNonQuery();
    }

    /// <summary>One event waiting for the next write, with when the recorder received it.</summary>
    private readonly record struct PendingEvent(TranscriptEvent Event, long ReceivedAtMs);
}
