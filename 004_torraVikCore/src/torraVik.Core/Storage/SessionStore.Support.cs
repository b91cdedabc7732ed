using System.Data;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using torraVik.Core.Audio;
using torraVik.Core.Transcription;
using torraVik.Core.Transcription.Retranscription;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

public sealed partial class SessionStore : IAsyncDisposable
{
    private readonly partial record struct SearchRow
    {
        /// <summary>
        /// Outputs follow a fixed order (hit, session id, session start, start offset, channel,
        /// sequence, kind), so positional patterns and tuple deconstruction must list their
        /// variables in exactly this order.
        /// </summary>
        public void Deconstruct(out SearchHit Hit, out long SessionId, out long StartedAtMs, out long StartMs, out long Channel, out long Sequence, out int Kind)
        {
            Hit = this.Hit;
            SessionId = this.SessionId;
            StartedAtMs = this.StartedAtMs;
            StartMs = this.StartMs;
            Channel = this.Channel;
            Sequence = this.Sequence;
            Kind = this.Kind;
        }
    }
}

public sealed class SessionStoreException : InvalidOperationException
{
    public SessionStoreException(
        StoreErrorCode code,
        string databasePath,
        string message,
        Exception? innerException = null) : base(message, innerException)
    {
        Code = code;
        DatabasePath = databasePath;
        // The extended SQLite code is only captured when the inner exception is a SqliteException;
        // for any other inner exception, or none, it stays null.
        SqliteErrorCode = (innerException as SqliteException)?.SqliteExtendedErrorCode;
    }

    public StoreErrorCode Code { get; }

    public string DatabasePath { get; }

    public int? SqliteErrorCode { get; }
}

public sealed record SessionStoreOptions
{
    public required string RootDirectory { get; init; }

    public bool CreateIfMissing { get; init; } = true;

