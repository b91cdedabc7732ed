/*
 * Moves the SQLite store schema from version 3 to version 6 in three steps, listed in order in
 * All. Each step receives a connection and an open transaction and binds every command it creates
 * to that transaction. The steps depend on each other's results: ApplyOverlaps creates
 * overlap_moments, ApplyMicDiarization rebuilds it with a channel column, and
 * ApplyRetranscriptionAndRefinement adds columns to the rebuilt table. HasColumn is used only by
 * ApplyMicDiarization, to skip adding a column that already exists. Every other statement expects
 * its table, column or trigger to be absent, so a step must start from exactly the schema left by
 * the step before it.
 */
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>Шаги обновления схемы: перекрытия v03→v04, диаризация микрофона v04→v05, транскрибационные/refine-поля v05→v06.</summary>
internal static class StoreMigrations
{
    /// <summary>
    /// Creates the overlap schema with one batch of DDL. It makes session_overlaps (at most one row
    /// per session, since session_id is its key), overlap_moments (at most one moment per
    /// utterance, through UNIQUE utterance_id), overlap_moment_voices (voices numbered by ordinal
    /// within a moment), and the overlap_voice_search full-text table. The tables use STRICT, so
    /// SQLite rejects values whose type does not match the declared column type.
    /// </summary>
    static void ApplyOverlaps(SqliteConnection connection, SqliteTransaction transaction)
    {
        // The using declaration disposes the command when the method returns, whether it succeeds
        // or throws.
        using var command = connection.CreateCommand();
        // Microsoft.Data.Sqlite throws if a command runs on a connection that has a pending
        // transaction without naming that transaction, so this assignment is required.
        command.Transaction = transaction;
        // The FTS5 table is contentless (content = '') and stores only its index, so the search
        // terms cannot be read back from it. contentless_delete = 1 allows rows to be deleted by
        // rowid. The trigger deletes the search row whose rowid equals the deleted moment's id, so
        // that cleanup only works if search rows are inserted with rowid equal to
        // overlap_moments.id.
        command.CommandText =
            """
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
        // Microsoft.Data.Sqlite runs every statement in the text one after another. If a statement
        // fails, the exception propagates to the caller, and the statements already run stay
        // inside the transaction.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds the mic_diarization flag to sessions and rebuilds three tables whose constraints or
    /// keys change. SQLite's ALTER TABLE cannot change CHECK constraints or primary keys. Each
    /// rebuild therefore creates a _v5 table, copies the rows across, drops the old table and
    /// renames the new one. The indexes and triggers of a dropped table are lost with it, so the
    /// batch recreates them after each rename.
    /// </summary>
    static void ApplyMicDiarization(SqliteConnection connection, SqliteTransaction transaction)
    {
        // 1. Колонка sessions.mic_diarization
        if (!HasColumn(connection, transaction, "sessions", "mic_diarization"))
        {
            using var alter = connection.CreateCommand();
            alter.Transaction = transaction;
            // Because of the default, existing sessions get 0 in the new column. A NOT NULL column
            // can only be added this way when it has a non-null default.
            alter.CommandText = "ALTER TABLE sessions ADD COLUMN mic_diarization INTEGER NOT NULL DEFAULT 0 CHECK (mic_diarization IN (0, 1));";
            alter.ExecuteNonQuery();
        }

        // 2. Расширение speakers.role до (0=Me, 1=Remote, 2=Microphone) и частичный индекс единственности Me
        using var rebuild = connection.CreateCommand();
        // Bound to the same transaction as the optional ALTER above, so both changes belong to one
        // unit of work.
        rebuild.Transaction = transaction;
        // In ux_speakers_key, ifnull maps a NULL cluster to -1. Without it, NULLs would count as
        // distinct and would not collide. For example, two rows (session 7, channel 0, cluster
        // NULL) both index as (7, 0, -1) and conflict. The partial index
        // ux_speakers_me_per_session allows at most one role-0 row per session. If the copied data
        // breaks either rule, index creation fails and the whole batch raises an error. Old
        // session_diarization rows all receive channel 1, so an old row for session 12 becomes key
        // (12, 1). In overlap_moments, each moment takes the channel of its own utterance.
        // COALESCE falls back to 1 when no utterance row is found or its channel is NULL.
        rebuild.CommandText =
            """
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
        // Runs the copy-drop-rename sequences in the order written. Each INSERT ... SELECT reads
        // the old table before the DROP that follows it.
        rebuild.ExecuteNonQuery();
    }

    /// <summary>
    /// Adds retranscription and refinement columns with plain ALTER TABLE ADD COLUMN, with no
    /// HasColumn check. It therefore expects none of these columns to exist yet, as in the schema
    /// ApplyMicDiarization leaves behind.
    /// </summary>
    static void ApplyRetranscriptionAndRefinement(SqliteConnection connection, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // CHECK constraints allow NULL but reject negative times and empty refined text.
        // main_refined_state is NOT NULL with default 'none', so every existing moment reads as
        // 'none'. Such rows are left out of the partial index ix_overlap_moments_refined, which
        // holds only moments whose state differs from 'none'.
        command.CommandText =
            """
            -- 1. Время последней повторной транскрибации сессии
            ALTER TABLE sessions ADD COLUMN retranscribed_at_ms INTEGER CHECK (retranscribed_at_ms IS NULL OR retranscribed_at_ms >= 0);

            -- 2. Поля уточнения текста основного спикера в overlap_moments
            ALTER TABLE overlap_moments ADD COLUMN main_refined_text TEXT CHECK (main_refined_text IS NULL OR length(main_refined_text) > 0);
            ALTER TABLE overlap_moments ADD COLUMN main_refined_state TEXT NOT NULL DEFAULT 'none' CHECK (main_refined_state IN ('none', 'suggested', 'applied', 'dismissed', 'reverted'));
            ALTER TABLE overlap_moments ADD COLUMN main_original_text TEXT;

            -- 3. Частичный индекс для быстрого доступа к уточнённым моментам
            CREATE INDEX IF NOT EXISTS ix_overlap_moments_refined ON overlap_moments (session_id, main_refined_state) WHERE main_refined_state != 'none';
            """;
        // All four ALTER statements and the index run as one batch in the caller's transaction.
        command.ExecuteNonQuery();
    }

    static bool HasColumn(SqliteConnection connection, SqliteTransaction transaction, string table, string column)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT 1 FROM pragma_table_info($table) WHERE name = $col";
        command.Parameters.AddWithValue("$table", table);
        command.Parameters.AddWithValue("$col", column);
        return command.ExecuteScalar() != null;
    }

    /// <summary>Конвейер: 3→4, 4→5 и 5→6.</summary>
    public static IReadOnlyList<StoreMigration> All { get; } =
    [
        new(3, 4, "overlaps", ApplyOverlaps),
        new(4, 5, "mic_diarization", ApplyMicDiarization, true),
        new(5, 6, "retranscription_and_refinement", ApplyRetranscriptionAndRefinement),
    ];
}
