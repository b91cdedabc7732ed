/*
 * Reads stored sessions from the SQLite store and records the result of an overlap scan made under
 * a diarization claim. Each read opens its own connection and runs all its queries inside one
 * transaction, so the parts of one result come from the same state of the database. GetSession
 * works in steps. It reads the summary row through ReadSummaries and returns null if the row is
 * absent. It then attaches channel inputs, audio mode, both diarization rows, speakers,
 * utterances, optional events, audio files and overlaps. ListSessions pages summaries newest first
 * and fetches the inputs for the same page in a second query. ApplyOverlapScan checks the claim,
 * writes the detections and hands the diarization row back in a single transaction.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Overlaps;

namespace torraVik.Core.Storage;

/// <summary>
/// Хранилище записанных бесед: база SQLite и файлы (звук, VAD-сетки) в одной папке.<br />
/// Всё это одна запись: если процесс обрывается — при следующем открытии лишнее убирается,
/// а не остаётся полузаписанной записью, которую после не отделишь от настоящей.
/// </summary>
public sealed partial class SessionStore : IAsyncDisposable
{
	/// <summary>
	/// <paramref name="claim"/> владельца отдавить не может: сессия, чью разметку он ведёт,
	/// не его, пока запись не закончится. Найдено столько спорных моментов, сколько записано в
	/// базу; больше одного раза для одной сессии нельзя.
	/// </summary>
	private int ApplyOverlapScan(DiarizationClaim claim, IReadOnlyList<OverlapDetection> detections, CancellationToken cancellationToken)
	{
		// The token is checked once, after the connection opens and before the transaction starts;
		// nothing later checks it, so a cancel arriving after this point still lets the scan be
		// written and committed.
		using var connection = OpenConnection();
		cancellationToken.ThrowIfCancellationRequested();
		using var transaction = connection.BeginTransaction();
		// Ownership is checked inside the same transaction that writes. When the check fails,
		// nothing has been written, and disposing the uncommitted transaction rolls it back.
		if (!OwnsRunningRow(connection, transaction, claim))
			throw StoreErrors.CreateRequest(StoreErrorCode.SessionNotFound, DatabasePath, $"Сессии #{claim.SessionId} нет в хранилище или её разметку ведёт другой процесс.");

		// The count returned here is both the method's result and the number written to the log.
		var count = OverlapApplier.ApplyScan(connection, transaction, claim.SessionId, detections, TimeProvider, claim.Channel);
		// This optional hook runs after the detections are written but before the claim is
		// released, while the transaction is still uncommitted.
		_afterOverlapRecount?.Invoke();
		using (var release = connection.CreateCommand())
		{
			release.Transaction = transaction;
			// This copies prior_state and prior_reason back into state and reason, then clears
			// them and the owner columns. It matches the same session, channel, pid and start time
			// as the claim and needs a saved prior_state. Example: a row with state 'running' and
			// prior_state 'completed' ends up with state 'completed' and all prior and owner
			// columns NULL.
			release.CommandText = """
UPDATE session_diarization SET state = prior_state, reason = prior_reason, prior_state = NULL, prior_reason = NULL,
                               owner_pid = NULL, owner_started_at_ms = NULL
WHERE session_id = $session AND channel = $channel AND state = 'running' AND owner_pid = $pid AND owner_started_at_ms = $started
  AND prior_state IS NOT NULL
""";
			release.Parameters.AddWithValue("$session", claim.SessionId);
			release.Parameters.AddWithValue("$channel", (int)claim.Channel);
			release.Parameters.AddWithValue("$pid", claim.OwnerPid);
			release.Parameters.AddWithValue("$started", claim.OwnerStartedMs);
			// Zero rows updated means the claim no longer matches or has no saved state. Throwing
			// before Commit also discards the detections written above.
			if (release.ExecuteNonQuery() == 0)
				throw StoreErrors.CreateRequest(StoreErrorCode.SessionNotFound, DatabasePath, $"Сессии #{claim.SessionId} нет в хранилище или её разметку ведёт другой процесс.");
		}
		// Commit comes only after both the scan and the release succeed, so the two are stored
		// together or not at all.
		transaction.Commit();
		_logger.LogInformation("Спорные моменты сессии #{SessionId} (канал {Channel}): поиск по хранимому звуку, найдено {Found}",
			claim.SessionId, claim.Channel, count);
		return count;
	}

	/// <summary>
	/// Checks three preconditions in order: the channel's diarization is Completed, the session has
	/// no overlap list yet, and the channel has at least one utterance. The message names the
	/// microphone only for Microphone; any other channel is worded as the other speakers.
	/// </summary>
	private void EnsureScanAllowed(SqliteConnection connection, SqliteTransaction transaction, long sessionId, DiarizationState state, int utterances,
		AudioChannelKind channel = AudioChannelKind.Loopback)
	{
		if (state != DiarizationState.Completed)
			throw new DiarizationException(DiarizationErrorCode.OverlapWithoutDiarization, sessionId, $"Спорные моменты искать не по чему: разметка {(channel == AudioChannelKind.Microphone ? "микрофона" : "собеседников")} сессии #{sessionId} не завершена.");
		using (var exists = connection.CreateCommand())
		{
			exists.Transaction = transaction;
			// The query filters on session_id alone, so an existing overlap row for the session
			// blocks a scan on either channel.
			exists.CommandText = "SELECT 1 FROM session_overlaps WHERE session_id = $session";
			exists.Parameters.AddWithValue("$session", sessionId);
			if (exists.ExecuteScalar() is not null)
				throw StoreErrors.CreateRequest(StoreErrorCode.OverlapListExists, DatabasePath, $"Список спорных моментов сессии #{sessionId} уже построен.");
		}
		// This check runs after the existence check, so a session that already has a list reports
		// OverlapListExists even when it has no utterances.
		if (utterances == 0)
			throw new DiarizationException(DiarizationErrorCode.OverlapWithoutDiarization, sessionId, $"В сессии #{sessionId} нет реплик {(channel == AudioChannelKind.Microphone ? "микрофона" : "собеседников")}: спорных моментов быть не может.");
	}

	/// <summary>
	/// Maps utterance seq to speaker_id for one channel, defaulting to Loopback. A session with no
	/// rows gives an empty dictionary, and a repeated seq keeps the last row read.
	/// </summary>
	private static Dictionary<long, long> ReadRemoteSpeakers(SqliteConnection connection, SqliteTransaction transaction, long sessionId,
		AudioChannelKind channel = AudioChannelKind.Loopback)
	{
		var result = new Dictionary<long, long>();
		using var select = connection.CreateCommand();
		select.Transaction = transaction;
		select.CommandText = "SELECT seq, speaker_id FROM utterances WHERE session_id = $session AND channel = $channel";
		select.Parameters.AddWithValue("$session", sessionId);
		select.Parameters.AddWithValue("$channel", (int)channel);
		using var reader = select.ExecuteReader();
		while (reader.Read())
			result[reader.GetInt64(0)] = reader.GetInt64(1);
		return result;
	}

	/// <summary>
	/// Списком берётся и активная беседа: её файлы уже на диске, в <c>state = 'recording'</c>.
	/// Какие сессии не отдаются показу, решает интерфейс по живучести владельца — единственный способ
	/// написать запись — <c>SessionOwnership.Claim</c>, который кладёт и то и другое в запись вместе,
	/// так что запись без владельца значит только брошенную.
	/// </summary>
	public Task<IReadOnlyList<SessionListItem>> ListSessionsAsync(int limit, int offset, CancellationToken cancellationToken)
	{
		// The arguments are checked before RunAsync, so a limit below 1 or a negative offset
		// throws at the call itself rather than inside the returned task.
		ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);
		ArgumentOutOfRangeException.ThrowIfNegative(offset);
		return RunAsync<IReadOnlyList<SessionListItem>>(() => ListSessions(limit, offset), cancellationToken);
	}

	/// <summary>
	/// Без <paramref name="includeEvents"/> заметки с диска не читаются: панель заделывает каждую мельчайшую
	/// просадку дорожки сигналом из них, в устойчивой записи это две тысячи строк на минуту разговора.
	/// </summary>
	public Task<StoredSession> GetSessionAsync(long sessionId, CancellationToken cancellationToken = default)
		=> GetSessionAsync(sessionId, includeEvents: false, cancellationToken);

	/// <summary>
	/// With includeEvents true the result also carries session_events; the two-argument overload
	/// always passes false.
	/// </summary>
	public Task<StoredSession> GetSessionAsync(long sessionId, bool includeEvents, CancellationToken cancellationToken)
		=> RunAsync(() => GetSession(sessionId, includeEvents), cancellationToken);

	private List<SessionListItem> ListSessions(int limit, int offset)
	{
		// Вторым шагом: одним JOIN с `session_channels` длительность и число слов удваивались.
		Dictionary<long, Dictionary<AudioChannelKind, string>> byId;
		using var connection = OpenConnection();
		using var transaction = connection.BeginTransaction();
		using var select = connection.CreateCommand();
		select.Transaction = transaction;
		// Duration falls back to the latest utterance end_ms when duration_ms is NULL. The two
		// counts are utterances of role 0 and role 1 speakers. Size adds audio file bytes to
		// overlap voice bytes, each coalesced to 0. Sorting on started_at_ms and then id keeps
		// pages stable when starts tie; with limit 20 and offset 40 this returns rows 41 to 60.
		// The column order must stay in step with the indexes in ReadSummaries.
		select.CommandText = $"""
SELECT s.id, s.uid, s.started_at_ms, s.utc_offset_min,
       coalesce(s.duration_ms, (SELECT max(end_ms) FROM utterances WHERE session_id = s.id)),
       s.state, s.mode, s.title, s.owner_pid, s.owner_started_at_ms,
       (SELECT count(*) FROM speakers sp CROSS JOIN utterances u ON u.speaker_id = sp.id WHERE sp.session_id = s.id AND sp.role = 0),
       (SELECT count(*) FROM speakers sp CROSS JOIN utterances u ON u.speaker_id = sp.id WHERE sp.session_id = s.id AND sp.role = 1),
       (SELECT coalesce(sum(bytes), 0) FROM audio_files WHERE session_id = s.id)
         + (SELECT coalesce(sum(voice_bytes), 0) FROM overlap_moments WHERE session_id = s.id),
       s.ended_at_ms, s.app_version, s.recognizer_model, s.vad_model, s.fault_reason, s.import_source, s.mic_diarization
FROM sessions s ORDER BY s.started_at_ms DESC, s.id DESC LIMIT $limit OFFSET $offset
""";
		select.Parameters.AddWithValue("$limit", limit);
		select.Parameters.AddWithValue("$offset", offset);
		var rows = ReadSummaries(select);
		using var inputs = connection.CreateCommand();
		inputs.Transaction = transaction;
		inputs.CommandText = """
SELECT c.session_id, c.channel, c.input FROM session_channels c
WHERE c.session_id IN (SELECT id FROM sessions ORDER BY started_at_ms DESC, id DESC LIMIT $limit OFFSET $offset)
""";
		inputs.Parameters.AddWithValue("$limit", limit);
		inputs.Parameters.AddWithValue("$offset", offset);
		byId = ReadInputs(inputs);
		// Rows keep the summary order, and each is copied with the inputs found for its id.
		return [.. rows.Select(row => WithInputs(row.Item, byId))];
	}

	private StoredSession GetSession(long sessionId, bool includeEvents)
	{
		using var connection = OpenConnection();
		using var transaction = connection.BeginTransaction();
		using var summarySelect = connection.CreateCommand();
		summarySelect.Transaction = transaction;
		// Uses the same column list as ListSessions, so ReadSummaries can read either query.
		summarySelect.CommandText = """
SELECT s.id, s.uid, s.started_at_ms, s.utc_offset_min,
       coalesce(s.duration_ms, (SELECT max(end_ms) FROM utterances WHERE session_id = s.id)),
       s.state, s.mode, s.title, s.owner_pid, s.owner_started_at_ms,
       (SELECT count(*) FROM speakers sp CROSS JOIN utterances u ON u.speaker_id = sp.id WHERE sp.session_id = s.id AND sp.role = 0),
       (SELECT count(*) FROM speakers sp CROSS JOIN utterances u ON u.speaker_id = sp.id WHERE sp.session_id = s.id AND sp.role = 1),
       (SELECT coalesce(sum(bytes), 0) FROM audio_files WHERE session_id = s.id)
         + (SELECT coalesce(sum(voice_bytes), 0) FROM overlap_moments WHERE session_id = s.id),
       s.ended_at_ms, s.app_version, s.recognizer_model, s.vad_model, s.fault_reason, s.import_source, s.mic_diarization
FROM sessions s WHERE s.id = $id
""";
		summarySelect.Parameters.AddWithValue("$id", sessionId);
		// SingleOrDefault yields null for a missing id and throws if more than one row came back.
		var summary = ReadSummaries(summarySelect).SingleOrDefault();
		if (summary is null)
			return null;
		using var inputSelect = connection.CreateCommand();
		inputSelect.Transaction = transaction;
		inputSelect.CommandText = "SELECT session_id, channel, input FROM session_channels WHERE session_id = $id";
		inputSelect.Parameters.AddWithValue("$id", sessionId);
		var info = WithInputs(summary.Item, ReadInputs(inputSelect));
		// The session's own start offset is passed down, so the deleted-at time and the
		// diarization and overlap times are shown in the UTC offset the session was recorded in.
		var (sessionMode, audioDeletedAt) = ReadAudioMode(connection, transaction, sessionId, summary.Item.StartedAt.Offset);
		// Diarization is read twice: once for the Loopback channel, which holds the other
		// speakers, and once for the Microphone.
		var speakerDiarization = DiarizationRows.Read(connection, transaction, sessionId, RootDirectory,
			summary.Item.StartedAt.Offset, Liveness, AudioChannelKind.Loopback);
		var micDiarization = DiarizationRows.Read(connection, transaction, sessionId, RootDirectory,
			summary.Item.StartedAt.Offset, Liveness, AudioChannelKind.Microphone);
		return new StoredSession(info, summary.EndedAt, summary.AppVersion, summary.RecognizerModelId, summary.VadModelId, summary.FaultReason, summary.ImportSource,
			[.. ReadSpeakers(connection, transaction, sessionId)], [.. ReadUtterances(connection, transaction, sessionId)],
			includeEvents ? [.. ReadEvents(connection, transaction, sessionId)] : [], [.. ReadAudio(connection, transaction, sessionId)],
			speakerDiarization, sessionMode, audioDeletedAt, OverlapRows.Read(connection, transaction, sessionId, RootDirectory, summary.Item.StartedAt.Offset, Liveness), summary.MicDiarization, micDiarization);
	}

	/// <summary>Эталон режима и отметка снятых у сессии файлов (пустые для строки, созданной до схемы 19).</summary>
	private static (SessionAudioMode? Mode, DateTimeOffset? DeletedAt) ReadAudioMode(SqliteConnection connection, SqliteTransaction transaction,
		long sessionId, TimeSpan utcOffset)
	{
		using var select = connection.CreateCommand();
		select.Transaction = transaction;
		select.CommandText = "SELECT audio_mode, audio_deleted_at_ms FROM sessions WHERE id = $id";
		select.Parameters.AddWithValue("$id", sessionId);
		using var reader = select.ExecuteReader();
		reader.Read();
		var mode = reader.IsDBNull(0) ? (SessionAudioMode?)null : StoredAudioColumns.ModeFromColumn(reader.GetString(0));
		// A NULL audio_mode gives a null mode. The deletion time is converted from Unix
		// milliseconds into the session's offset.
		var deletedAt = reader.IsDBNull(1) ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).ToOffset(utcOffset);
		return (mode, deletedAt);
	}

	/// <summary>
	/// Reads columns by position in the order both summary queries select them. utc_offset_min
	/// becomes a TimeSpan, and start and end times are moved into it; for example 180 gives +03:00.
	/// Inputs start empty here and are filled later by WithInputs.
	/// </summary>
	private List<Summary> ReadSummaries(SqliteCommand select)
	{
		var result = new List<Summary>();
		using var reader = select.ExecuteReader();
		while (reader.Read())
		{
			var offset = TimeSpan.FromMinutes(reader.GetInt64(3));
			var startedAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2)).ToOffset(offset);
			var state = StoredSessionStates.FromColumn(reader.GetString(5));
			var ownerPid = reader.IsDBNull(8) ? (int?)null : (int)reader.GetInt64(8);
			// The owner start time stays in UTC, unlike the session times.
			var ownerStartedAt = reader.IsDBNull(9) ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(9));
			// A session counts as having a live owner only while it is Recording, has a pid, and
			// Liveness reports that pid alive for that start time.
			var ownerAlive = state == StoredSessionState.Recording && ownerPid is { } pid && Liveness.IsAlive(pid, ownerStartedAt);
			var duration = reader.IsDBNull(4) ? (long?)null : reader.GetInt64(4);
			var info = new SessionListItem(reader.GetInt64(0), reader.GetString(1), startedAt,
				duration is { } millis ? TimeSpan.FromMilliseconds(millis) : null, state, ownerAlive,
				reader.GetString(6), reader.IsDBNull(7) ? null : reader.GetString(7),
				(int)reader.GetInt64(10), (int)reader.GetInt64(11), reader.GetInt64(12),
				new Dictionary<AudioChannelKind, string>());
			var endedAt = reader.IsDBNull(13) ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(13)).ToOffset(offset);
			// Any nonzero value in mic_diarization reads as true.
			var mic = reader.GetInt64(19) != 0;
			result.Add(new Summary(info, endedAt, reader.GetString(14), reader.GetString(15), reader.GetString(16),
				reader.IsDBNull(17) ? null : reader.GetString(17), reader.IsDBNull(18) ? null : reader.GetString(18), mic));
		}
		return result;
	}

	/// <summary>
	/// Groups rows by session into a channel-to-input map. A repeated channel for the same session
	/// keeps the last value read.
	/// </summary>
	private static Dictionary<long, Dictionary<AudioChannelKind, string>> ReadInputs(SqliteCommand select)
	{
		var result = new Dictionary<long, Dictionary<AudioChannelKind, string>>();
		using var reader = select.ExecuteReader();
		while (reader.Read())
		{
			var sessionId = reader.GetInt64(0);
			if (!result.TryGetValue(sessionId, out var inputs))
				result[sessionId] = inputs = [];
			inputs[(AudioChannelKind)reader.GetInt64(1)] = reader.GetString(2);
		}
		return result;
	}

	/// <summary>
	/// A session without channel rows gets an empty map rather than null. The record is copied with
	/// the new Inputs.
	/// </summary>
	private static SessionListItem WithInputs(SessionListItem item, Dictionary<long, Dictionary<AudioChannelKind, string>> byId)
		=> item with { Inputs = byId.TryGetValue(item.Id, out var inputs) ? inputs : [] };

	private static List<StoredSpeaker> ReadSpeakers(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
		=> SpeakerRows.Read(connection, transaction, sessionId);

	private static List<StoredUtterance> ReadUtterances(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
	{
		var result = new List<StoredUtterance>();
		using var select = connection.CreateCommand();
		select.Transaction = transaction;
		// Utterances that share start_ms are ordered by channel value and then by seq, so the
		// order is fixed.
		select.CommandText = "SELECT id, seq, channel, speaker_id, start_ms, end_ms, published_ms, latency_ms, text, recognized_text, edited_at_ms, speaker_source FROM utterances WHERE session_id = $id ORDER BY start_ms, channel, seq";
		select.Parameters.AddWithValue("$id", sessionId);
		using var reader = select.ExecuteReader();
		while (reader.Read())
			result.Add(MapUtterance(reader));
		return result;
	}

	/// <summary>
	/// The column positions must match the SELECT in ReadUtterances. Latency, recognized_text and
	/// edited_at may be NULL, and edited_at stays in UTC.
	/// </summary>
	private static StoredUtterance MapUtterance(SqliteDataReader reader)
	{
		var id = reader.GetInt64(0);
		var sequence = reader.GetInt64(1);
		var channel = (AudioChannelKind)reader.GetInt64(2);
		var speakerId = reader.GetInt64(3);
		var startedAt = TimeSpan.FromMilliseconds(reader.GetInt64(4));
		var finishedAt = TimeSpan.FromMilliseconds(reader.GetInt64(5));
		var recognizedAt = TimeSpan.FromMilliseconds(reader.GetInt64(6));
		var latency = reader.IsDBNull(7) ? (TimeSpan?)null : TimeSpan.FromMilliseconds(reader.GetInt64(7));
		var text = reader.GetString(8);
		var recognizedText = reader.IsDBNull(9) ? null : reader.GetString(9);
		var editedAt = reader.IsDBNull(10) ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(10));
		// speaker_source is cast straight to the enum without checking its value.
		var speakerSource = (UtteranceSpeakerSource)reader.GetInt64(11);
		return new StoredUtterance(id, sequence, channel, speakerId, startedAt, finishedAt, recognizedAt, latency, text, recognizedText, editedAt, speakerSource);
	}

	private static List<StoredEvent> ReadEvents(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
	{
		var result = new List<StoredEvent>();
		using var select = connection.CreateCommand();
		select.Transaction = transaction;
		select.CommandText = "SELECT at_ms, kind, channel, code, device, message FROM session_events WHERE session_id = $id ORDER BY at_ms, id";
		select.Parameters.AddWithValue("$id", sessionId);
		using var reader = select.ExecuteReader();
		while (reader.Read())
		{
			var kindText = reader.GetString(1);
			// An unknown kind throws InvalidDataException, which fails the whole session read
			// instead of skipping that event.
			var kind = kindText switch
			{
				"status" => StoredEventKind.Status,
				"warning" => StoredEventKind.Warning,
				"state" => StoredEventKind.State,
				_ => throw new InvalidDataException("Неизвестный вид события в базе: " + kindText),
			};
			result.Add(new StoredEvent(TimeSpan.FromMilliseconds(reader.GetInt64(0)), kind,
				reader.IsDBNull(2) ? null : (AudioChannelKind)reader.GetInt64(2), reader.GetString(3),
				reader.IsDBNull(4) ? null : reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5)));
		}
		return result;
	}

	private List<StoredAudioFile> ReadAudio(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
	{
		// Failures are read first and then attached to each file by its channel; a channel without
		// a failure gets null.
		var failures = ReadAudioFailures(connection, transaction, sessionId);
		var result = new List<StoredAudioFile>();
		using var select = connection.CreateCommand();
		select.Transaction = transaction;
		select.CommandText = "SELECT channel, path, format, bytes, duration_ms, state FROM audio_files WHERE session_id = $id ORDER BY channel";
		select.Parameters.AddWithValue("$id", sessionId);
		using var reader = select.ExecuteReader();
		while (reader.Read())
		{
			var relativePath = reader.GetString(1);
			// В базе путь хранится с прямыми слэшами, на диске он собирается разделителем текущей ОС.
			var path = Path.Combine(RootDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
			var channel = (AudioChannelKind)reader.GetInt64(0);
			result.Add(new StoredAudioFile(
				channel,
				relativePath,
				path,
				reader.GetString(2),
				reader.IsDBNull(3) ? null : reader.GetInt64(3),
				reader.IsDBNull(4) ? null : TimeSpan.FromMilliseconds(reader.GetInt64(4)),
				File.Exists(path),
				StoredAudioColumns.StateFromColumn(reader.GetString(5)),
				failures.TryGetValue(channel, out var failedAt) ? failedAt : null));
		}
		return result;
	}
}