    public TimeSpan BusyTimeout { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan RetryInterval { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan RetryBusyTimeout { get; init; } = TimeSpan.FromSeconds(1);

    public TimeSpan CompleteTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public bool AllowMigration { get; init; } = true;

    public Action<int, int>? MigrationStarting { get; init; }
}

internal static class SpeakerRows
{
    public const string DefaultRemoteLabel = "Собеседник";

    /// <summary>
    /// Rows are ordered by channel, then by cluster with null treated as -1 so unclustered speakers
    /// sort first, then by id, which gives callers a stable order.
    /// </summary>
    public static List<StoredSpeaker> Read(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        var speakers = new List<StoredSpeaker>();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        SELECT id, channel, role, cluster, display_name FROM speakers WHERE session_id = $id ORDER BY channel, ifnull(cluster, -1), id
        """;
        command.Parameters.AddWithValue("$id", sessionId);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            speakers.Add(new StoredSpeaker(
                reader.GetInt64(0),
                (AudioChannelKind)reader.GetInt64(1),
                (SpeakerRole)reader.GetInt64(2),
                reader.IsDBNull(3) ? null : (int)reader.GetInt64(3),
                reader.IsDBNull(4) ? null : reader.GetString(4)));
        }

        return speakers;
    }

    /// <summary>
    /// The channel and role are fixed here, so every row this inserts is a loopback remote speaker
    /// with no display name; a null cluster is stored as SQL NULL.
    /// </summary>
    public static StoredSpeaker InsertRemote(SqliteConnection connection, SqliteTransaction transaction, long sessionId, int? cluster)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO speakers (session_id, channel, role, cluster) VALUES ($session, $channel, $role, $cluster) RETURNING id";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Loopback);
        command.Parameters.AddWithValue("$role", (int)SpeakerRole.Remote);
        command.Parameters.AddWithValue("$cluster", cluster.HasValue ? cluster.Value : DBNull.Value);
        // RETURNING id makes ExecuteScalar yield the new row's id as a long, which is put into the
        // returned StoredSpeaker so no re-read is needed.
        var id = (long)command.ExecuteScalar()!;
        return new StoredSpeaker(id, AudioChannelKind.Loopback, SpeakerRole.Remote, cluster, null);
    }

    public static StoredSpeaker InsertMicrophone(SqliteConnection connection, SqliteTransaction transaction, long sessionId, int? cluster)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "INSERT INTO speakers (session_id, channel, role, cluster) VALUES ($session, $channel, $role, $cluster) RETURNING id";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Microphone);
        command.Parameters.AddWithValue("$role", (int)SpeakerRole.Microphone);
        command.Parameters.AddWithValue("$cluster", cluster.HasValue ? cluster.Value : DBNull.Value);
        var id = (long)command.ExecuteScalar()!;
        return new StoredSpeaker(id, AudioChannelKind.Microphone, SpeakerRole.Microphone, cluster, null);
    }

    /// <summary>
    /// Numbers are 1-based and the search counts up from 1. Example: kept loopback speakers with
    /// clusters 0 and 2 occupy numbers 1 and 3, so with an empty taken set the result is 2.
    /// </summary>
    public static int NextFreeNumber(IReadOnlyCollection<StoredSpeaker> keptSpeakers, ISet<int> takenNumbers)
    {
        var number = 1;
        while (takenNumbers.Contains(number) || IsNumberOccupied(keptSpeakers, number))
        {
            number++;
        }

        return number;
    }

    /// <summary>
    /// Clusters are 0-based and numbers are 1-based. Number n counts as occupied when a loopback
    /// speaker has cluster n-1, or when any speaker's Label equals the default remote label
    /// followed by a space and n, compared case-insensitively.
    /// </summary>
    public static bool IsNumberOccupied(IEnumerable<StoredSpeaker> speakers, int number)
    {
        var label = $"{DefaultRemoteLabel} {number}";
        return speakers.Any(speaker =>
            (speaker.Channel == AudioChannelKind.Loopback && speaker.Cluster == number - 1)
            || string.Equals(speaker.Label, label, StringComparison.OrdinalIgnoreCase));
    }

    public static int NextFreeMicNumber(IReadOnlyCollection<StoredSpeaker> keptSpeakers, ISet<int> takenNumbers)
    {
        var number = 1;
        while (takenNumbers.Contains(number) || IsMicNumberOccupied(keptSpeakers, number))
        {
            number++;
        }

        return number;
    }

    /// <summary>
    /// The microphone version of the occupancy test uses its own label prefix and only looks at
    /// microphone-channel clusters, so remote and microphone numbering never block each other
    /// through clusters.
    /// </summary>
    public static bool IsMicNumberOccupied(IEnumerable<StoredSpeaker> speakers, int number)
    {
        var label = $"У микрофона {number}";
        return speakers.Any(speaker =>
            (speaker.Channel == AudioChannelKind.Microphone && speaker.Cluster == number - 1)
            || string.Equals(speaker.Label, label, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An existing speaker is reused only when its id, loopback channel and cluster all match; any
    /// mismatch inserts a new row and does not fail. The new cluster is the requested one when its
    /// number is free, otherwise the lowest free number minus one. Example: cluster 1 is requested
    /// but some speaker carries the default label with 2, so number 2 is occupied; if number 1 is
    /// free the row is inserted with cluster 0. A null cluster is never stored as null on this
    /// path.
    /// </summary>
    public static StoredSpeaker EnsureRemote(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<StoredSpeaker> speakers,
        long? speakerId,
        int? cluster)
    {
        if (speakerId is { } id)
        {
            var existing = speakers.Find(s => s.Id == id && s.Channel == AudioChannelKind.Loopback && s.Cluster == cluster);
            if (existing is not null)
            {
                return existing;
            }
        }

        var number = cluster is { } c && !IsNumberOccupied(speakers, c + 1) ? c + 1 : NextFreeNumber(speakers, new HashSet<int>());
        var stored = InsertRemote(connection, transaction, sessionId, number - 1);
        // Adding the row to the caller's list makes its number occupied for any later Ensure call
        // that is given the same list.
        speakers.Add(stored);
        return stored;
    }

    public static StoredSpeaker EnsureSpeaker(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<StoredSpeaker> speakers,
        long? speakerId,
        int? cluster,
        AudioChannelKind channel)
    {
        // Any channel other than Microphone, not only Loopback, takes the remote path.
        if (channel != AudioChannelKind.Microphone)
        {
            return EnsureRemote(connection, transaction, sessionId, speakers, speakerId, cluster);
        }

        return EnsureMicrophone(connection, transaction, sessionId, speakers, speakerId, cluster);
    }

    /// <summary>
    /// Mirrors EnsureRemote for the microphone channel, using the microphone role and the
    /// microphone numbering.
    /// </summary>
    public static StoredSpeaker EnsureMicrophone(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        List<StoredSpeaker> speakers,
        long? speakerId,
        int? cluster)
    {
        if (speakerId is { } id)
        {
            var existing = speakers.Find(s => s.Id == id && s.Channel == AudioChannelKind.Microphone && s.Cluster == cluster);
            if (existing is not null)
            {
                return existing;
            }
        }

        var number = cluster is { } c && !IsMicNumberOccupied(speakers, c + 1) ? c + 1 : NextFreeMicNumber(speakers, new HashSet<int>());
        var stored = InsertMicrophone(connection, transaction, sessionId, number - 1);
        speakers.Add(stored);
        return stored;
    }

    /// <summary>
    /// Picks the speaker's longest utterance on the given channel, excluding one utterance id;
    /// among equal durations the lowest seq wins.
    /// </summary>
    public static long? Representative(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        long speakerId,
        long exceptUtteranceId,
        AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        SELECT id FROM utterances
        WHERE session_id = $session AND speaker_id = $speaker AND channel = $channel AND id <> $except
        ORDER BY end_ms - start_ms DESC, seq LIMIT 1
        """;
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$speaker", speakerId);
        command.Parameters.AddWithValue("$channel", (int)channel);
        command.Parameters.AddWithValue("$except", exceptUtteranceId);
        // When no row matches, ExecuteScalar returns null, the type pattern fails, and the method
        // returns null.
        return command.ExecuteScalar() is long id ? id : null;
    }

    /// <summary>
    /// This matches only the bare default label with no number, unlike IsNumberOccupied, which
    /// checks the numbered forms.
    /// </summary>
    public static bool DefaultLabelTaken(IEnumerable<StoredSpeaker> speakers) =>
        speakers.Any(speaker => string.Equals(speaker.Label, DefaultRemoteLabel, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Removes unnamed loopback speakers of the session that no utterance references, and returns
    /// how many rows were deleted. The NOT EXISTS subquery matches on speaker id alone.
    /// </summary>
    public static int DeleteEmptyUnnamedRemote(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        DELETE FROM speakers
        WHERE session_id = $session AND channel = $channel AND display_name IS NULL
          AND NOT EXISTS (SELECT 1 FROM utterances WHERE utterances.speaker_id = speakers.id)
        """;
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Loopback);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Broader than DeleteEmptyUnnamedRemote: it covers every channel but keeps rows whose role is
    /// Me, still only when they are unnamed and unreferenced.
    /// </summary>
    public static int DeleteEmptyUnnamed(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
        DELETE FROM speakers
        WHERE session_id = $session AND role <> $meRole AND display_name IS NULL
          AND NOT EXISTS (SELECT 1 FROM utterances WHERE utterances.speaker_id = speakers.id)
        """;
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$meRole", (int)SpeakerRole.Me);
        return command.ExecuteNonQuery();
    }

    public static int CountRemoteWithUtterances(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // count(DISTINCT) skips NULL speaker_id values, so utterances with no speaker add nothing
        // to the count.
        command.CommandText = "SELECT count(DISTINCT speaker_id) FROM utterances WHERE session_id = $session AND channel = $channel";
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)AudioChannelKind.Loopback);
        // SQLite returns the count as a long; it is narrowed to int.
        return (int)(long)command.ExecuteScalar()!;
    }
}

internal sealed class StoreConnectionFactory
{
    /// <summary>
    /// 16 MiB, passed to journal_size_limit so the journal is truncated down to this size after
    /// transactions.
    /// </summary>
    private const long JournalSizeLimit = 16L * 1024 * 1024;
    private readonly string _connectionString;

    public StoreConnectionFactory(string databasePath, bool createIfMissing, TimeSpan busyTimeout)
    {
        // ForeignKeys makes the provider enable foreign-key enforcement on each connection it
        // opens; pooling lets later opens reuse connections with the same string.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = createIfMissing ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            ForeignKeys = true,
            Pooling = true,
            DefaultTimeout = TimeoutSeconds(busyTimeout)
        }.ToString();
    }

    /// <summary>
    /// Rounds up to whole seconds with a minimum of 1. Example: 1.2 s gives 2, 500 ms gives 1, and
    /// zero or a negative span gives 1.
    /// </summary>
    public static int TimeoutSeconds(TimeSpan timeout) =>
        Math.Max(1, (int)Math.Ceiling(timeout.TotalSeconds));

    public SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"PRAGMA synchronous = FULL; PRAGMA secure_delete = ON; PRAGMA journal_size_limit = {JournalSizeLimit}";
            command.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    public void ClearPool()
    {
        // The connection here only identifies the pool by its connection string; it is never
        // opened, and ClearPool drops the pooled connections for that string.
        using var connection = new SqliteConnection(_connectionString);
        SqliteConnection.ClearPool(connection);
    }
}
