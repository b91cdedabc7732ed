using System;
using System.IO;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Transcription;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Reads and writes the per-channel rows of <c>session_diarization</c>: one row per audio
/// channel (remote loopback, channel 1; local microphone, channel 0).
/// </summary>
internal static class DiarizationRows
{
    /// <summary>
    /// The fixed name of the remote (loopback) diarization audio file.
    /// </summary>
    public const string AudioFileName = "remote-speech.iazd";

    /// <summary>
    /// The fixed name of the local microphone diarization audio file, distinct from the
    /// remote one.
    /// </summary>
    public const string AudioMicFileName = "mic-speech.iazd";

    /// <summary>
    /// The fixed diarization audio file name for <paramref name="channel"/>.
    /// </summary>
    public static string AudioFileNameFor(AudioChannelKind channel) =>
        channel == AudioChannelKind.Microphone ? AudioMicFileName : AudioFileName;

    /// <summary>
    /// The code the diarization audio failure warning carries in the events' <c>code</c> column.
    /// </summary>
    public static readonly string AudioFailedEventCode = TranscriptFormatting.SnakeCase(PipelineWarningCode.DiarizationAudioFailed);

    /// <summary>
    /// These tokens must match StateFromColumn exactly, because reading an unknown token throws.
    /// </summary>
    public static string ToColumn(DiarizationState state) => state switch
    {
        DiarizationState.Pending => "pending",
        DiarizationState.Running => "running",
        DiarizationState.Completed => "completed",
        DiarizationState.Failed => "failed",
        DiarizationState.Skipped => "skipped",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Неизвестное состояние разметки."),
    };

    /// <summary>
    /// An unknown state is corruption, not a default.
    /// </summary>
    public static DiarizationState StateFromColumn(string value) => value switch
    {
        "pending" => DiarizationState.Pending,
        "running" => DiarizationState.Running,
        "completed" => DiarizationState.Completed,
        "failed" => DiarizationState.Failed,
        "skipped" => DiarizationState.Skipped,
        _ => throw new InvalidDataException("Неизвестное состояние разметки в базе: " + value),
    };

    /// <summary>
    /// None is stored as NULL, and ReasonFromColumn maps NULL back to None, so the pair
    /// round-trips.
    /// </summary>
    public static object ReasonToColumn(DiarizationReason reason) =>
        reason == DiarizationReason.None ? DBNull.Value : TranscriptFormatting.SnakeCase(reason);

    /// <summary>
    /// An unknown token falls back to <see cref="DiarizationReason.EngineError"/> rather than
    /// failing the read.
    /// </summary>
    public static DiarizationReason ReasonFromColumn(string? value) =>
        value is null ? DiarizationReason.None
            : TranscriptFormatting.TryParseSnakeCase<DiarizationReason>(value, out DiarizationReason reason) ? reason
            : DiarizationReason.EngineError;

    /// <summary>
    /// The relative (forward-slash) path of a channel's diarization audio file as stored in
    /// <c>session_diarization.audio_path</c>, always under the session's audio folder.
    /// </summary>
    public static string RelativeAudioPath(string uid, AudioChannelKind channel = AudioChannelKind.Loopback) =>
        AudioFileScanner.RelativeDirectory(uid) + "/" + AudioFileNameFor(channel);

    /// <summary>
    /// This is built with platform separators, unlike RelativeAudioPath, which always uses forward
    /// slashes.
    /// </summary>
    public static string FullAudioPath(string rootDirectory, string uid, AudioChannelKind channel = AudioChannelKind.Loopback) =>
        Path.Combine(rootDirectory, "audio", uid, AudioFileNameFor(channel));

