/*
 * Writes one session's transcript events as rows in utterances, session_events, speakers and the
 * utterance_search index, always inside a transaction the caller supplies. A per-channel cache
 * maps each channel to its speaker id. Speaker rows created during a write are collected in a
 * separate dictionary passed by reference, and `MergeSpeakers` copies them into the cache
 * afterwards. This lets a caller discard those ids if its transaction does not commit. Utterances
 * are deduplicated on session and sequence number, and `Write` reports false for a duplicate.
 */
using Microsoft.Data.Sqlite;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Transcription;

namespace torraVik.Core.Storage;

sealed class SessionRowWriter
{
    readonly SqliteConnection _connection;
    /// <summary>
    /// Channel to speaker id cache. It is mutated by MergeSpeakers, and the dictionary comes from
    /// the constructor's caller.
    /// </summary>
    readonly Dictionary<AudioChannelKind, long> _speakers;

    public SessionRowWriter(
        SqliteConnection connection,
        long sessionId,
        Dictionary<AudioChannelKind, long> speakers)
    {
        _connection = connection;
        SessionId = sessionId;
        _speakers = speakers;
    }

    public long SessionId { get; }

    /// <summary>
    /// Adds a session_channels row and a matching speaker row with a NULL cluster, returning the
    /// new speaker id. Loopback gets the Remote role and every other channel gets Me.
    /// </summary>
    public static long InsertChannel(
        SqliteConnection connection, SqliteTransaction transaction,
        long sessionId, AudioChannelKind channel, string input,
        bool micDiarization = false)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO session_channels (session_id, channel, input) VALUES ($session, $channel, $input)
                """;
            command.Parameters.AddWithValue("$session", sessionId);
            command.Parameters.AddWithValue("$channel", (int)channel);
            command.Parameters.AddWithValue("$input", input);
            command.ExecuteNonQuery();
        }

        var role = channel == AudioChannelKind.Loopback ? SpeakerRole.Remote : SpeakerRole.Me;
        using var speaker = connection.CreateCommand();
        speaker.Transaction = transaction;
        speaker.CommandText = """
            INSERT INTO speakers (session_id, channel, role) VALUES ($session, $channel, $role) RETURNING id
            """;
        speaker.Parameters.AddWithValue("$session", sessionId);
        speaker.Parameters.AddWithValue("$channel", (int)channel);
        speaker.Parameters.AddWithValue("$role", (int)role);
        return (long)speaker.ExecuteScalar()!;
    }

    /// <summary>
    /// Returns false only when an utterance's sequence number already exists for this session.
    /// Status, warning and state events, and any unmatched event type, return true.
    /// </summary>
    public bool Write(
        TranscriptEvent transcriptEvent,
        SqliteTransaction transaction,
        ref Dictionary<AudioChannelKind, long>? created)
    {
        switch (transcriptEvent)
        {
            case UtteranceRecognized recognized:
                return InsertUtterance(recognized, transaction, ref created);
            case ChannelStatusChanged status:
                // Enum states and codes are stored as snake_case text. Reading code such as the
                // 'running' state check in session recovery depends on that form.
                InsertEvent(transaction, status.At, "status", (int)status.Channel,
                    TranscriptFormatting.SnakeCase(status.Status.State),
                    status.Status.DeviceName, status.Status.Detail);
                break;
            case PipelineWarning warning:
                // A warning without a channel is stored with a NULL channel.
                InsertEvent(transaction, warning.At, "warning", warning.Channel is { } channel ? (int)channel : null,
                    TranscriptFormatting.SnakeCase(warning.Code), null, warning.Message);
                break;
            case SessionStateChanged state:
                InsertEvent(transaction, state.At, "state", null,
                    TranscriptFormatting.SnakeCase(state.State), null, state.Reason);
                break;
        }

        return true;
    }

    /// <summary>
    /// Call this after the transaction that filled created has committed; null means no speakers
    /// were added.
    /// </summary>
    public void MergeSpeakers(Dictionary<AudioChannelKind, long>? created)
    {
        if (created is null) return;
        foreach (var (channel, id) in created) _speakers[channel] = id;
    }

    bool InsertUtterance(
        UtteranceRecognized recognized,
        SqliteTransaction transaction,
        ref Dictionary<AudioChannelKind, long>? created)
    {
        var utterance = recognized.Utterance;
        var speakerId = SpeakerFor(utterance.Channel, utterance.Role, transaction, ref created);
        long? insertedId;
        using (var command = _connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                INSERT INTO utterances (session_id, seq, channel, speaker_id, start_ms, end_ms, published_ms, latency_ms, text)
                VALUES ($session, $seq, $channel, $speaker, $start, $end, $published, $latency, $text)
                ON CONFLICT (session_id, seq) DO NOTHING
                RETURNING id
                """;
            command.Parameters.AddWithValue("$session", SessionId);
            command.Parameters.AddWithValue("$seq", utterance.Sequence);
            command.Parameters.AddWithValue("$channel", (int)utterance.Channel);
            command.Parameters.AddWithValue("$speaker", speakerId);
            command.Parameters.AddWithValue("$start", TranscriptFormatting.Milliseconds(utterance.Start));
            command.Parameters.AddWithValue("$end", TranscriptFormatting.Milliseconds(utterance.End));
            command.Parameters.AddWithValue("$published", TranscriptFormatting.Milliseconds(recognized.At));
            // A missing latency is stored as NULL rather than zero.
            command.Parameters.AddWithValue("$latency", utterance.Latency is { } latency
                ? TranscriptFormatting.Milliseconds(latency)
                : DBNull.Value);
            command.Parameters.AddWithValue("$text", utterance.Text);
            insertedId = command.ExecuteScalar() as long?;
        }

        // A duplicate leaves the search index untouched, so each utterance id gets at most one
        // index row.
        if (insertedId is not { } id) return false;
        using var search = _connection.CreateCommand();
        search.Transaction = transaction;
        // The search row reuses the utterance id as its rowid, which ties index entries to
        // utterances by id.
        search.CommandText = "INSERT INTO utterance_search (rowid, terms) VALUES ($id, $terms)";
        search.Parameters.AddWithValue("$id", id);
        search.Parameters.AddWithValue("$terms", SearchText.Normalize(utterance.Text));
        search.ExecuteNonQuery();
        return true;
    }

    void InsertEvent(SqliteTransaction transaction, TimeSpan at, string kind, int? channel, string code, string? device, string? message)
    {
        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO session_events (session_id, at_ms, kind, channel, code, device, message)
            VALUES ($session, $at, $kind, $channel, $code, $device, $message)
            """;
        command.Parameters.AddWithValue("$session", SessionId);
        command.Parameters.AddWithValue("$at", TranscriptFormatting.Milliseconds(at));
        command.Parameters.AddWithValue("$kind", kind);
        // Null channel, device and message values are converted to DBNull, because a plain null
        // would leave the parameter without a value.
        command.Parameters.AddWithValue("$channel", (object?)channel ?? DBNull.Value);
        command.Parameters.AddWithValue("$code", code);
        command.Parameters.AddWithValue("$device", device ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("$message", message ?? (object)DBNull.Value);
        command.ExecuteNonQuery();
    }

    long SpeakerFor(AudioChannelKind channel, SpeakerRole role,
        SqliteTransaction transaction, ref Dictionary<AudioChannelKind, long>? created)
    {
        // The committed cache is checked first, then ids created earlier in the current
        // uncommitted batch, so one channel gets one speaker per batch.
        if (_speakers.TryGetValue(channel, out var id) || created?.TryGetValue(channel, out id) == true) return id;

        using var command = _connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO speakers (session_id, channel, role) VALUES ($session, $channel, $role)
            ON CONFLICT (session_id, channel, ifnull(cluster, -1)) DO UPDATE SET role = role
            RETURNING id
            """;
        command.Parameters.AddWithValue("$session", SessionId);
        command.Parameters.AddWithValue("$channel", (int)channel);
        command.Parameters.AddWithValue("$role", (int)role);
        var insertedId = (long)command.ExecuteScalar()!;
        (created ??= [])[channel] = insertedId;
        return insertedId;
    }
}
