/*
 * Creates the SQLite store file when it is empty and checks it when it is not. The SQL script is
 * embedded in the assembly and loaded once on first use. For an empty file, CreateIfEmpty runs
 * that whole script inside one immediate transaction and then writes application_id, three meta
 * entries and user_version. For a non-empty file, ReadFileState reads three numbers together:
 * application_id, user_version and the row count of sqlite_schema. ValidateExisting then accepts
 * the file or raises a StoreErrors error. OverlapsScript is the tail of the same script, starting
 * at a marker line, and larger schema pieces are also held here as string constants.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Reflection;

namespace torraVik.Core.Storage;

/// <summary>
/// Схема хранилища на SQLite: цельный DDL-файл и молчаливое создание пустой базы.
/// Миграции не предусмотрены до выхода первой версии в постоянное хранение — пока разработка, рабочее
/// хранилище можно удалить и создать заново: несовпадение схемы ведёт к остановке с понятным сообщением,
/// а не к пересборке базы.
/// </summary>
internal static class StoreSchema
{
    /// <summary> Текущая версия схемы, записывается в user_version создаваемой пустой базы. </summary>
    public const int CurrentSchemaVersion = 6;

    /// <summary>
    /// LoadScript matches on this suffix because manifest resource names usually start with a
    /// namespace-based prefix. Exactly one resource name may end with it; none or two make Single
    /// throw.
    /// </summary>
    private const string ScriptResourceSuffix = ".StoreSchema.sql";
    /// <summary>
    /// OverlapsScript runs from the first occurrence of this marker to the end of the script, so
    /// any SQL placed after the marker in the file also becomes part of it. The marker text is
    /// included, and since it is a SQL comment it is harmless when executed.
    /// </summary>
    private const string OverlapsMarker = "-- @@OVERLAPS@@";

    /// <summary>
    /// Read once per process, on the first access by either CreateIfEmpty or OverlapsPart. With the
    /// default Lazy mode the factory runs under a lock and any exception it throws is cached, so a
    /// missing resource fails every later access the same way.
    /// </summary>
    private static readonly Lazy<string> Script = new(LoadScript);

    /// <summary> Часть схемы 4: таблицы и триггер перекрытий. </summary>
    private static readonly Lazy<string> OverlapsPart = new(() =>
    {
        var source = Script.Value;
        // Ordinal search matches the marker character for character, without culture rules, and
        // only the first occurrence counts.
        var start = source.IndexOf(OverlapsMarker, StringComparison.Ordinal);
        // The range slice keeps the marker. For example, a marker at index 1200 of a
        // 5000-character script yields the last 3800 characters, marker included. A missing marker
        // raises InvalidDataException, which the Lazy caches, so every later read of
        // OverlapsScript throws as well.
        return start >= 0
            ? source[start..]
            : throw new InvalidDataException("В StoreSchema.sql нет части схемы 4.");
    });

    /// <summary> Часть схемы 4: таблицы и триггер перекрытий. </summary>
    public static string OverlapsScript => OverlapsPart.Value;

    /// <summary> Часть схемы 4: таблицы перекрытий, голосов моментов, поиска и триггер удаления. </summary>
    public const string OverlapsV4Script = """
        CREATE TABLE session_overlaps (
          session_id          INTEGER PRIMARY KEY REFERENCES sessions (id) ON DELETE CASCADE,
          source              TEXT    NOT NULL CHECK (source IN ('diarization', 'scan')),
          detected_at_ms      INTEGER NOT NULL,
          auto_pending        INTEGER NOT NULL DEFAULT 0 CHECK (auto_pending IN (0, 1)),
          owner_pid           INTEGER,
          owner_started_at_ms INTEGER,
          separation_model    TEXT
        ) STRICT;

        CREATE TABLE overlap_moments (
          id                                INTEGER PRIMARY KEY,
          session_id                        INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
          utterance_id                      INTEGER NOT NULL UNIQUE REFERENCES utterances (id) ON DELETE CASCADE,
          overlap_start_ms                  INTEGER NOT NULL CHECK (overlap_start_ms >= 0),
          overlap_ms                        INTEGER NOT NULL CHECK (overlap_ms > 0),
          more_voices                       INTEGER NOT NULL CHECK (more_voices IN (0, 1)),
          orphan                            INTEGER NOT NULL DEFAULT 0 CHECK (orphan IN (0, 1)),
          state                             TEXT    NOT NULL CHECK (state IN ('new', 'done', 'unintelligible', 'no_second_voice',
                                                                              'skipped', 'rejected', 'failed')),
          failure                           TEXT,
          auto_attempts                     INTEGER NOT NULL DEFAULT 0 CHECK (auto_attempts >= 0),
          revision                          INTEGER NOT NULL DEFAULT 0 CHECK (revision >= 0),
          processed_at_ms                   INTEGER,
          voice_text                        TEXT    CHECK (voice_text IS NULL OR length(voice_text) > 0),
          voice_recognized_text             TEXT,
          voice_edited_at_ms                INTEGER,
          voice_start_ms                    INTEGER CHECK (voice_start_ms >= 0),
          voice_end_ms                      INTEGER CHECK (voice_end_ms >= voice_start_ms),
          voice_auto_speaker_utterance_id   INTEGER REFERENCES utterances (id) ON DELETE SET NULL,
          voice_manual_speaker              INTEGER NOT NULL DEFAULT 0 CHECK (voice_manual_speaker IN (0, 1)),
          voice_manual_speaker_utterance_id INTEGER REFERENCES utterances (id) ON DELETE SET NULL,
          voice_path                        TEXT,
          voice_bytes                       INTEGER CHECK (voice_bytes >= 0),
          voice_duration_ms                 INTEGER CHECK (voice_duration_ms >= 0),
          voice_generation                  INTEGER NOT NULL DEFAULT 0 CHECK (voice_generation >= 0),
          moved_from_speaker_id             INTEGER,
          moved_from_cluster                INTEGER CHECK (moved_from_cluster >= 0),
          move_hint_utterance_id            INTEGER REFERENCES utterances (id) ON DELETE SET NULL,
          same_voice_hint                   INTEGER NOT NULL DEFAULT 0 CHECK (same_voice_hint IN (0, 1))
        ) STRICT;
        CREATE INDEX ix_overlap_moments_session ON overlap_moments (session_id, overlap_start_ms);
        CREATE INDEX ix_overlap_moments_auto_speaker ON overlap_moments (voice_auto_speaker_utterance_id)
          WHERE voice_auto_speaker_utterance_id IS NOT NULL;
        CREATE INDEX ix_overlap_moments_manual_speaker ON overlap_moments (voice_manual_speaker_utterance_id)
          WHERE voice_manual_speaker_utterance_id IS NOT NULL;
        CREATE INDEX ix_overlap_moments_hint ON overlap_moments (move_hint_utterance_id) WHERE move_hint_utterance_id IS NOT NULL;

        CREATE TABLE overlap_moment_voices (
          moment_id    INTEGER NOT NULL REFERENCES overlap_moments (id) ON DELETE CASCADE,
          ordinal      INTEGER NOT NULL CHECK (ordinal >= 0),
          utterance_id INTEGER REFERENCES utterances (id) ON DELETE SET NULL,
          PRIMARY KEY (moment_id, ordinal)
        ) STRICT, WITHOUT ROWID;
        CREATE INDEX ix_overlap_moment_voices_utterance ON overlap_moment_voices (utterance_id) WHERE utterance_id IS NOT NULL;

        CREATE VIRTUAL TABLE overlap_voice_search USING fts5 (
          terms,
          content = '',
          contentless_delete = 1,
          tokenize = 'unicode61 remove_diacritics 0'
        );

        CREATE TRIGGER overlap_moments_after_delete AFTER DELETE ON overlap_moments
        BEGIN
          DELETE FROM overlap_voice_search WHERE rowid = old.id;
        END;
        """;

    /// <summary> Часть схемы 5: мик-дорожка и микшированная диаризация. </summary>
    public const string MicDiarizationV5Script = """
        -- 2. Расширение speakers.role до (0=Me, 1=Remote, 2=Microphone) и частичный индекс единственности Me
        CREATE TABLE speakers_v5 (
          id           INTEGER PRIMARY KEY,
          session_id   INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
          channel      INTEGER NOT NULL CHECK (channel IN (0, 1)),
          role         INTEGER NOT NULL CHECK (role IN (0, 1, 2)),
          cluster      INTEGER CHECK (cluster >= 0),
          display_name TEXT
        ) STRICT;

        INSERT INTO speakers_v5 (id, session_id, channel, role, cluster, display_name)
        SELECT id, session_id, channel, role, cluster, display_name
        FROM speakers;

        DROP TABLE speakers;
        ALTER TABLE speakers_v5 RENAME TO speakers;

        CREATE UNIQUE INDEX ux_speakers_key ON speakers (session_id, channel, ifnull(cluster, -1));
        CREATE UNIQUE INDEX ux_speakers_me_per_session ON speakers (session_id) WHERE role = 0;
        CREATE INDEX ix_speakers_session ON speakers (session_id);

        -- 3. Перевод session_diarization на составной ключ (session_id, channel)
        CREATE TABLE session_diarization_v5 (
          session_id          INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
          channel             INTEGER NOT NULL DEFAULT 1 CHECK (channel IN (0, 1)),
          state               TEXT    NOT NULL CHECK (state IN ('pending', 'running', 'completed', 'failed', 'skipped')),
          reason              TEXT,
          audio_path          TEXT,
          audio_bytes         INTEGER CHECK (audio_bytes >= 0),
          threshold           REAL    CHECK (threshold > 0),
          requested_speakers  INTEGER CHECK (requested_speakers >= 1),
          speakers            INTEGER CHECK (speakers >= 0),
          assigned            INTEGER CHECK (assigned >= 0),
          unassigned          INTEGER CHECK (unassigned >= 0),
          input_ms            INTEGER CHECK (input_ms >= 0),
          processing_ms       INTEGER CHECK (processing_ms >= 0),
          segmentation_model  TEXT,
          embedding_model     TEXT,
          started_at_ms       INTEGER,
          completed_at_ms     INTEGER,
          owner_pid           INTEGER,
          owner_started_at_ms INTEGER,
          source              TEXT    CHECK (source IN ('working', 'stored')),
          prior_state         TEXT    CHECK (prior_state IN ('pending', 'completed', 'failed', 'skipped')),
          prior_reason        TEXT,
          PRIMARY KEY (session_id, channel)
        ) STRICT;

        INSERT INTO session_diarization_v5 (
          session_id, channel, state, reason, audio_path, audio_bytes, threshold,
          requested_speakers, speakers, assigned, unassigned, input_ms, processing_ms,
          segmentation_model, embedding_model, started_at_ms, completed_at_ms,
          owner_pid, owner_started_at_ms, source, prior_state, prior_reason
        )
        SELECT
          session_id, 1, state, reason, audio_path, audio_bytes, threshold,
          requested_speakers, speakers, assigned, unassigned, input_ms, processing_ms,
          segmentation_model, embedding_model, started_at_ms, completed_at_ms,
          owner_pid, owner_started_at_ms, source, prior_state, prior_reason
        FROM session_diarization;

        DROP TABLE session_diarization;
        ALTER TABLE session_diarization_v5 RENAME TO session_diarization;

        CREATE INDEX ix_session_diarization_open ON session_diarization (state) WHERE state IN ('pending', 'running', 'failed');

        -- 4. Перевод overlap_moments на схему v5 (добавление channel)
        CREATE TABLE overlap_moments_v5 (
          id                                INTEGER PRIMARY KEY,
          session_id                        INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
          utterance_id                      INTEGER NOT NULL UNIQUE REFERENCES utterances (id) ON DELETE CASCADE,
          channel                           INTEGER NOT NULL DEFAULT 1 CHECK (channel IN (0, 1)),
          overlap_start_ms                  INTEGER NOT NULL CHECK (overlap_start_ms >= 0),
          overlap_ms                        INTEGER NOT NULL CHECK (overlap_ms > 0),
          more_voices                       INTEGER NOT NULL CHECK (more_voices IN (0, 1)),
          orphan                            INTEGER NOT NULL DEFAULT 0 CHECK (orphan IN (0, 1)),
          state                             TEXT    NOT NULL CHECK (state IN ('new', 'done', 'unintelligible', 'no_second_voice',
                                                                              'skipped', 'rejected', 'failed')),
          failure                           TEXT,
          auto_attempts                     INTEGER NOT NULL DEFAULT 0 CHECK (auto_attempts >= 0),
          revision                          INTEGER NOT NULL DEFAULT 0 CHECK (revision >= 0),
          processed_at_ms                   INTEGER,
          voice_text                        TEXT    CHECK (voice_text IS NULL OR length(voice_text) > 0),
          voice_recognized_text             TEXT,
          voice_edited_at_ms                INTEGER,
          voice_start_ms                    INTEGER CHECK (voice_start_ms >= 0),
          voice_end_ms                      INTEGER CHECK (voice_end_ms >= voice_start_ms),
          voice_auto_speaker_utterance_id   INTEGER REFERENCES utterances (id) ON DELETE SET NULL,
          voice_manual_speaker              INTEGER NOT NULL DEFAULT 0 CHECK (voice_manual_speaker IN (0, 1)),
          voice_manual_speaker_utterance_id INTEGER REFERENCES utterances (id) ON DELETE SET NULL,
          voice_path                        TEXT,
          voice_bytes                       INTEGER CHECK (voice_bytes >= 0),
          voice_duration_ms                 INTEGER CHECK (voice_duration_ms >= 0),
          voice_generation                  INTEGER NOT NULL DEFAULT 0 CHECK (voice_generation >= 0),
          moved_from_speaker_id             INTEGER,
          moved_from_cluster                INTEGER CHECK (moved_from_cluster >= 0),
          move_hint_utterance_id            INTEGER REFERENCES utterances (id) ON DELETE SET NULL,
          same_voice_hint                   INTEGER NOT NULL DEFAULT 0 CHECK (same_voice_hint IN (0, 1))
        ) STRICT;

        INSERT INTO overlap_moments_v5 (
          id, session_id, utterance_id, channel, overlap_start_ms, overlap_ms, more_voices, orphan, state, failure,
          auto_attempts, revision, processed_at_ms, voice_text, voice_recognized_text, voice_edited_at_ms, voice_start_ms,
          voice_end_ms, voice_auto_speaker_utterance_id, voice_manual_speaker, voice_manual_speaker_utterance_id, voice_path,
          voice_bytes, voice_duration_ms, voice_generation, moved_from_speaker_id, moved_from_cluster,
          move_hint_utterance_id, same_voice_hint
        )
        SELECT
          id, session_id, utterance_id,
          COALESCE((SELECT u.channel FROM utterances u WHERE u.id = overlap_moments.utterance_id), 1),
          overlap_start_ms, overlap_ms, more_voices, orphan, state, failure,
          auto_attempts, revision, processed_at_ms, voice_text, voice_recognized_text, voice_edited_at_ms, voice_start_ms,
          voice_end_ms, voice_auto_speaker_utterance_id, voice_manual_speaker, voice_manual_speaker_utterance_id, voice_path,
          voice_bytes, voice_duration_ms, voice_generation, moved_from_speaker_id, moved_from_cluster,
          move_hint_utterance_id, same_voice_hint
        FROM overlap_moments;

        DROP TABLE overlap_moments;
        ALTER TABLE overlap_moments_v5 RENAME TO overlap_moments;

        CREATE INDEX ix_overlap_moments_session ON overlap_moments (session_id, overlap_start_ms);
        CREATE INDEX ix_overlap_moments_auto_speaker ON overlap_moments (voice_auto_speaker_utterance_id)
          WHERE voice_auto_speaker_utterance_id IS NOT NULL;
        CREATE INDEX ix_overlap_moments_manual_speaker ON overlap_moments (voice_manual_speaker_utterance_id)
          WHERE voice_manual_speaker_utterance_id IS NOT NULL;
        CREATE INDEX ix_overlap_moments_hint ON overlap_moments (move_hint_utterance_id) WHERE move_hint_utterance_id IS NOT NULL;
        CREATE INDEX IF NOT EXISTS ix_overlap_moments_session_channel ON overlap_moments (session_id, channel, state);

        CREATE TRIGGER overlap_moments_after_delete AFTER DELETE ON overlap_moments
        BEGIN
          DELETE FROM overlap_voice_search WHERE rowid = old.id;
        END;
        """;

    /// <summary>
    /// Части v6: повторная транскрибация сессии и уточнение текста основного спикера.
    /// </summary>
    public const string RetranscriptionV6Script = """
        -- 1. Время последней повторной транскрибации сессии
        ALTER TABLE sessions ADD COLUMN retranscribed_at_ms INTEGER CHECK (retranscribed_at_ms IS NULL OR retranscribed_at_ms >= 0);

        -- 2. Поля уточнения текста основного спикера в overlap_moments
        ALTER TABLE overlap_moments ADD COLUMN main_refined_text TEXT CHECK (main_refined_text IS NULL OR length(main_refined_text) > 0);
        ALTER TABLE overlap_moments ADD COLUMN main_refined_state TEXT NOT NULL DEFAULT 'none' CHECK (main_refined_state IN ('none', 'suggested', 'applied', 'dismissed', 'reverted'));
        ALTER TABLE overlap_moments ADD COLUMN main_original_text TEXT;

        -- 3. Частичный индекс для быстрого доступа к уточнённым моментам
        CREATE INDEX IF NOT EXISTS ix_overlap_moments_refined ON overlap_moments (session_id, main_refined_state) WHERE main_refined_state != 'none';
        """;

    /// <summary>
    /// Built once when the type initializes: "torraVik.Core " followed by the assembly's
    /// informational version, or "torraVik.Core ?" when that attribute is absent. CreateIfEmpty
    /// stores this text as created_by.
    /// </summary>
    private static string ProductVersion { get; } =
        $"torraVik.Core {typeof(StoreSchema).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "?"}";

    /// <summary> Состояние файла: application_id, user_version и число объектов схемы. </summary>
    internal readonly record struct FileState(long ApplicationId, long UserVersion, long Objects);

    /// <summary> Состояние файла: способ отличить чужую SQLite-базу от устаревшего хранилища torraVik. </summary>
    public static FileState ReadFileState(SqliteConnection connection)
    {
        // The three values are read inside one transaction, so they describe the same state of the
        // file even if another connection is changing it.
        using var transaction = connection.BeginTransaction();
        var state = ReadFileState(connection, transaction);
        // Nothing is written, so the commit only ends the transaction.
        transaction.Commit();

        return state;
    }

    /// <summary>
    /// Проверка открывшегося хранилища: свой файл определяется по application_id = "talvetecS",
    /// чужую базу приложение не меняет. Неподдерживаемая версия означает, что хранилище создано другой
    /// версией приложения, а не повреждено: старые хранилища не поддерживаются — нужно перенести или удалить
    /// каталог хранилища и создать его заново (миграции не предусмотрены).
    /// </summary>
    public static void ValidateExisting(FileState state, string databasePath,
        int targetVersion = CurrentSchemaVersion)
    {
        // Two cases are reported as NotAStore: a foreign application_id, or the store's own id
        // with user_version 0 or below. SQLite starts user_version at 0, so a file that carries
        // the id but was never stamped with a version also lands here.
        if (state.ApplicationId != SessionStore.ApplicationId || state.UserVersion < 1)
        {
            throw StoreErrors.Create(StoreErrorCode.NotAStore, databasePath,
                "это база SQLite другого приложения, а не хранилище torraVik",
                "Перенесите или удалите файл и запустите снова — будет создана новая база.");
        }

        // The order of checks matters: after the first check UserVersion is at least 1. With the
        // default target of 6, a file at version 7 stops here as NewerSchema.
        if (state.UserVersion > targetVersion)
        {
            throw StoreErrors.Create(StoreErrorCode.NewerSchema, databasePath,
                $"база создана более новой версией torraVik (схема {state.UserVersion}, поддерживается {targetVersion})",
                "Обновите torraVik или укажите другое хранилище.");
        }

        // For example, user_version 5 against target 6 gives OlderSchema. Only exact equality with
        // targetVersion falls through and returns normally, so a store stamped with any other
        // version is refused rather than converted.
        if (state.UserVersion < targetVersion)
        {
            throw StoreErrors.Create(StoreErrorCode.OlderSchema, databasePath,
                $"хранилище создано другой версией torraVik (схема {state.UserVersion}, поддерживается {targetVersion}); " +
                "старые хранилища не поддерживаются",
                "Создайте хранилище заново: перенесите или удалите каталог хранилища и запустите снова, " +
                "либо укажите другое хранилище.");
        }
    }

    /// <summary>
    /// Создание схемы в пустой базе: проверка внутри транзакции записи исключает гонку с другим процессом
    /// (повторная проверка). Непустую базу хранилища трогать нельзя — проверяются её признаки.
    /// </summary>
    public static void CreateIfEmpty(SqliteConnection connection, TimeProvider timeProvider, string databasePath)
    {
        // deferred: false starts the transaction as BEGIN IMMEDIATE, which takes the write lock
        // before the emptiness check. A second process in this method therefore waits or fails to
        // begin, instead of also finding the file empty and running the script a second time.
        using var transaction = connection.BeginTransaction(deferred: false);

        // Read inside the write transaction, so the emptiness seen here cannot change before the
        // script runs.
        var state = ReadFileState(connection, transaction);

        // Any row in sqlite_schema counts as non-empty: a table, index, trigger or view. A foreign
        // database with a single table is therefore never written to.
        if (state.Objects != 0)
        {
            // Транзакция только на чтение: откат.
            transaction.Rollback();
            // Validation runs after the rollback, so the write lock is released before an
            // exception about a foreign or differently versioned file leaves this method. A file
            // matching CurrentSchemaVersion passes, and the method returns without changing
            // anything.
            ValidateExisting(state, databasePath);

            return;
        }

        // The whole embedded script goes out as one command. Microsoft.Data.Sqlite executes the
        // statements in the text one after another, all inside this transaction.
        Execute(connection, Script.Value, transaction);
        Execute(connection, "PRAGMA application_id = " + SessionStore.ApplicationId.ToString(CultureInfo.InvariantCulture), transaction);
        // Local time with its UTC offset, in a fixed pattern. The invariant culture keeps the
        // stored text independent of the machine's locale, and the injected TimeProvider lets
        // callers supply the clock. The value is written through the same transaction as the
        // schema.
        StoreMeta.Set(connection, "created_at", timeProvider.GetLocalNow()
            .ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture), transaction);
        // Records which build created the file, using the text prepared once in ProductVersion.
        StoreMeta.Set(connection, "created_by", ProductVersion, transaction);
        // Stores SearchText.Version as it was when the file was created.
        StoreMeta.Set(connection, "search_text", SearchText.Version, transaction);
        // user_version is stamped last. Everything up to Commit is one transaction, so if an
        // earlier step throws, disposing the uncommitted transaction rolls it all back and the
        // file stays empty for the next attempt. A committed file carries version 6 and passes
        // ValidateExisting with the default target.
        Execute(connection, "PRAGMA user_version = " + CurrentSchemaVersion.ToString(CultureInfo.InvariantCulture), transaction);
        // Only after this commit do other connections see the schema, the id, the meta entries and
        // the version, and they see them together.
        transaction.Commit();
    }

    /// <summary>
    /// Objects counts every row of sqlite_schema, including indexes and triggers. A brand-new empty
    /// SQLite file reads as 0, 0, 0 here, so ValidateExisting would report it as NotAStore, but
    /// CreateIfEmpty never calls it in that case.
    /// </summary>
    private static FileState ReadFileState(SqliteConnection connection, SqliteTransaction transaction)
        => new(Scalar(connection, "PRAGMA application_id", transaction),
            Scalar(connection, "PRAGMA user_version", transaction),
            Scalar(connection, "SELECT count(*) FROM sqlite_schema", transaction));

    private static long Scalar(SqliteConnection connection, string sql, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
        // carry that transaction, or execution throws. Both helpers therefore take it as an
        // explicit argument.
        command.Transaction = transaction;
        command.CommandText = sql;

        return (long)command.ExecuteScalar()!;
    }

    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        // Runs every statement in the command text; the returned row count is ignored.
        command.ExecuteNonQuery();
    }

    private static string LoadScript()
    {
        var assembly = typeof(StoreSchema).Assembly;
        // Single throws when no resource name, or more than one, ends with the suffix. A missing
        // or duplicated embedded script fails here, inside the Lazy factory.
        var name = assembly.GetManifestResourceNames().Single(name => name.EndsWith(ScriptResourceSuffix, StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name)!;
        // StreamReader detects a byte-order mark if there is one and otherwise reads the stream as
        // UTF-8.
        using var reader = new StreamReader(stream);

        // The whole script comes back as one string: CreateIfEmpty runs it in full, and
        // OverlapsPart cuts its tail from the same text.
        return reader.ReadToEnd();
    }
}