    /// <summary>
    /// The full path of a stored relative audio path, or null when it escapes the audio folder.
    /// </summary>
    public static string? ResolveAudioPath(string rootDirectory, string relative)
    {
        // The trailing separator keeps a sibling such as "audio2" from passing the prefix test.
        // GetFullPath collapses any ".." segments first, so "audio/../x" resolves outside and is
        // rejected.
        string prefix = Path.GetFullPath(Path.Combine(rootDirectory, "audio")) + Path.DirectorySeparatorChar;
        // Stored paths use forward slashes and are relative to the root directory, not to the
        // audio folder, so they are converted to the platform separator before resolving.
        string full = Path.GetFullPath(Path.Combine(rootDirectory, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Null here makes Read report no audio bytes, rather than touching a file outside the
        // audio folder.
        return full.StartsWith(prefix, StringComparison.Ordinal) ? full : null;
    }

    /// <summary>
    /// Stages the one or two diarization rows for a session recorded in <paramref name="mode"/>:
    /// the loopback (remote) row always, and the microphone (local) row only when
    /// <paramref name="micDiarization"/> is recording local speech — so sessions without it
    /// keep a single-channel table.
    /// </summary>
    public static void InsertForNewSession(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, string uid, DiarizationMode mode,
        bool micDiarization = false)
    {
        // A loopback row the mode gives neither a pending record (the recorder picks it up) nor
        // a skip gets none: a session recorded with diarization off stays exactly as before
        // the feature existed, with no user-visible state.
        (DiarizationState State, DiarizationReason Reason, bool Audio)? remote = mode switch
        {
            DiarizationMode.None => null,
            DiarizationMode.Capture => (DiarizationState.Pending, DiarizationReason.None, true),
            DiarizationMode.Disabled => (DiarizationState.Skipped, DiarizationReason.Disabled, false),
            DiarizationMode.ModelsUnavailable => (DiarizationState.Skipped, DiarizationReason.ModelsUnavailable, false),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Неизвестный режим разметки."),
        };
        // This matches only a non-null tuple, so mode None writes no loopback row at all.
        if (remote is var (state, reason, audio))
        {
            using var command = connection.CreateCommand();
            // Microsoft.Data.Sqlite requires commands on a connection with an open transaction to
            // carry that transaction.
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO session_diarization (session_id, channel, state, reason, audio_path) VALUES ($session, $channel, $state, $reason, $path)";
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Loopback);
            command.Parameters.AddWithValue("$state", ToColumn(state));
            command.Parameters.AddWithValue("$reason", ReasonToColumn(reason));
            // Only Capture stores a path. Skipped rows have none, so RefreshAudio never touches
            // them.
            command.Parameters.AddWithValue("$path", audio ? RelativeAudioPath(uid, AudioChannelKind.Loopback) : DBNull.Value);
            command.ExecuteNonQuery();
        }

        // The microphone row does not depend on mode. It is inserted as pending with an audio path
        // even when the loopback row is skipped or absent.
        if (micDiarization)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                "INSERT INTO session_diarization (session_id, channel, state, reason, audio_path) VALUES ($session, $channel, $state, $reason, $path)";
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
            command.Parameters.AddWithValue("$state", ToColumn(DiarizationState.Pending));
            command.Parameters.AddWithValue("$reason", DBNull.Value);
            command.Parameters.AddWithValue("$path", RelativeAudioPath(uid, AudioChannelKind.Microphone));
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Records the channel's audio file size (or, when <paramref name="fileBytes"/> is null,
    /// clears the row's audio path and size).
    /// </summary>
    public static void RefreshAudio(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, long? fileBytes,
        AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // Both statements require a non-null audio_path. A row whose path was cleared, or that
        // never had one, never gains a size again. A missing row just updates nothing.
        command.CommandText = fileBytes is null
            ? "UPDATE session_diarization SET audio_path = NULL, audio_bytes = NULL WHERE session_id = $session AND channel = $channel AND audio_path IS NOT NULL"
            : "UPDATE session_diarization SET audio_bytes = $bytes WHERE session_id = $session AND channel = $channel AND audio_path IS NOT NULL";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)channel);
        // $bytes is bound only for the statement that uses it.
        if (fileBytes is not null)
        {
            command.Parameters.AddWithValue("$bytes", fileBytes.Value);
        }

        command.ExecuteNonQuery();
    }

