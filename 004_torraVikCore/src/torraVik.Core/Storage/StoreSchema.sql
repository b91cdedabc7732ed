-- Схема хранилища torraVik, версия 6 (StoreSchema.CurrentSchemaVersion).
-- Выполняется одним скриптом в пустой базе (StoreSchema.CreateIfEmpty); application_id, user_version и
-- записи meta проставляет код. Таблицы, которые меняли переносы 3→4→5→6 (StoreMigrations), записаны
-- в том виде, который даёт перенос: добавленные ALTER TABLE колонки стоят в конце.

CREATE TABLE meta (
  key   TEXT NOT NULL PRIMARY KEY,
  value TEXT NOT NULL
) STRICT;

CREATE TABLE sessions (
  id                  INTEGER PRIMARY KEY,
  uid                 TEXT    NOT NULL UNIQUE,
  started_at_ms       INTEGER NOT NULL,
  utc_offset_min      INTEGER NOT NULL,
  ended_at_ms         INTEGER,
  duration_ms         INTEGER CHECK (duration_ms >= 0),
  state               TEXT    NOT NULL CHECK (state IN ('recording', 'completed', 'faulted', 'interrupted')),
  mode                TEXT    NOT NULL,
  title               TEXT,
  app_version         TEXT    NOT NULL,
  recognizer_model    TEXT    NOT NULL,
  vad_model           TEXT    NOT NULL,
  owner_pid           INTEGER,
  owner_started_at_ms INTEGER,
  fault_reason        TEXT,
  import_source       TEXT,
  import_sha256       TEXT,
  audio_mode          TEXT    CHECK (audio_mode IN ('stored', 'not_stored')),
  audio_deleted_at_ms INTEGER,
  mic_diarization     INTEGER NOT NULL DEFAULT 0 CHECK (mic_diarization IN (0, 1)),
  retranscribed_at_ms INTEGER CHECK (retranscribed_at_ms IS NULL OR retranscribed_at_ms >= 0)
) STRICT;
CREATE INDEX ix_sessions_started ON sessions (started_at_ms, id);

CREATE TABLE session_channels (
  session_id INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
  channel    INTEGER NOT NULL CHECK (channel IN (0, 1)),
  input      TEXT    NOT NULL,
  PRIMARY KEY (session_id, channel)
) STRICT;

CREATE TABLE speakers (
  id           INTEGER PRIMARY KEY,
  session_id   INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
  channel      INTEGER NOT NULL CHECK (channel IN (0, 1)),
  role         INTEGER NOT NULL CHECK (role IN (0, 1, 2)),
  cluster      INTEGER CHECK (cluster >= 0),
  display_name TEXT
) STRICT;
CREATE UNIQUE INDEX ux_speakers_key ON speakers (session_id, channel, ifnull(cluster, -1));
CREATE UNIQUE INDEX ux_speakers_me_per_session ON speakers (session_id) WHERE role = 0;
CREATE INDEX ix_speakers_session ON speakers (session_id);

CREATE TABLE utterances (
  id              INTEGER PRIMARY KEY,
  session_id      INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
  seq             INTEGER NOT NULL,
  channel         INTEGER NOT NULL CHECK (channel IN (0, 1)),
  speaker_id      INTEGER NOT NULL REFERENCES speakers (id),
  start_ms        INTEGER NOT NULL CHECK (start_ms >= 0),
  end_ms          INTEGER NOT NULL CHECK (end_ms >= start_ms),
  published_ms    INTEGER NOT NULL,
  latency_ms      INTEGER,
  text            TEXT    NOT NULL,
  recognized_text TEXT,
  edited_at_ms    INTEGER,
  speaker_source  INTEGER NOT NULL DEFAULT 0 CHECK (speaker_source IN (0, 1, 2, 3)),
  UNIQUE (session_id, seq)
) STRICT;
CREATE INDEX ix_utterances_speaker ON utterances (speaker_id);

CREATE VIRTUAL TABLE utterance_search USING fts5 (
  terms,
  content = '',
  contentless_delete = 1,
  tokenize = 'unicode61 remove_diacritics 0'
);

CREATE TRIGGER utterances_after_delete AFTER DELETE ON utterances
BEGIN
  DELETE FROM utterance_search WHERE rowid = old.id;
END;

CREATE TABLE session_events (
  id         INTEGER PRIMARY KEY,
  session_id INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
  at_ms      INTEGER NOT NULL,
  kind       TEXT    NOT NULL CHECK (kind IN ('state', 'status', 'warning')),
  channel    INTEGER CHECK (channel IN (0, 1)),
  code       TEXT    NOT NULL,
  device     TEXT,
  message    TEXT
) STRICT;
CREATE INDEX ix_session_events_session ON session_events (session_id, at_ms);

CREATE TABLE audio_files (
  session_id  INTEGER NOT NULL REFERENCES sessions (id) ON DELETE CASCADE,
  channel     INTEGER NOT NULL CHECK (channel IN (0, 1)),
  path        TEXT    NOT NULL,
  format      TEXT    NOT NULL,
  bytes       INTEGER CHECK (bytes >= 0),
  duration_ms INTEGER CHECK (duration_ms >= 0),
  state       TEXT    NOT NULL CHECK (state IN ('complete', 'incomplete')),
  PRIMARY KEY (session_id, channel)
) STRICT;

CREATE TABLE session_diarization (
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
CREATE INDEX ix_session_diarization_open ON session_diarization (state) WHERE state IN ('pending', 'running', 'failed');

-- @@OVERLAPS@@
-- Часть схемы 4 (перекрытия) в виде после переносов 5 (канал) и 6 (уточнение текста основного спикера).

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
  same_voice_hint                   INTEGER NOT NULL DEFAULT 0 CHECK (same_voice_hint IN (0, 1)),
  main_refined_text TEXT CHECK (main_refined_text IS NULL OR length(main_refined_text) > 0),
  main_refined_state TEXT NOT NULL DEFAULT 'none' CHECK (main_refined_state IN ('none', 'suggested', 'applied', 'dismissed', 'reverted')),
  main_original_text TEXT
) STRICT;
CREATE INDEX ix_overlap_moments_session ON overlap_moments (session_id, overlap_start_ms);
CREATE INDEX ix_overlap_moments_auto_speaker ON overlap_moments (voice_auto_speaker_utterance_id)
  WHERE voice_auto_speaker_utterance_id IS NOT NULL;
CREATE INDEX ix_overlap_moments_manual_speaker ON overlap_moments (voice_manual_speaker_utterance_id)
  WHERE voice_manual_speaker_utterance_id IS NOT NULL;
CREATE INDEX ix_overlap_moments_hint ON overlap_moments (move_hint_utterance_id) WHERE move_hint_utterance_id IS NOT NULL;
CREATE INDEX ix_overlap_moments_session_channel ON overlap_moments (session_id, channel, state);
CREATE INDEX ix_overlap_moments_refined ON overlap_moments (session_id, main_refined_state) WHERE main_refined_state != 'none';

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
