/*
 * Manages a SQLite database of recorded sessions together with a per-session audio directory tree
 * under the root directory. Public async methods check their arguments on the caller's thread,
 * then pass synchronous work to RunAsync, which checks disposal, runs the work on the thread pool
 * and turns SqliteExceptions that StoreErrors.Translate recognizes into its own exception. Session
 * cards start from one summary SELECT, and BuildCards then adds channel inputs, speakers,
 * diarization state and the first utterance, all inside the same transaction. Check runs several
 * health checks over the database and the audio folders and collects problems instead of stopping
 * at the first one. Each operation opens its own pooled connection, and DisposeAsync clears the
 * pool once.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>База сессий: сводки для списков и деталь одной сессии.</summary>
public sealed partial class SessionStore : IAsyncDisposable
{
    /// <summary>
    /// Upper bound for SessionListQuery.Limit: a limit of 200 is accepted and 201 throws before any
    /// database work.
    /// </summary>
    private const int MaxCardsLimit = 200;

    /// <summary>Файл базы в корне каталога приложения.</summary>
    public const string DatabaseFileName = "torraVik.db";

    /// <summary>Каталог аудиофайлов сессий в корне приложения.</summary>
    public const string AudioDirectoryName = "audio";

    /// <summary>Версия схемы, прописываемая во вновь создаваемую базу. Старая база мигрирует,
    /// но только начиная с <see cref="MinMigratableSchemaVersion"/>.</summary>
    public const int SchemaVersion = 6;

    /// <summary>Версии схемы, с которых существует путь миграции; младше — приложение останавливает обработку.</summary>
    public const int MinMigratableSchemaVersion = 3;

    /// <summary>Суффикс каталога миграции рядом с исходником.</summary>
    public const string MigratingSuffix = ".migrating";

    /// <summary>Application id в PRAGMA: база torraVik отличима от любого другого SQLite-файла.</summary>
    public const int ApplicationId = 0x69617A53; // 'talvetecS'

    /// <summary>Суффикс каталога аудио сессии, удаление которой не завершено.</summary>
    private const string DeletingSuffix = ".deleting";

    public const int MaxOverlapAutoAttempts = 3;

    /// <summary>
    /// Summary row with no WHERE clause, so callers append their own filter and ordering. Duration
    /// falls back to the latest utterance end_ms when duration_ms is NULL. The two counts are
    /// utterances spoken by role-0 and role-1 speakers. The size adds audio_files bytes to overlap
    /// voice bytes, and coalesce makes a session without files report 0 instead of NULL. Columns
    /// are read by position, so ReadSummaries must change together with this list.
    /// </summary>
    private const string SummarySelect = """
        SELECT s.id, s.uid, s.started_at_ms, s.utc_offset_min,
               coalesce(s.duration_ms, (SELECT max(end_ms) FROM utterances WHERE session_id = s.id)),
               s.state, s.mode, s.title, s.owner_pid, s.owner_started_at_ms,
               (SELECT count(*) FROM speakers sp CROSS JOIN utterances u ON u.speaker_id = sp.id WHERE sp.session_id = s.id AND sp.role = 0),
               (SELECT count(*) FROM speakers sp CROSS JOIN utterances u ON u.speaker_id = sp.id WHERE sp.session_id = s.id AND sp.role = 1),
               (SELECT coalesce(sum(bytes), 0) FROM audio_files WHERE session_id = s.id)
                 + (SELECT coalesce(sum(voice_bytes), 0) FROM overlap_moments WHERE session_id = s.id),
               s.ended_at_ms, s.app_version, s.recognizer_model, s.vad_model, s.fault_reason, s.import_source, s.mic_diarization
        FROM sessions s
        """;

    private const string UtteranceColumns =
        "id, seq, channel, speaker_id, start_ms, end_ms, published_ms, latency_ms, text, recognized_text, edited_at_ms, speaker_source";

    private const int MaxSearchLimit = 500;

    private const string UndeterminedVoiceLabel = "Говорящий не определён";

    private readonly StoreConnectionFactory _connections;
    private readonly ILogger<SessionStore> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly SessionStoreOptions _options;
    private readonly Action<string, string> _moveDirectory;
    private readonly Action _afterUtteranceUpdate;
    private readonly Action _afterSpeakerNamesReset;
    private readonly Action _afterOverlapRecount;
    private readonly Action<long> _beforeOverlapResultCommit;
    private readonly EraseHooks _erase;
    /// <summary>
    /// 0 while open and 1 after DisposeAsync. It is read with Volatile and set with Interlocked, so
    /// concurrent callers agree on the state.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Private, so a store can only be obtained through OpenAsync. The last two hooks default to
    /// null.
    /// </summary>
    private SessionStore(string rootDirectory, string databasePath, StoreConnectionFactory connections,
        SessionStoreOptions options, TimeProvider timeProvider, IProcessLiveness liveness, Action<string, string> moveDirectory,
        Action afterUtteranceUpdate, Action afterSpeakerNamesReset,
        EraseHooks erase, ILoggerFactory loggerFactory, Action afterOverlapRecount = null, Action<long> beforeOverlapResultCommit = null)
    {
        _moveDirectory = moveDirectory;
        _afterUtteranceUpdate = afterUtteranceUpdate;
        _afterSpeakerNamesReset = afterSpeakerNamesReset;
        _afterOverlapRecount = afterOverlapRecount;
        _beforeOverlapResultCommit = beforeOverlapResultCommit;
        _erase = erase;
        RootDirectory = rootDirectory;
        DatabasePath = databasePath;
        _connections = connections;
        _options = options;
        TimeProvider = timeProvider;
        Liveness = liveness;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<SessionStore>();
    }

    public string RootDirectory { get; }

    public string DatabasePath { get; }

    internal TimeProvider TimeProvider { get; }

    internal IProcessLiveness Liveness { get; }

    /// <summary>
    /// Public entry point: it delegates to the internal overload with a new StoreOpenOverrides
    /// instance.
    /// </summary>
    public static Task<SessionStore> OpenAsync(SessionStoreOptions options, TimeProvider timeProvider,
        ILoggerFactory loggerFactory, CancellationToken cancellationToken) =>
        OpenAsync(options, timeProvider, loggerFactory, new StoreOpenOverrides(), cancellationToken);

    /// <summary>Открывает базу сессий в фоновом потоке.</summary>
    internal static Task<SessionStore> OpenAsync(SessionStoreOptions options, TimeProvider timeProvider,
        ILoggerFactory loggerFactory, StoreOpenOverrides overrides, CancellationToken cancellationToken)
    {
        // Arguments are checked before Task.Run, so a bad argument throws synchronously to the
        // caller instead of faulting the returned task.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(overrides);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.RootDirectory);
        // The token also goes to Task.Run, so a token that is already cancelled yields a cancelled
        // task and Open never runs.
        return Task.Run(() => Open(options, timeProvider, loggerFactory, overrides, cancellationToken), cancellationToken);
    }

    /// <summary>Сводные данные об открытой базе.</summary>
    public Task<StoreInfo> GetInfoAsync(CancellationToken cancellationToken)
    {
        // The disposal check runs on the caller's thread. Using a disposed store throws
        // immediately and does not queue any work.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return Task.Run(ReadInfo, cancellationToken);
    }

    public ValueTask DisposeAsync()
    {
        // Exchange returns the previous value, so only the first call sees 0 and clears the pool.
        // Later or concurrent calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _connections.ClearPool();
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Shared wrapper for store work that returns a value. The exception filter runs before
    /// unwinding. When Translate returns null the filter is false, and the original SqliteException
    /// propagates unchanged.
    /// </summary>
    internal Task<T> RunAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return Task.Run(() =>
        {
            try
            {
                return work();
            }
            catch (SqliteException exception) when (StoreErrors.Translate(exception, DatabasePath) is { } store)
            {
                throw store;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Same wrapper for work that returns nothing, with the same disposal check and exception
    /// translation.
    /// </summary>
    private Task RunAsync(Action work, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return Task.Run(() =>
        {
            try
            {
                work();
            }
            catch (SqliteException exception) when (StoreErrors.Translate(exception, DatabasePath) is { } store)
            {
                throw store;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Every operation opens its own connection and disposes it through using. Connections are not
    /// kept between calls.
    /// </summary>
    internal SqliteConnection OpenConnection() => _connections.Open();

    public Task<IReadOnlyList<SessionCard>> ListSessionCardsAsync(SessionListQuery query, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(query);
        // Limit must be in 1..MaxCardsLimit and Offset must be zero or more. For example, Limit 0
        // or Offset -1 throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfLessThan(query.Limit, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(query.Limit, MaxCardsLimit);
        ArgumentOutOfRangeException.ThrowIfNegative(query.Offset);
        StartedPeriod.Validate(query.StartedFrom, query.StartedBefore, nameof(query));
        SpeakerNameFilter.Validate(query.SpeakerNames, "query.SpeakerNames");
        return RunAsync<IReadOnlyList<SessionCard>>(() => ListSessionCards(query), cancellationToken);
    }

    private List<SessionCard> ListSessionCards(SessionListQuery query)
    {
        using var connection = OpenConnection();
        // The summary query and every follow-up read in BuildCards share this transaction, so a
        // card is built from one consistent snapshot.
        using var transaction = connection.BeginTransaction();
        // Empty condition parts are dropped before joining. With no period and no speaker names,
        // where is empty and no WHERE clause is added. With only a period, the SQL gets "WHERE
        // <period condition>".
        var where = string.Join(" AND ", new[]
        {
            StartedPeriod.Condition(query.StartedFrom, query.StartedBefore),
            SpeakerNameFilter.Condition(query.SpeakerNames, "s.id"),
        }.Where(part => part.Length > 0));
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Newest sessions come first. s.id DESC breaks ties between sessions with the same
        // started_at_ms, which keeps LIMIT/OFFSET pages from overlapping or skipping rows.
        command.CommandText = SummarySelect + (where.Length == 0 ? string.Empty : " WHERE " + where)
            + " ORDER BY s.started_at_ms DESC, s.id DESC LIMIT $limit OFFSET $offset";
        StartedPeriod.Bind(command, query.StartedFrom, query.StartedBefore);
        SpeakerNameFilter.Bind(command, query.SpeakerNames);
        command.Parameters.AddWithValue("$limit", query.Limit);
        command.Parameters.AddWithValue("$offset", query.Offset);
        return BuildCards(connection, transaction, ReadSummaries(command));
    }

    /// <summary>
    /// Resolves to null when no session has this id.
    /// </summary>
    public Task<SessionCard> GetSessionCardAsync(long sessionId, CancellationToken cancellationToken) =>
        RunAsync(() => GetSessionCard(sessionId), cancellationToken);

    private SessionCard GetSessionCard(long sessionId)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = SummarySelect + " WHERE s.id = $id";
        command.Parameters.AddWithValue("$id", sessionId);
        var cards = BuildCards(connection, transaction, ReadSummaries(command));
        return cards.Count == 0 ? null : cards[0];
    }

    /// <summary>
    /// Turns summary rows into cards with extra per-session data. Inputs and speakers are loaded in
    /// one query each for all rows, while diarization and the first utterance are read per row.
    /// </summary>
    private List<SessionCard> BuildCards(SqliteConnection connection, SqliteTransaction transaction, List<Summary> rows)
    {
        // The early return also keeps the IN list below from being empty.
        if (rows.Count == 0)
        {
            return [];
        }
        // Ids are long values joined by commas, for example "7,12,30", and are placed into the IN
        // lists of the two batch queries.
        var ids = string.Join(',', rows.Select(row => row.Item.Id));
        using var inputCommand = connection.CreateCommand();
        inputCommand.Transaction = transaction;
        inputCommand.CommandText =
            "SELECT session_id, channel, input FROM session_channels WHERE session_id IN (" + ids + ")";
        var inputs = ReadInputs(inputCommand);
        var speakers = ReadCardSpeakers(connection, transaction, ids);
        var cards = new List<SessionCard>(rows.Count);
        foreach (var row in rows)
        {
            var sessionId = row.Item.Id;
            // Diarization rows are read for both channels. The microphone result can be null, and
            // then the card gets a null microphone state.
            var loopback = DiarizationRows.Read(connection, transaction, sessionId, RootDirectory,
                row.Item.StartedAt.Offset, Liveness, torraVik.Core.Audio.AudioChannelKind.Loopback);
            var microphone = DiarizationRows.Read(connection, transaction, sessionId, RootDirectory,
                row.Item.StartedAt.Offset, Liveness, torraVik.Core.Audio.AudioChannelKind.Microphone);
            cards.Add(new SessionCard(
                WithInputs(row.Item, inputs),
                speakers.TryGetValue(sessionId, out var list) ? list : [],
                ReadFirstUtterance(connection, transaction, sessionId),
                loopback, row.MicDiarization, microphone?.State));
        }
        return cards;
    }

    /// <summary>
    /// Groups speakers by session for a set of card ids, each with its utterance count. Sorting by
    /// role, then cluster with NULL mapped to -1 (ahead of any cluster above -1), then id keeps the
    /// order stable inside each list.
    /// </summary>
    private static Dictionary<long, List<SessionCardSpeaker>> ReadCardSpeakers(
        SqliteConnection connection, SqliteTransaction transaction, string sessionIds)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"""
            SELECT sp.session_id, sp.id, sp.role, sp.cluster, sp.display_name,
                   (SELECT count(*) FROM utterances u WHERE u.speaker_id = sp.id)
            FROM speakers sp
            WHERE sp.session_id IN ({sessionIds})
            ORDER BY sp.session_id, sp.role, ifnull(sp.cluster, -1), sp.id
            """;
        var result = new Dictionary<long, List<SessionCardSpeaker>>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var utterances = (int)reader.GetInt64(5);
            // Speakers without utterances are skipped, so a session whose speakers all have zero
            // utterances gets no dictionary entry.
            if (utterances == 0)
            {
                continue;
            }
            var sessionId = reader.GetInt64(0);
            if (!result.TryGetValue(sessionId, out var list))
            {
                // The list is created the first time a session id is seen and reused for later
                // rows of that session.
                result[sessionId] = list = [];
            }
            list.Add(new SessionCardSpeaker(
                reader.GetInt64(1),
                (Transcription.SpeakerRole)reader.GetInt64(2),
                reader.IsDBNull(3) ? null : (int)reader.GetInt64(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                utterances));
        }
        return result;
    }

    /// <summary>
    /// Earliest utterance by start time, with channel and then seq breaking ties. Returns null when
    /// the session has no utterances.
    /// </summary>
    private static SessionCardUtterance ReadFirstUtterance(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT seq, speaker_id, start_ms, text FROM utterances WHERE session_id = $id "
            + "ORDER BY start_ms, channel, seq LIMIT 1";
        command.Parameters.AddWithValue("$id", sessionId);
        using var reader = command.ExecuteReader();
        return reader.Read()
            ? new SessionCardUtterance(reader.GetInt64(0), reader.GetInt64(1), TimeSpan.FromMilliseconds(reader.GetInt64(2)), reader.GetString(3))
            : null;
    }

    /// <summary>Проверка хранилища: целостность базы, индекс поиска, файлы аудио и остатки удалений.</summary>
    public Task<StoreCheckReport> CheckAsync(CancellationToken cancellationToken) =>
        RunAsync(() => Check(cancellationToken), cancellationToken);

    /// <summary>Перестраивает индекс поиска по репликам.</summary>
    public Task<int> ReindexAsync(CancellationToken cancellationToken) =>
        RunAsync(() =>
        {
            using var connection = OpenConnection();
            return StoreIndex.Rebuild(connection, cancellationToken);
        }, cancellationToken);

    /// <summary>
    /// Checks run in a fixed order, and each one is wrapped in Step so corruption found by one
    /// check does not stop the others. Cancellation is checked between the first steps and inside
    /// the directory scans. CheckDeleteLeftovers is not wrapped, so its SqliteException reaches
    /// RunAsync. The report is healthy only when no problem was collected.
    /// </summary>
    private StoreCheckReport Check(CancellationToken cancellationToken)
    {
        var started = TimeProvider.GetTimestamp();
        var problems = new List<StoreProblem>();
        using var connection = OpenConnection();
        Step(problems, () => CheckIntegrity(connection, problems));
        cancellationToken.ThrowIfCancellationRequested();
        Step(problems, () => CheckSearchIndex(connection, problems));
        cancellationToken.ThrowIfCancellationRequested();
        Step(problems, () => CheckAudio(connection, problems, cancellationToken));
        Step(problems, () => CheckDiarizationAudio(connection, problems, cancellationToken));
        Step(problems, () => CheckSpeakerChannels(connection, problems));
        Step(problems, () => CheckOverlapAudio(connection, problems));
        CheckDeleteLeftovers(connection, problems);
        return new StoreCheckReport(problems.Count == 0, problems, TimeProvider.GetElapsedTime(started));
    }

    /// <summary>
    /// Catches only SQLITE_CORRUPT (code 11). Every other exception propagates. Corruption errors
    /// from later steps add at most one Integrity problem, so if integrity_check already reported
    /// rows, a later read failure adds nothing.
    /// </summary>
    private static void Step(List<StoreProblem> problems, Action check)
    {
        try
        {
            check();
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 11) // SQLITE_CORRUPT
        {
            if (!problems.Any(problem => problem.Kind == StoreProblemKind.Integrity))
            {
                problems.Add(new StoreProblem(StoreProblemKind.Integrity, "ошибка чтения базы: " + exception.Message, null, null));
            }
        }
    }

    private static void CheckIntegrity(SqliteConnection connection, List<StoreProblem> problems)
    {
        using var command = connection.CreateCommand();
        // integrity_check returns the single row "ok" for a healthy database. Otherwise it returns
        // one message per problem, and each message becomes its own Integrity problem.
        command.CommandText = "PRAGMA integrity_check";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var message = reader.GetString(0);
            if (message != "ok")
            {
                problems.Add(new StoreProblem(StoreProblemKind.Integrity, message, null, null));
            }
        }
    }

    /// <summary>
    /// Compares utterances with the search index's docsize table in both directions. For example, 3
    /// missing and 0 extra gives one problem that shows both counts.
    /// </summary>
    private static void CheckSearchIndex(SqliteConnection connection, List<StoreProblem> problems)
    {
        var missing = Count(connection,
            "SELECT count(*) FROM utterances u WHERE NOT EXISTS (SELECT 1 FROM utterance_search_docsize d WHERE d.id = u.id)");
        var extra = Count(connection,
            "SELECT count(*) FROM utterance_search_docsize d WHERE NOT EXISTS (SELECT 1 FROM utterances u WHERE u.id = d.id)");
        if (missing > 0 || extra > 0)
        {
            problems.Add(new StoreProblem(StoreProblemKind.SearchIndex,
                $"индекс поиска не совпадает с репликами: без записи в индексе {missing}, лишних записей {extra}; выполните перестройку индекса",
                null, null));
        }
        // The normalization version stored under "search_text" must equal SearchText.Version. A
        // missing meta value also differs and is reported.
        if (StoreMeta.Get(connection, "search_text") != SearchText.Version)
        {
            problems.Add(new StoreProblem(StoreProblemKind.SearchIndex,
                "индекс поиска построен по другим правилам нормализации; выполните перестройку индекса", null, null));
        }
    }

    /// <summary>
    /// Two passes: rows in audio_files whose file is missing on disk, then directories under the
    /// audio folder that match no session uid.
    /// </summary>
    private void CheckAudio(SqliteConnection connection, List<StoreProblem> problems, CancellationToken cancellationToken)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT session_id, path FROM audio_files ORDER BY session_id, channel";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var relative = reader.GetString(1);
                // Stored paths are relative and use '/'. They are converted to the platform
                // separator and combined with the root.
                var path = Path.Combine(RootDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                {
                    problems.Add(new StoreProblem(StoreProblemKind.MissingAudio, "файл аудио из базы не найден на диске",
                        reader.GetInt64(0), path));
                }
            }
        }
        var audioDirectory = Path.Combine(RootDirectory, AudioDirectoryName);
        if (!Directory.Exists(audioDirectory))
        {
            // If there is no audio folder, there is nothing more to scan.
            return;
        }
        // All uids are loaded once into a set, so each directory lookup is a constant-time check.
        // The comparison is ordinal, so case matters.
        var uids = new HashSet<string>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT uid FROM sessions";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                uids.Add(reader.GetString(0));
            }
        }
        foreach (var directory in Directory.EnumerateDirectories(audioDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(directory);
            // Directories ending in .deleting are left to CheckDeleteLeftovers and are not
            // reported as orphans.
            if (!name.EndsWith(DeletingSuffix, StringComparison.Ordinal) && !uids.Contains(name))
            {
                problems.Add(new StoreProblem(StoreProblemKind.OrphanAudio, "каталог аудио без сессии в базе", null, directory));
            }
        }
    }

    /// <summary>
    /// Every session that has a diarization audio path marks its uid as referenced, whatever its
    /// state. The file has to exist only for the pending and failed states. A path that
    /// ResolveAudioPath cannot resolve (null) counts as missing.
    /// </summary>
    private void CheckDiarizationAudio(SqliteConnection connection, List<StoreProblem> problems, CancellationToken cancellationToken)
    {
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT d.session_id, s.uid, d.state, d.audio_path
                FROM session_diarization d JOIN sessions s ON s.id = d.session_id
                WHERE d.audio_path IS NOT NULL ORDER BY d.session_id
                """;
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var sessionId = reader.GetInt64(0);
                referenced.Add(reader.GetString(1));
                var state = reader.GetString(2);
                if (state is "pending" or "failed")
                {
                    var path = DiarizationRows.ResolveAudioPath(RootDirectory, reader.GetString(3));
                    if (path == null || !File.Exists(path))
                    {
                        problems.Add(new StoreProblem(StoreProblemKind.DiarizationAudio,
                            $"звук собеседников для разметки не найден: повторить нельзя, sessions diarize {sessionId} --discard-audio",
                            sessionId, path));
                    }
                }
            }
        }
        var audioDirectory = Path.Combine(RootDirectory, AudioDirectoryName);
        if (!Directory.Exists(audioDirectory))
        {
            return;
        }
        foreach (var directory in Directory.EnumerateDirectories(audioDirectory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(directory);
            // Only a remote-speech.iazd file in a directory that no diarization row references is
            // reported. Directories without that file are ignored here.
            var path = Path.Combine(directory, "remote-speech.iazd");
            if (!name.EndsWith(DeletingSuffix, StringComparison.Ordinal) && !referenced.Contains(name) && File.Exists(path))
            {
                // The uid may match no session, and then the problem carries a null session id.
                problems.Add(new StoreProblem(StoreProblemKind.DiarizationAudio,
                    "лишний звук собеседников: на файл не ссылается ни одна сессия", SessionIdByUid(connection, name), path));
            }
        }
    }

    /// <summary>
    /// Returns null when no row matches, because ExecuteScalar then yields null. A SQLite integer
    /// comes back boxed as long, so the as-cast succeeds for a found id.
    /// </summary>
    private static long? SessionIdByUid(SqliteConnection connection, string uid)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT id FROM sessions WHERE uid = $uid";
        command.Parameters.AddWithValue("$uid", uid);
        return command.ExecuteScalar() as long?;
    }

    /// <summary>
    /// First pass: every overlap moment with a voice path needs an existing file, and unresolvable
    /// paths count as missing. Second pass: files found by FindUnreferenced, with busy uids from
    /// ReadBusyUids (computed with Liveness) passed to it.
    /// </summary>
    private void CheckOverlapAudio(SqliteConnection connection, List<StoreProblem> problems)
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText =
                "SELECT session_id, voice_path FROM overlap_moments WHERE voice_path IS NOT NULL ORDER BY session_id, id";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var path = DiarizationRows.ResolveAudioPath(RootDirectory, reader.GetString(1));
                if (path == null || !File.Exists(path))
                {
                    problems.Add(new StoreProblem(StoreProblemKind.OverlapAudio, "файл второго голоса не найден",
                        reader.GetInt64(0), path));
                }
            }
        }
        var busyUids = OverlapVoiceRecovery.ReadBusyUids(connection, Liveness);
        foreach (var (uid, path) in OverlapVoiceRecovery.FindUnreferenced(connection, RootDirectory, busyUids))
        {
            problems.Add(new StoreProblem(StoreProblemKind.OverlapAudio,
                "лишний файл второго голоса: на него не ссылается ни один момент", SessionIdByUid(connection, uid), path));
        }
    }

    /// <summary>
    /// Finds utterances whose speaker row belongs to a different channel than the utterance. It
    /// adds one Integrity problem per session with the count and the lowest seq, for example 4 rows
    /// starting at seq 12.
    /// </summary>
    private static void CheckSpeakerChannels(SqliteConnection connection, List<StoreProblem> problems)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT u.session_id, count(*), min(u.seq)
            FROM utterances u JOIN speakers sp ON sp.id = u.speaker_id
            WHERE sp.channel <> u.channel GROUP BY u.session_id ORDER BY u.session_id
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            problems.Add(new StoreProblem(StoreProblemKind.Integrity,
                $"реплики у говорящего другого канала: {reader.GetInt64(1)} (первая — номер {reader.GetInt64(2)})",
                reader.GetInt64(0), null));
        }
    }

    /// <summary>
    /// Two traces of unfinished deletes: audio directories still named with the .deleting suffix,
    /// and the purge_pending meta flag set to "1".
    /// </summary>
    private void CheckDeleteLeftovers(SqliteConnection connection, List<StoreProblem> problems)
    {
        var audioDirectory = Path.Combine(RootDirectory, AudioDirectoryName);
        if (Directory.Exists(audioDirectory))
        {
            foreach (var directory in Directory.EnumerateDirectories(audioDirectory, "*" + DeletingSuffix))
            {
                problems.Add(new StoreProblem(StoreProblemKind.IncompleteDelete,
                    "остаток удаления сессии: каталог аудио не удалён", null, directory));
            }
        }
        if (StoreMeta.Get(connection, "purge_pending") == "1")
        {
            problems.Add(new StoreProblem(StoreProblemKind.IncompleteDelete,
                "очистка после удаления сессии не завершена; она повторится при следующем открытии хранилища", null, null));
        }
    }

    /// <summary>
    /// count(*) always returns exactly one row, so ExecuteScalar is non-null here, and SQLite
    /// returns it as a boxed long.
    /// </summary>
    private static long Count(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return (long)command.ExecuteScalar()!;
    }
}