    /// <summary>
    /// <paramref name="path"/>'s size, or null when it cannot be read — a vanished file just
    /// stops advertising audio the same way an absent one doesn't.
    /// </summary>
    public static long? FileBytes(string path)
    {
        try
        {
            // A file that vanishes between Exists and Length raises FileNotFoundException, an
            // IOException, which also yields null.
            return File.Exists(path) ? new FileInfo(path).Length : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static StoredDiarization? Read(
        SqliteConnection connection, SqliteTransaction transaction, long sessionId, string rootDirectory,
        TimeSpan utcOffset, IProcessLiveness liveness, AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // The column order is fixed: every reader index below depends on it. The failure-warning
        // subquery is filtered by session only, not by channel, so both channel rows report the
        // same earliest failure position.
        command.CommandText =
            @"SELECT state, reason, threshold, requested_speakers, speakers, assigned, unassigned, input_ms, processing_ms,
       completed_at_ms, segmentation_model, embedding_model, audio_path, owner_pid, owner_started_at_ms,
       (SELECT min(at_ms) FROM session_events WHERE session_id = $id AND kind = 'warning' AND code = $failed),
       source, prior_state, prior_reason
FROM session_diarization WHERE session_id = $id AND channel = $channel";
        command.Parameters.AddWithValue("$id", sessionId);
        command.Parameters.AddWithValue("$channel", (int)channel);
        command.Parameters.AddWithValue("$failed", AudioFailedEventCode);
        using SqliteDataReader reader = command.ExecuteReader();
        // No row for this channel, for example a session recorded with mode None or without
        // microphone diarization.
        if (!reader.Read())
        {
            return null;
        }

        DiarizationState state = StateFromColumn(reader.GetString(0));
        // Owner start time stays at UTC offset zero for the liveness check; only completed_at is
        // shifted to the caller's offset.
        int? ownerPid = reader.IsDBNull(13) ? null : (int)reader.GetInt64(13);
        DateTimeOffset? ownerStartedAt = reader.IsDBNull(14)
            ? null
            : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(14));
        string? audioPath = reader.IsDBNull(12) ? null : ResolveAudioPath(rootDirectory, reader.GetString(12));
        // The size comes from the file on disk at read time; the stored audio_bytes column is not
        // read here.
        long? audioBytes = audioPath is null ? null : FileBytes(audioPath);
        DiarizationState storedState = state;
        DiarizationReason storedReason = ReasonFromColumn(reader.IsDBNull(1) ? null : reader.GetString(1));
        float? storedThreshold = reader.IsDBNull(2) ? null : (float)reader.GetDouble(2);
        int? storedSpeakers = OptionalInt(reader, 3);
        int? storedLabels = OptionalInt(reader, 4);
        int? storedAssigned = OptionalInt(reader, 5);
        int? storedUnassigned = OptionalInt(reader, 6);
        TimeSpan? storedInput = OptionalMilliseconds(reader, 7);
        TimeSpan? storedProcessing = OptionalMilliseconds(reader, 8);
        DateTimeOffset? storedCompletedAt = reader.IsDBNull(9)
            ? null
            : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(9)).ToOffset(utcOffset);
        string? storedSegmentationModel = reader.IsDBNull(10) ? null : reader.GetString(10);
        string? storedEmbeddingModel = reader.IsDBNull(11) ? null : reader.GetString(11);
        long? storedAudioBytes = audioBytes;
        TimeSpan? failedPosition = OptionalMilliseconds(reader, 15);
        // Only a Running row can have a live owner; any other state reports false whatever
        // owner_pid holds.
        bool ownerAlive = state == DiarizationState.Running
            && ownerPid is not null
            && liveness.IsAlive(ownerPid.Value, ownerStartedAt);
        DiarizationSource? storedSource = reader.IsDBNull(16) ? null : SourceFromColumn(reader.GetString(16));
        DiarizationState? storedPriorState = reader.IsDBNull(17) ? null : StateFromColumn(reader.GetString(17));
        DiarizationReason? storedPriorReason = reader.IsDBNull(18) ? null : ReasonFromColumn(reader.GetString(18));
        return new StoredDiarization(storedState, storedReason, storedThreshold, storedSpeakers, storedLabels, storedAssigned, storedUnassigned, storedInput, storedProcessing, storedCompletedAt, storedSegmentationModel, storedEmbeddingModel, storedAudioBytes, failedPosition, ownerAlive, storedSource, storedPriorState, storedPriorReason, channel);
    }

    /// <summary>
    /// These tokens must match SourceFromColumn, which throws on anything else.
    /// </summary>
    public static string SourceToColumn(DiarizationSource source) => source switch
    {
        DiarizationSource.WorkingAudio => "working",
        DiarizationSource.StoredAudio => "stored",
        _ => throw new ArgumentOutOfRangeException(nameof(source), source, "Неизвестный источник разметки."),
    };

    /// <summary>
    /// An unknown token is corruption, not a default.
    /// </summary>
    public static DiarizationSource SourceFromColumn(string value) => value switch
    {
        "working" => DiarizationSource.WorkingAudio,
        "stored" => DiarizationSource.StoredAudio,
        _ => throw new InvalidDataException("Неизвестный источник разметки в базе: " + value),
    };

    /// <summary>
    /// SQLite integers are read as 64-bit and narrowed to int.
    /// </summary>
    private static int? OptionalInt(SqliteDataReader reader, int column) =>
        reader.IsDBNull(column) ? null : (int)reader.GetInt64(column);

    /// <summary>
    /// A stored 1500 becomes a span of 1.5 seconds.
    /// </summary>
    private static TimeSpan? OptionalMilliseconds(SqliteDataReader reader, int column) =>
        reader.IsDBNull(column) ? null : TimeSpan.FromMilliseconds(reader.GetInt64(column));
}

/// <summary>
/// A diarization state change for one channel's row.
/// </summary>
public sealed record DiarizationStateUpdate(
    DiarizationState State,
    int? SpeakerCount = null,
    int? SpeakerCountHint = null,
    string? AudioPath = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? CompletedAt = null,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    AudioChannelKind Channel = AudioChannelKind.Loopback);

/// <summary>
/// The speaker now assigned as the recording owner and, when another one held it before,
/// that previous speaker (null otherwise).
/// </summary>
public sealed record AssignMeResult(StoredSpeaker MeSpeaker, StoredSpeaker? PreviousMeSpeaker);
