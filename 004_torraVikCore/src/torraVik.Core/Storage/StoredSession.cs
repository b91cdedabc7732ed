/*
 * Keeps the stored-session snapshot type and the SQLite helpers the storage layer relies on: label
 * constants, conversion of session state to and from its text column, translation of SQLite errors
 * into user-facing store exceptions, and rebuilding of the full-text search tables. The search
 * rebuild runs in one transaction. It clears and refills the utterance index, then the overlap
 * index, and writes the rules version marker last, so a cancelled or failed rebuild leaves no
 * partial index and no stale marker behind.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Json;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>
/// Snapshot of one session read back from the store, holding its summary, speakers, utterances,
/// events and audio files plus optional diarization and overlap state; the identifier is taken from
/// the summary rather than stored twice.
/// </summary>
public sealed record StoredSession(
    SessionListItem Summary,
    DateTimeOffset? EndedAt,
    string? AppVersion,
    string? RecognizerModelId,
    string? VadModelId,
    string? FaultReason,
    string? ImportSource,
    IReadOnlyList<StoredSpeaker> Speakers,
    IReadOnlyList<StoredUtterance> Utterances,
    IReadOnlyList<StoredEvent> Events,
    IReadOnlyList<StoredAudioFile> Audio,
    StoredDiarization? Diarization = null,
    SessionAudioMode? AudioMode = null,
    DateTimeOffset? AudioDeletedAt = null,
    StoredOverlaps? Overlaps = null,
    bool MicDiarization = false,
    StoredDiarization? MicDiarizationState = null)
{
    public long Id => Summary.Id;
    public bool MicDiarizationEnabled => MicDiarization;

    /// <summary>
    /// Only the Microphone channel selects the microphone diarization state; every other channel
    /// value falls through to the shared Diarization.
    /// </summary>
    public StoredDiarization? GetDiarization(AudioChannelKind channel) => channel switch
    {
        AudioChannelKind.Microphone => MicDiarizationState,
        _ => Diarization
    };
    /// <summary>
    /// Linear scan of both lists: if several utterances share a sequence the first wins, and null
    /// comes back when no utterance has that sequence or no speaker carries its SpeakerId.
    /// </summary>
    public StoredSpeaker? SpeakerOfSequence(long sequence)
    {
        var utterance = Utterances.FirstOrDefault(item => item.Sequence == sequence);
        return utterance is null ? null : Speakers.FirstOrDefault(speaker => speaker.Id == utterance.SpeakerId);
    }
}

/// <summary>
/// Fixed label texts plus thin forwarders to the Output labels, so Storage code keeps its old call
/// names; the three-argument For and Format both end in the same Format call.
/// </summary>
internal static class SpeakerLabels
{
    public const string Me = "Я";
    public const string Remote = "Собеседник";
    public const string RemotePrefix = "Собеседник ";
    public const string Microphone = "У микрофона";
    public const string MicrophonePrefix = "У микрофона ";
    public static string ForMicrophoneCluster(int cluster) => Output.SpeakerLabels.ForMicrophoneCluster(cluster);
    public static string For(Transcription.SpeakerRole role, int? cluster, string? displayName) => Output.SpeakerLabels.Format(role, cluster, displayName);
    public static string For(Transcription.SpeakerRole role, int? cluster = null) => Output.SpeakerLabels.For(role, cluster);
    public static string Format(Transcription.SpeakerRole role, int? cluster = null, string? displayName = null) => Output.SpeakerLabels.Format(role, cluster, displayName);
}

internal static class StoredSessionStates
{
    /// <summary>
    /// The text values must match FromColumn exactly, since rows written here are read back through
    /// it; an enum value with no text throws instead of writing an unknown state.
    /// </summary>
    public static string ToColumn(StoredSessionState state) => state switch
    {
        StoredSessionState.Recording => "recording",
        StoredSessionState.Completed => "completed",
        StoredSessionState.Faulted => "faulted",
        StoredSessionState.Interrupted => "interrupted",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Неизвестное состояние сессии.")
    };

    /// <summary>
    /// An unrecognised column value throws InvalidDataException, so a row with a foreign state
    /// fails the read rather than being mapped to a default state.
    /// </summary>
    public static StoredSessionState FromColumn(string value) => value switch
    {
        "recording" => StoredSessionState.Recording,
        "completed" => StoredSessionState.Completed,
        "faulted" => StoredSessionState.Faulted,
        "interrupted" => StoredSessionState.Interrupted,
        _ => throw new InvalidDataException("Неизвестное состояние сессии в базе: " + value)
    };
}

/// <summary>Отображение ошибок SQLite в понятные сообщения с причиной и действием для пользователя.</summary>
internal static class StoreErrors
{
    // SQLITE_IOERR_SHMOPEN: только чтение проявилось при создании общей памяти WAL-индекса.
    private const int IoErrorShmOpen = 4618;
    /// <summary>
    /// Shared by the plain read-only code and the shared-memory I/O case, so both give the same
    /// advice.
    /// </summary>
    private const string ReadOnlyAdvice = "Снимите атрибут «только чтение» или выдайте права на запись в каталог хранилища.";

    /// <summary>
    /// Returns null for codes not listed, including constraint errors other than foreign-key ones,
    /// so the caller can rethrow the original error. The guarded IOERR arm must stay above the
    /// plain IOERR arm, or the shared-memory read-only case would be reported as a general I/O
    /// error.
    /// </summary>
    public static SessionStoreException? Translate(SqliteException error, string databasePath) => error.SqliteErrorCode switch
    {
        SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED => Create(StoreErrorCode.Busy, databasePath,
            "база занята другим процессом или программой", "Повторите позже или закройте другие копии torraVik.", error),
        SQLitePCL.raw.SQLITE_READONLY => Create(StoreErrorCode.ReadOnly, databasePath, "файл или каталог хранилища только для чтения", ReadOnlyAdvice, error),
        SQLitePCL.raw.SQLITE_IOERR when error.SqliteExtendedErrorCode == IoErrorShmOpen => Create(StoreErrorCode.ReadOnly, databasePath,
            "файл или каталог хранилища только для чтения", ReadOnlyAdvice, error),
        SQLitePCL.raw.SQLITE_IOERR => Create(StoreErrorCode.IoError, databasePath,
            "ошибка ввода-вывода при работе с базой", "Проверьте диск; антивирус может блокировать файлы базы.", error),
        SQLitePCL.raw.SQLITE_CORRUPT => Create(StoreErrorCode.Corrupted, databasePath,
            "база повреждена", "Сохраните файл для разбора; чтобы начать новую базу, перенесите его и запустите снова.", error),
        SQLitePCL.raw.SQLITE_FULL => Create(StoreErrorCode.Full, databasePath, "нет места на диске", "Освободите место на диске хранилища.", error),
        SQLitePCL.raw.SQLITE_CANTOPEN => Create(StoreErrorCode.CannotOpen, databasePath,
            "не удалось открыть файл базы", "Проверьте, что каталог существует и доступен для записи, файл не занят другой программой, а путь короче 260 символов.", error),
        SQLitePCL.raw.SQLITE_NOTADB => Create(StoreErrorCode.NotADatabase, databasePath,
            "файл не является базой SQLite", "Перенесите или удалите файл и запустите снова — будет создана новая база.", error, unchanged: true),
        // Сессия могла исчезнуть между снимком и записью: очистка хранилища недопустима на активной сессии.
        SQLitePCL.raw.SQLITE_CONSTRAINT when error.SqliteExtendedErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT_FOREIGNKEY =>
            Create(StoreErrorCode.SessionNotFound, databasePath, "сессия удалена из хранилища", null, error),
        _ => null
    };

    /// <summary>Запрос пользователя — не сбой хранилища: код и сообщение уходят наружу как есть, без добавления пути к базе.</summary>
    public static SessionStoreException CreateRequest(StoreErrorCode code, string databasePath, string message)
        => new(code, databasePath, message, null);

    /// <summary>
    /// Builds the message as reason line, file line and an optional advice line; for example reason
    /// "нет места на диске" with advice gives three lines, and without advice only two.
    /// </summary>
    public static SessionStoreException Create(StoreErrorCode code, string databasePath, string reason, string? advice = null, Exception? inner = null, bool unchanged = false)
    {
        // The "not changed" note is added only to the displayed text; the exception still carries
        // the bare path.
        var file = unchanged ? databasePath + " (не изменён)." : databasePath;
        var message = $"Хранилище недоступно: {reason}.{Environment.NewLine}Файл: {file}";
        if (advice is not null) message += $"{Environment.NewLine}{advice}";
        return new SessionStoreException(code, databasePath, message, inner);
    }
}

/// <summary>
/// Keeps the search tables utterance_search and overlap_voice_search in step with the current
/// SearchText rules, with the version stored in StoreMeta under "search_text".
/// </summary>
internal static class StoreIndex
{
    /// <summary>
    /// With 1000, cancellation is checked at rows 1000, 2000 and so on; a table of 999 utterances
    /// is never checked. A throw leaves the transaction uncommitted, and disposing it rolls the
    /// whole rebuild back.
    /// </summary>
    private const int CancellationCheckEvery = 1000;

    /// <summary>
    /// Правила поиска меняются между версиями: токены, записанные ранее, перестают совпадать, а повторная запись
    /// реплики оставит их в прежнем виде — индекс перестраивается целиком, когда изменился маркер версии.
    /// </summary>
    public static bool RebuildIfRulesChanged(SqliteConnection connection, ILogger logger, CancellationToken cancellationToken)
    {
        // A cheap read outside any transaction, so a store already on the current rules opens no
        // write transaction at startup.
        if (StoreMeta.Get(connection, "search_text") == SearchText.Version) return false;
        // Проверка и перестройка в одной транзакции: отдельно читающий соединение их не видит и между ними
        // может сохранить сессию со словами, выбранными по старым правилам, — пометка стала бы ложной.
        using var transaction = connection.BeginTransaction();
        // Second check inside the transaction: another connection may have finished the rebuild
        // after the first read, and then nothing is redone.
        if (StoreMeta.Get(connection, "search_text", transaction) == SearchText.Version) { transaction.Rollback(); return false; }
        logger.LogInformation("Правила поиска изменились ({Version}): индекс перестраивается", SearchText.Version);
        var rows = Rebuild(connection, transaction, cancellationToken);
        transaction.Commit();
        logger.LogInformation("Индекс поиска перестроен: реплик {Count}", rows);
        return true;
    }

    /// <summary>
    /// Forced rebuild regardless of the marker; the returned count covers utterances only, not
    /// overlap moments.
    /// </summary>
    public static int Rebuild(SqliteConnection connection, CancellationToken cancellationToken)
    {
        using var transaction = connection.BeginTransaction();
        var rows = Rebuild(connection, transaction, cancellationToken);
        transaction.Commit();
        return rows;
    }

    private static int Rebuild(SqliteConnection connection, SqliteTransaction transaction, CancellationToken cancellationToken)
    {
        // The table is emptied first, so rows of deleted utterances cannot survive; each new row's
        // rowid is the utterance id, which links a match back to its utterance.
        Execute(connection, transaction, "DELETE FROM utterance_search");
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
            INSERT INTO utterance_search (rowid, terms) VALUES ($id, $terms)
            """;
        // Parameters are created once and only their values change per row, so one prepared insert
        // serves the whole loop.
        var id = insert.Parameters.Add("$id", SqliteType.Integer);
        var terms = insert.Parameters.Add("$terms", SqliteType.Text);

        using var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = "SELECT id, text FROM utterances ORDER BY id";
        var rows = 0;
        // The reader is scoped to this block, so it is closed before the overlap pass and the
        // marker write run on the same connection.
        using (var reader = select.ExecuteReader())
        {
            while (reader.Read())
            {
                if (++rows % CancellationCheckEvery == 0) cancellationToken.ThrowIfCancellationRequested();
                id.Value = reader.GetInt64(0);
                // Terms are stored already normalized under the current rules, which is what makes
                // the version marker meaningful.
                terms.Value = SearchText.Normalize(reader.GetString(1));
                insert.ExecuteNonQuery();
            }
        }
        // Runs in the same transaction, so both indexes and the marker commit or roll back
        // together.
        RebuildOverlapSearch(connection, transaction);
        // Отметка — здесь же, чтобы проверка при следующем запуске видела индекс уже актуальным.
        StoreMeta.Set(connection, "search_text", SearchText.Version, transaction);
        return rows;
    }

    /// <summary>
    /// Indexes only moments whose state is 'done' and whose voice_text is present; others get no
    /// search row. This pass has no cancellation check.
    /// </summary>
    private static void RebuildOverlapSearch(SqliteConnection connection, SqliteTransaction transaction)
    {
        Execute(connection, transaction, "DELETE FROM overlap_voice_search");
        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO overlap_voice_search (rowid, terms) VALUES ($id, $terms)";
        var id = insert.Parameters.Add("$id", SqliteType.Integer);
        var terms = insert.Parameters.Add("$terms", SqliteType.Text);
        using var select = connection.CreateCommand();
        select.Transaction = transaction;
        select.CommandText = "SELECT id, voice_text FROM overlap_moments WHERE state = 'done' AND voice_text IS NOT NULL ORDER BY id";
        using var reader = select.ExecuteReader();
        while (reader.Read())
        {
            id.Value = reader.GetInt64(0);
            terms.Value = SearchText.Normalize(reader.GetString(1));
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Runs a statement with no parameters inside the given transaction.
    /// </summary>
    private static void Execute(SqliteConnection connection, SqliteTransaction transaction, string sql)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
