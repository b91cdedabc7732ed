/*
 * Reads one session's stored overlap data from SQLite into a StoredOverlaps record, and converts
 * the overlap enums to and from their snake_case column text. Read combines the session's single
 * session_overlaps row, which holds the list metadata, with its overlap_moments rows. Before the
 * moment rows are read, ReadMoments loads each moment's interrupter utterance seqs into a
 * dictionary keyed by moment id. The second-voice and voice-file details come from further columns
 * of the same moment row. Every query runs on the caller's connection and optional transaction, so
 * the reads join any transaction the caller has open.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Overlaps;

namespace torraVik.Core.Storage;

/// <summary>
/// Listed is true only when a session_overlaps row exists, and only then are Source and DetectedAt
/// set. Without that row the two flags are false, while Moments can still hold rows.
/// </summary>
public sealed record StoredOverlaps(
    bool Listed,
    OverlapListSource? Source,
    DateTimeOffset? DetectedAt,
    bool AutoPending,
    bool ProcessingNow,
    IReadOnlyList<StoredOverlapMoment> Moments)
{
}

internal static class OverlapRows
{
    public static string StateToColumn(OverlapMomentState state)
        => TranscriptFormatting.SnakeCase(state);

    /// <summary>
    /// Each FromColumn parser throws InvalidDataException on text it cannot parse, so one row with
    /// an unrecognised value aborts the whole Read instead of falling back to a default.
    /// </summary>
    public static OverlapMomentState StateFromColumn(string value)
        => TranscriptFormatting.TryParseSnakeCase<OverlapMomentState>(value, out var parsed)
            ? parsed
            : throw new InvalidDataException("Неизвестное состояние момента в базе: " + value);

    public static string SourceToColumn(OverlapListSource source)
        => TranscriptFormatting.SnakeCase(source);

    public static OverlapListSource SourceFromColumn(string value)
        => TranscriptFormatting.TryParseSnakeCase<OverlapListSource>(value, out var parsed)
            ? parsed
            : throw new InvalidDataException("Неизвестный источник списка моментов в базе: " + value);

    public static string FailureToColumn(OverlapFailure failure)
        => TranscriptFormatting.SnakeCase(failure);

    public static OverlapFailure FailureFromColumn(string value)
        => TranscriptFormatting.TryParseSnakeCase<OverlapFailure>(value, out var parsed)
            ? parsed
            : throw new InvalidDataException("Неизвестная причина ошибки момента в базе: " + value);

    public static string RefinedStateToColumn(OverlapRefinementState state)
        => TranscriptFormatting.SnakeCase(state);

    public static OverlapRefinementState RefinedStateFromColumn(string value)
        => TranscriptFormatting.TryParseSnakeCase<OverlapRefinementState>(value, out var parsed)
            ? parsed
            : throw new InvalidDataException("Неизвестное состояние уточнения текста в базе: " + value);

    public static StoredOverlaps? Read(
        SqliteConnection connection, SqliteTransaction? transaction, long sessionId, string? rootDirectory, TimeSpan utcOffset,
        IProcessLiveness liveness)
    {
        var listed = ReadList(connection, transaction, sessionId, utcOffset, liveness);
        var moments = ReadMoments(connection, transaction, sessionId, rootDirectory, utcOffset);
        // Null means there is neither a list row nor any moment. A session that has moments but no
        // list row yields Listed false with its moments kept.
        if (listed is null && moments.Count == 0) return null;
        return new StoredOverlaps(
            listed is not null, listed?.Source, listed?.DetectedAt, listed?.AutoPending ?? false,
            listed?.ProcessingNow ?? false, moments);
    }

    private static (OverlapListSource Source, DateTimeOffset DetectedAt, bool AutoPending, bool ProcessingNow)? ReadList(
        SqliteConnection connection, SqliteTransaction? transaction, long sessionId, TimeSpan utcOffset, IProcessLiveness liveness)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT source, detected_at_ms, auto_pending, owner_pid, owner_started_at_ms
FROM session_overlaps WHERE session_id = $id
""";
        command.Parameters.AddWithValue("$id", sessionId);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // owner_pid is read as a 64-bit integer and narrowed to int for the liveness check.
        var ownerPid = reader.IsDBNull(3) ? (int?)null : (int)reader.GetInt64(3);
        var ownerStartedAt = reader.IsDBNull(4)
            ? (DateTimeOffset?)null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4));
        // ProcessingNow is true only when an owner pid is stored and the liveness check reports
        // that process alive. The start time is passed as read, which may be null. Timestamps are
        // Unix milliseconds shifted to utcOffset; for example, 0 with offset +03:00 becomes
        // 1970-01-01 03:00 +03:00.
        return (
            SourceFromColumn(reader.GetString(0)),
            DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).ToOffset(utcOffset),
            reader.GetInt64(2) != 0,
            ownerPid is { } pid && liveness.IsAlive(pid, ownerStartedAt));
    }

    private static List<StoredOverlapMoment> ReadMoments(
        SqliteConnection connection, SqliteTransaction? transaction, long sessionId, string? rootDirectory, TimeSpan utcOffset)
    {
        // The interrupter map is fully built before the moment reader opens, so every moment can
        // look up its complete list while it is constructed.
        var interrupterRows = ReadInterrupters(connection, transaction, sessionId);
        var moments = new List<StoredOverlapMoment>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The inner join on u drops any moment whose utterance row is missing, while the LEFT
        // joins keep moments and give a null seq for absent optional utterances. Column positions
        // are fixed: 17 is au.seq, 19 mu.seq and 25 hu.seq. Inserting a column shifts every index
        // used here and in MapSecondVoice and MapVoiceFile.
        command.CommandText = """
SELECT m.id, u.seq, m.utterance_id, m.overlap_start_ms, m.overlap_ms, m.more_voices, m.orphan, m.state, m.failure,
       m.auto_attempts, m.revision, m.processed_at_ms, m.voice_text, m.voice_recognized_text, m.voice_edited_at_ms,
       m.voice_start_ms, m.voice_end_ms, au.seq, m.voice_manual_speaker, mu.seq, m.voice_path, m.voice_bytes,
       m.voice_duration_ms, m.moved_from_speaker_id, m.moved_from_cluster, hu.seq, m.same_voice_hint, m.channel,
       m.main_refined_text, m.main_refined_state, m.main_original_text
FROM overlap_moments m
JOIN utterances u ON u.id = m.utterance_id
LEFT JOIN utterances au ON au.id = m.voice_auto_speaker_utterance_id
LEFT JOIN utterances mu ON mu.id = m.voice_manual_speaker_utterance_id
LEFT JOIN utterances hu ON hu.id = m.move_hint_utterance_id
WHERE m.session_id = $id
ORDER BY m.overlap_start_ms, m.id
""";
        command.Parameters.AddWithValue("$id", sessionId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var momentId = reader.GetInt64(0);
            // A moment without voice rows gets a fresh empty interrupter list. The auto-move
            // record exists only when moved_from_speaker_id is set. A NULL refinement state maps
            // to OverlapRefinementState.None, and channel is cast straight from its stored
            // integer.
            moments.Add(new StoredOverlapMoment(
                momentId, reader.GetInt64(1), reader.GetInt64(2),
                TimeSpan.FromMilliseconds(reader.GetInt64(3)),
                TimeSpan.FromMilliseconds(reader.GetInt64(4)),
                reader.GetInt64(5) != 0,
                interrupterRows.TryGetValue(momentId, out var ids) ? ids : new List<long?>(),
                reader.GetInt64(6) != 0,
                StateFromColumn(reader.GetString(7)),
                reader.IsDBNull(8) ? null : FailureFromColumn(reader.GetString(8)),
                (int)reader.GetInt64(9), reader.GetInt64(10),
                reader.IsDBNull(11) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(11)).ToOffset(utcOffset),
                MapSecondVoice(reader, rootDirectory, utcOffset),
                reader.IsDBNull(23) ? null : new StoredAutoMove(reader.GetInt64(23), OptionalInt(reader, 24)),
                OptionalLong(reader, 25), reader.GetInt64(26) != 0,
                (AudioChannelKind)reader.GetInt64(27),
                reader.IsDBNull(28) ? null : reader.GetString(28),
                reader.IsDBNull(29) ? OverlapRefinementState.None : RefinedStateFromColumn(reader.GetString(29)),
                reader.IsDBNull(30) ? null : reader.GetString(30)));
        }
        return moments;
    }

    private static StoredSecondVoice? MapSecondVoice(SqliteDataReader reader, string? rootDirectory, TimeSpan utcOffset)
    {
        // A second voice is present if any of voice_text, voice_start_ms or voice_path is
        // non-null. Otherwise the moment carries no second voice at all.
        if (reader.IsDBNull(12) && reader.IsDBNull(15) && reader.IsDBNull(20)) return null;
        // A missing start becomes zero, and a missing end collapses to the start. For example,
        // start 1500 with no end gives an empty span from 1500 ms to 1500 ms.
        var start = reader.IsDBNull(15) ? TimeSpan.Zero : TimeSpan.FromMilliseconds(reader.GetInt64(15));
        var end = reader.IsDBNull(16) ? start : TimeSpan.FromMilliseconds(reader.GetInt64(16));
        return new StoredSecondVoice(
            reader.IsDBNull(12) ? null : reader.GetString(12),
            reader.IsDBNull(13) ? null : reader.GetString(13),
            reader.IsDBNull(14) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(14)).ToOffset(utcOffset),
            start, end, OptionalLong(reader, 17), reader.GetInt64(18) != 0, OptionalLong(reader, 19),
            MapVoiceFile(reader, rootDirectory));
    }

    private static StoredOverlapVoiceFile? MapVoiceFile(SqliteDataReader reader, string? rootDirectory)
    {
        // Returns null when no path is stored or when DiarizationRows.ResolveAudioPath yields
        // nothing for it. Otherwise the stored string is kept alongside the resolved path.
        if (reader.IsDBNull(20) || DiarizationRows.ResolveAudioPath(rootDirectory, reader.GetString(20)) is not { } path) return null;
        // File existence is checked at read time. A missing byte count defaults to 0 and a missing
        // duration to zero.
        return new StoredOverlapVoiceFile(
            reader.GetString(20), path, reader.IsDBNull(21) ? 0 : reader.GetInt64(21),
            reader.IsDBNull(22) ? TimeSpan.Zero : TimeSpan.FromMilliseconds(reader.GetInt64(22)),
            File.Exists(path));
    }

    /// <summary>
    /// Groups the voice rows by moment, in ordinal order. Because of the LEFT join, a voice whose
    /// utterance is missing adds a null and keeps its position. For example, rows (7, ordinal 1,
    /// seq 4) and (7, ordinal 2, no utterance) give 7 → [4, null].
    /// </summary>
    private static Dictionary<long, List<long?>> ReadInterrupters(
        SqliteConnection connection, SqliteTransaction? transaction, long sessionId)
    {
        var rows = new Dictionary<long, List<long?>>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT v.moment_id, u.seq
FROM overlap_moment_voices v
JOIN overlap_moments m ON m.id = v.moment_id
LEFT JOIN utterances u ON u.id = v.utterance_id
WHERE m.session_id = $id
ORDER BY v.moment_id, v.ordinal
""";
        command.Parameters.AddWithValue("$id", sessionId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var momentId = reader.GetInt64(0);
            // The list is created on the first row seen for a moment and then reused for its later
            // rows.
            if (!rows.TryGetValue(momentId, out var ids)) rows[momentId] = ids = new List<long?>();
            ids.Add(OptionalLong(reader, 1));
        }
        return rows;
    }

    /// <summary>
    /// Returns null for SQL NULL, otherwise the 64-bit value narrowed to int.
    /// </summary>
    private static int? OptionalInt(SqliteDataReader reader, int column)
        => reader.IsDBNull(column) ? null : (int)reader.GetInt64(column);

    private static long? OptionalLong(SqliteDataReader reader, int column)
        => reader.IsDBNull(column) ? null : reader.GetInt64(column);
}
