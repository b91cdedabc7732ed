/*
 * Opens the session store and serves several of its queries. Opening resolves a local path that is
 * not on a network share, lets the migrator restore an unfinished migration, and then creates the
 * directory or reports a missing store. It migrates an older schema and prepares a throwaway probe
 * connection that sets auto-vacuum and WAL, checks that the file can be written, builds the schema
 * and resumes interrupted work. It then deletes migration backups and builds the instance. The
 * remaining members list and count automatic overlap attempts, edit second-voice text, insert
 * imported sessions, and list speaker names and diarizations still waiting, each on its own
 * connection inside RunAsync.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace torraVik.Core.Storage;

public sealed partial class SessionStore : IAsyncDisposable
{
  /// <summary>
  /// The order of steps matters: recovery runs before the existence check, migration runs before
  /// the probe connection, and backups are erased only after initialization has succeeded, so a
  /// failed open leaves them in place.
  /// </summary>
  private static SessionStore Open(
    SessionStoreOptions options,
    TimeProvider timeProvider,
    ILoggerFactory loggerFactory,
    StoreOpenOverrides overrides,
    CancellationToken cancellationToken)
  {
    // Network locations are rejected here, before any directory is created or any file is touched.
    var (root, databasePath) = ResolveLocation(options.RootDirectory);
    var logger = loggerFactory.CreateLogger<SessionStore>();
    var targetVersion = overrides.TargetSchemaVersion ?? StoreSchema.CurrentSchemaVersion;
    if (options.AllowMigration)
    {
      // Незавершённый перенос сначала возвращает прошлый файл на место.
      StoreMigrator.Recover(databasePath, logger, targetVersion);
    }

    // This is checked after Recover, so a file that recovery put back counts as an existing store,
    // not a fresh one.
    var freshDatabase = !File.Exists(databasePath);
    // A missing file with CreateIfMissing off fails with NotFound and leaves the disk untouched.
    if (freshDatabase && !options.CreateIfMissing)
    {
      throw new SessionStoreException(
        StoreErrorCode.NotFound, databasePath, $"Хранилище не создано: {databasePath}");
    }

    if (freshDatabase)
      CreateRoot(root, databasePath);

    var liveness = overrides.ProcessLiveness ?? new ProcessLiveness();
    var factory = new StoreConnectionFactory(databasePath, options.CreateIfMissing, options.BusyTimeout);

    try
    {
      // A fresh database has no old revision, so it goes straight to Initialize.
      if (!freshDatabase && options.AllowMigration)
        // Перенос идёт до инициализации, чтобы рабочее соединение не жило параллельно с ним.
        MigrateIfNeeded(factory, databasePath, targetVersion, options, overrides, timeProvider, logger);

      // The probe connection only initializes the store and is disposed at the end of the try
      // block; the store opens its own connections later through the factory.
      using var probe = factory.Open();
      Initialize(probe, root, databasePath, targetVersion, timeProvider, liveness, overrides.Erase, logger, cancellationToken);
    }
    catch (SqliteException exception) when (StoreErrors.Translate(exception, databasePath) is { } mapped)
    {
      factory.ClearPool();
      throw mapped;
    }
    catch
    {
      factory.ClearPool();
      throw;
    }

    if (!freshDatabase && options.AllowMigration)
    {
      // Хранилище уже работает: если архивы не удалились, это не смертельно.
      StoreMigrator.EraseBackups(databasePath, logger);
    }

    logger.LogDebug("Хранилище открыто: {Path}", databasePath);
    // When the overrides give no directory mover, Directory.Move is used.
    return new SessionStore(
      root, databasePath, factory, options, timeProvider, liveness,
      overrides.MoveDirectory ?? Directory.Move,
      overrides.AfterUtteranceUpdate,
      overrides.AfterSpeakerNamesReset,
      overrides.Erase,
      loggerFactory,
      overrides.AfterOverlapRecount,
      overrides.BeforeOverlapResultCommit);
  }

  /// <summary>
  /// Переносит хранилище старой ревизии на целевую, если файл принадлежит программе
  /// и его ревизия поддерживает перенос.
  /// </summary>
  private static void MigrateIfNeeded(
    StoreConnectionFactory factory,
    string databasePath, int targetVersion,
    SessionStoreOptions options, StoreOpenOverrides overrides,
    TimeProvider time, ILogger logger)
  {
    // The state is read on a short-lived connection that is disposed before the migrator works on
    // the file.
    StoreSchema.FileState state;
    using (var connection = factory.Open())
      state = StoreSchema.ReadFileState(connection);

    // Migration is skipped for a file with no objects, a foreign application id, a revision below
    // 3, or a revision already at or above the target. Such files go on to Initialize, where
    // ValidateExisting decides whether to accept them. Example: revision 4 with target 6 migrates
    // from 4 to 6.
    if (state.Objects == 0 || state.ApplicationId != ApplicationId || state.UserVersion < 3
      || state.UserVersion >= targetVersion)
    {
      return;
    }

    // The pool is cleared so that no idle pooled connection keeps the database file open while the
    // migrator rewrites it.
    factory.ClearPool();
    NotifyMigrationStarting(options.MigrationStarting, (int)state.UserVersion, targetVersion, logger);
    // Unless the overrides supply their own steps and injected faults, the full
    // StoreMigrations.All list is used.
    StoreMigrator.Migrate(
      databasePath,
      (int)state.UserVersion,
      targetVersion,
      overrides.Migrations ?? StoreMigrations.All,
      time,
      overrides.MigrationFaults,
      logger);
  }

  private static void NotifyMigrationStarting(
    Action<int, int>? handler, int from, int to, ILogger logger)
  {
    // A null handler is simply not called. A failing handler is logged by its exception type name
    // only.
    try
    {
      handler?.Invoke(from, to);
    }
    catch (Exception exception)
    {
      // Обработчик лишь уведомляет: его сбой не останавливает перенос.
      logger.LogWarning(
        "Обработчик начала переноса бросил исключение ({ErrorType})", exception.GetType().Name);
    }
  }

  private static (string Root, string Path) ResolveLocation(string rootDirectory)
  {
    // The raw input is checked as well as the full path. A UNC input is rejected before
    // GetFullPath runs, and the resolved root is checked again for UNC form and for a mapped
    // network drive.
    if (StoreLocation.IsUncPath(rootDirectory))
      throw NetworkPath(Path.Combine(rootDirectory, DatabaseFileName));

    var root = Path.GetFullPath(rootDirectory);
    var databasePath = Path.Combine(root, DatabaseFileName);
    if (StoreLocation.IsUncPath(root) || StoreLocation.IsNetworkDrive(root))
      throw NetworkPath(databasePath);
    return (root, databasePath);
  }

  private static SessionStoreException NetworkPath(string databasePath) => StoreErrors.Create(
    StoreErrorCode.NetworkPathUnsupported, databasePath,
    "сетевой путь не поддерживается: журнал WAL не работает на сетевых дисках",
    "Укажите каталог на локальном диске.");

  private static void CreateRoot(string root, string databasePath)
  {
    // Only IO and access errors become CannotOpen with the original as the inner exception; other
    // exceptions pass through unchanged.
    try
    {
      Directory.CreateDirectory(root);
    }
    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
    {
      throw StoreErrors.Create(
        StoreErrorCode.CannotOpen, databasePath, "не удалось создать каталог хранилища",
        "Проверьте путь и права на запись.", exception);
    }
  }

  private static void Initialize(
    SqliteConnection connection,
    string root, string databasePath, int targetVersion,
    TimeProvider time,
    IProcessLiveness liveness,
    EraseHooks erase,
    ILogger logger,
    CancellationToken cancellationToken)
  {
    var state = StoreSchema.ReadFileState(connection);
    // A file with no schema objects counts as empty: it gets the vacuum mode and the schema, and
    // ValidateExisting is skipped.
    var empty = state.Objects == 0;
    if (!empty)
      StoreSchema.ValidateExisting(state, databasePath, targetVersion);

    if (empty)
    {
      // SQLite changes the auto_vacuum mode of a file that already has pages only through VACUUM.
      // The mode is read back, and 2 means INCREMENTAL; any other value triggers the rebuild.
      Execute(connection, "PRAGMA auto_vacuum = INCREMENTAL");
      if (Scalar<long>(connection, "PRAGMA auto_vacuum") != 2)
        Execute(connection, "VACUUM");
    }

    // WAL is switched on only when the current journal mode differs, compared without regard to
    // case.
    if (!string.Equals(Scalar<string>(connection, "PRAGMA journal_mode"), "wal",
      StringComparison.OrdinalIgnoreCase))
    {
      Execute(connection, "PRAGMA journal_mode = WAL");
    }

    // The write check comes before schema creation and all recovery writes, so a read-only or
    // locked file fails here first.
    EnsureWritable(connection);
    if (empty)
      StoreSchema.CreateIfEmpty(connection, time, databasePath);

    StoreIndex.RebuildIfRulesChanged(connection, logger, cancellationToken);
    // Only interrupted sessions are counted in the log line below; the diarization and overlap
    // recoveries report nothing back.
    var recovered = SessionRecovery.Run(connection, root, liveness, erase, logger, cancellationToken);
    DiarizationRecovery.Run(connection, root, liveness, erase, logger, cancellationToken);
    OverlapVoiceRecovery.Run(connection, root, liveness, logger, erase);
    RemoveDeletingDirectories(connection, root, erase, logger);
    CompletePendingPurge(connection, logger);
    if (recovered > 0)
      logger.LogInformation("Восстановлено прерванных сессий: {Count}", recovered);
  }

  /// <summary>
  /// Запись проверяется сразу при открытии: пробная транзакция берёт блокировку
  /// на запись и тут же откатывается.
  /// </summary>
  private static void EnsureWritable(SqliteConnection connection)
  {
    // With deferred set to false the transaction begins immediately and takes the write lock at
    // once. A file that cannot be written, or is locked past the busy timeout, throws here, and
    // the rollback writes nothing.
    using var transaction = connection.BeginTransaction(deferred: false);
    transaction.Rollback();
  }

  /// <summary>
  /// После сбоя в удалении остаётся каталог с суффиксом. Он убирается, если сессии в
  /// базе уже нет или её звук отмечен удалённым: пока звук числится за сессией, он остаётся.
  /// </summary>
  private static void RemoveDeletingDirectories(
    SqliteConnection connection, string root, EraseHooks erase, ILogger logger)
  {
    var audio = Path.Combine(root, AudioDirectoryName);
    if (!Directory.Exists(audio))
      return;

    // Only directories whose name ends with DeletingSuffix are considered.
    foreach (var directory in Directory.EnumerateDirectories(audio, $"*{DeletingSuffix}"))
    {
      // The session uid is the directory name with the suffix cut off.
      var uid = Path.GetFileName(directory)[..^DeletingSuffix.Length];
      using var command = connection.CreateCommand();
      command.CommandText = "SELECT audio_deleted_at_ms IS NOT NULL FROM sessions WHERE uid = $uid";
      command.Parameters.AddWithValue("$uid", uid);
      // No row gives null, which means the session is gone, so the directory is erased. A value of
      // 1 means the audio is already marked deleted, which also erases it. A value of 0 keeps the
      // directory, because the session still claims its audio.
      var inBase = command.ExecuteScalar();
      if (inBase is not null && (long)inBase == 0)
      {
        logger.LogWarning("Каталог {Directory} оставлен: сессия ещё есть в базе", directory);
        continue;
      }

      var result = SecureFileErase.EraseDirectory(directory, erase);
      LogErase(logger, directory, result);
    }
  }

  /// <summary>
  /// Неполное удаление звука с диска стоит знать сразу, а не по следам в общем журнале.
  /// </summary>
  internal static void LogErase(ILogger logger, string target, EraseResult result)
  {
    // Notes and problems are logged separately, each line on its own, so one erase can produce
    // several warnings.
    foreach (var note in result.Notes)
      logger.LogWarning("Звук удалён без перезаписи: {Detail}", note);
    foreach (var problem in result.Problems)
      logger.LogWarning("Не удалось убрать звук в {Target}: {Detail}", target, problem);
  }

  /// <summary>
  /// Если прошлая очистка была прервана, она дочищается при открытии.
  /// </summary>
  private static void CompletePendingPurge(SqliteConnection connection, ILogger logger)
  {
    // Only the exact value "1" means a purge is pending; a missing or other value skips it.
    if (StoreMeta.Get(connection, "purge_pending") != "1")
      return;

    // The flag is reset only when StorePurge.Run reports success; otherwise it stays at "1" and
    // the purge is tried again on the next open.
    if (StorePurge.Run(connection))
    {
      StoreMeta.Set(connection, "purge_pending", "0");
      logger.LogInformation("Отложенная очистка хранилища завершена");
    }
  }

  public Task<IReadOnlyList<OverlapAutoWork>> ListOverlapAutoWorkAsync(CancellationToken cancellationToken)
    => RunAsync(() =>
    {
      using var connection = OpenConnection();
      cancellationToken.ThrowIfCancellationRequested();
      // This runs in two passes: first the sessions flagged auto_pending, then the eligible
      // moments of each one. A flagged session with no eligible moments is still returned, with an
      // empty list.
      var sessions = new List<(long Id, List<long> Moments)>();
      using (var sessionsCommand = connection.CreateCommand())
      {
        sessionsCommand.CommandText =
          "SELECT session_id FROM session_overlaps WHERE auto_pending = 1 ORDER BY session_id";
        using var reader = sessionsCommand.ExecuteReader();
        while (reader.Read())
          sessions.Add((reader.GetInt64(0), new List<long>()));
      }

      using var command = connection.CreateCommand();
      // Moments are eligible when they are not orphaned, are in state new or failed, and have had
      // fewer attempts than the limit. They are ordered by overlap start, with id breaking ties.
      command.CommandText =
        """
        SELECT id FROM overlap_moments
        WHERE session_id = $session AND orphan = 0 AND state IN ('new', 'failed') AND auto_attempts < $max
        ORDER BY overlap_start_ms, id
        """;
      // The limit of 3 matches the attempt count at which RecordOverlapAutoAttemptAsync marks a
      // new moment as failed.
      command.Parameters.AddWithValue("$max", 3);
      // One command is reused for every session; only the value of this parameter changes between
      // runs.
      var sessionParameter = command.Parameters.Add("$session", SqliteType.Integer);
      foreach (var (sessionId, moments) in sessions)
      {
        sessionParameter.Value = sessionId;
        using var reader = command.ExecuteReader();
        while (reader.Read())
          moments.Add(reader.GetInt64(0));
      }

      return (IReadOnlyList<OverlapAutoWork>)[.. sessions.Select(work =>
        new OverlapAutoWork(work.Id, work.Moments)),];
    }, cancellationToken);

  public Task SetOverlapAutoPendingAsync(long sessionId, bool pending, CancellationToken cancellationToken)
    => RunAsync(() =>
    {
      using var connection = OpenConnection();
      cancellationToken.ThrowIfCancellationRequested();
      using var transaction = connection.BeginTransaction(deferred: false);
      ThrowIfNoSession(connection, transaction, sessionId);
      // Rows are counted per session, so zero means no overlap list has been built for the
      // session.
      var rows = Execute(connection, transaction,
        "UPDATE session_overlaps SET auto_pending = $pending WHERE session_id = $id",
        ("$pending", pending ? 1 : 0), ("$id", sessionId));
      // Выключение для списка, которого нет, ошибкой не считается.
      if (rows == 0 && pending)
      {
        throw StoreErrors.CreateRequest(
          StoreErrorCode.OverlapNotFound, DatabasePath,
          $"Список спорных моментов сессии #{sessionId} не построен.");
      }

      transaction.Commit();
      return true;
    }, cancellationToken);

  public Task<int> RecordOverlapAutoAttemptAsync(
    long sessionId, long momentId, CancellationToken cancellationToken)
    => RunAsync(() =>
    {
      using var connection = OpenConnection();
      cancellationToken.ThrowIfCancellationRequested();
      using var transaction = connection.BeginTransaction(deferred: false);
      ThrowIfNoSession(connection, transaction, sessionId);
      var (state, attempts) = ReadAttempts(connection, transaction, sessionId, momentId);
      // A moment in any state other than New or Failed returns its current count. The transaction
      // is then disposed without a commit, so nothing is written.
      if (state != OverlapMomentState.New && state != OverlapMomentState.Failed)
        return attempts;

      attempts++;
      // Only a New moment turns into failed, and only when it reaches the third attempt. A Failed
      // moment just has its count raised. Example: New with 2 attempts becomes 3, its state
      // becomes failed, its revision is raised and, if it had no failure yet, it gets
      // 'unexpected'; Failed with 2 attempts becomes 3 with no other change.
      var failed = state == OverlapMomentState.New && attempts >= 3;
      if (failed)
      {
        // На последней попытке состояние переводится в ошибку в той же транзакции
        // и с той же попыткой: иначе читатель увидел бы момент без причины ошибки.
        Execute(connection, transaction,
          "UPDATE overlap_moments SET auto_attempts = $attempts, state = 'failed', revision = revision + 1,\n" +
          "    failure = coalesce(failure, 'unexpected')\nWHERE id = $id",
          ("$attempts", attempts), ("$id", momentId));
      }
      else
      {
        Execute(connection, transaction,
          "UPDATE overlap_moments SET auto_attempts = $attempts WHERE id = $id",
          ("$attempts", attempts), ("$id", momentId));
      }

      transaction.Commit();
      // The log line is written only after the commit.
      _logger.LogInformation(
        "Момент #{MomentId} сессии #{SessionId}: автоматическая попытка {Attempts} из {Max}{Failed}",
        momentId, sessionId, attempts, 3,
        failed ? ", момент помечен ошибкой" : string.Empty);
      return attempts;
    }, cancellationToken);

  private (OverlapMomentState State, int Attempts) ReadAttempts(
    SqliteConnection connection, SqliteTransaction transaction, long sessionId, long momentId)
  {
    using var command = connection.CreateCommand();
    command.Transaction = transaction;
    // The moment must belong to the given session. A moment id from another session fails with
    // OverlapNotFound, just like an unknown one.
    command.CommandText = "SELECT state, auto_attempts FROM overlap_moments WHERE id = $id AND session_id = $session";
    command.Parameters.AddWithValue("$id", momentId);
    command.Parameters.AddWithValue("$session", sessionId);
    using var reader = command.ExecuteReader();
    if (!reader.Read())
    {
      throw StoreErrors.CreateRequest(
        StoreErrorCode.OverlapNotFound, DatabasePath,
        $"В сессии #{sessionId} нет спорного момента #{momentId}.");
    }

    return (OverlapRows.StateFromColumn(reader.GetString(0)), (int)reader.GetInt64(1));
  }

  public Task<OverlapMomentChange> RejectSecondVoiceAsync(
    long sessionId, long momentId, CancellationToken cancellationToken)
    => RunAsync(() => RejectSecondVoice(sessionId, momentId, cancellationToken), cancellationToken);

  public Task<SecondVoiceEditOutcome> EditSecondVoiceAsync(
    long sessionId, long momentId, string text, string expectedText, CancellationToken cancellationToken)
  {
    // Both checks throw at the call itself, before any task starts. Only the normalized text
    // reaches the store; expectedText is passed on unchanged.
    ArgumentNullException.ThrowIfNull(text);
    // Текст проверяется до обращения к базе, как у правки основной записи.
    if (!TranscriptEditRules.TryNormalizeUtteranceText(text, out var normalized, out var failure))
      throw new ArgumentException(failure);

    return RunAsync(
      () => ChangeSecondVoiceText(sessionId, momentId, normalized, expectedText, cancellationToken),
      cancellationToken);
  }

  private static long InsertImportedSession(
    SqliteConnection connection, SqliteTransaction transaction,
    string uid, string path, JsonlSession parsed, ImportSummary summary)
  {
    var header = parsed.Header;
    // The end time is derived from the summary. Example: a start of 1000 ms with a duration of
    // 5000 ms gives an end of 6000 ms. The UTC offset is stored in whole minutes.
    var startedMs = header.StartedAt.ToUnixTimeMilliseconds();
    using var command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText =
      "INSERT INTO sessions (uid, started_at_ms, utc_offset_min, ended_at_ms, duration_ms, state, mode, app_version,\n" +
      "                      recognizer_model, vad_model, fault_reason, import_source, import_sha256)\n" +
      "VALUES ($uid, $started, $offset, $ended, $duration, $state, $mode, $app, $recognizer, $vad, $reason, $source, $sha)\n" +
      "RETURNING id";
    command.Parameters.AddWithValue("$uid", uid);
    command.Parameters.AddWithValue("$started", startedMs);
    command.Parameters.AddWithValue("$offset", (long)header.StartedAt.Offset.TotalMinutes);
    command.Parameters.AddWithValue("$ended", startedMs + summary.DurationMs);
    command.Parameters.AddWithValue("$duration", summary.DurationMs);
    command.Parameters.AddWithValue("$state", StoredSessionStates.ToColumn(summary.State));
    command.Parameters.AddWithValue("$mode", header.Mode);
    command.Parameters.AddWithValue("$app", header.AppVersion);
    command.Parameters.AddWithValue("$recognizer", header.RecognizerModelId);
    command.Parameters.AddWithValue("$vad", header.VadModelId);
    // A missing fault reason is written as SQL NULL.
    command.Parameters.AddWithValue("$reason", (object?)summary.FaultReason ?? DBNull.Value);
    command.Parameters.AddWithValue("$source", path);
    command.Parameters.AddWithValue("$sha", parsed.Sha256);
    // RETURNING id gives the new session row id through ExecuteScalar.
    return (long)command.ExecuteScalar()!;
  }

  /// <summary>
  /// Список имён собеседников для фильтра. Имена, различающиеся только регистром,
  /// сливаются в одну строку; сессии по всем вариантам имени складываются.
  /// </summary>
  public Task<IReadOnlyList<SpeakerNameUsage>> ListSpeakerNamesAsync(CancellationToken cancellationToken)
    => RunAsync<IReadOnlyList<SpeakerNameUsage>>(ListSpeakerNames, cancellationToken);

  private List<SpeakerNameUsage> ListSpeakerNames()
  {
    var stopwatch = Stopwatch.GetTimestamp();
    using var connection = OpenConnection();
    // Both reads happen inside one transaction that is never committed; disposing it ends the
    // read.
    using var transaction = connection.BeginTransaction();
    using var command = connection.CreateCommand();
    command.Transaction = transaction;

    // Только собеседники с хотя бы одной репликой: заранее названное имя
    // без реплик в списке лишнее.
    command.CommandText =
      """
      SELECT sp.display_name, count(*), count(DISTINCT sp.session_id)
      FROM speakers sp
      WHERE sp.role != 0 AND sp.display_name IS NOT NULL
        AND EXISTS (SELECT 1 FROM utterances u WHERE u.speaker_id = sp.id)
      GROUP BY sp.display_name
      """;

    // SQL groups the exact names, and here those groups are merged under an upper-case invariant
    // key. Example: "Anna" with 5 utterances in 2 sessions and "ANNA" with 3 utterances in 1
    // session become one entry with 3 sessions. Sessions are added up per spelling, so one session
    // that uses both spellings counts twice.
    var byName = new Dictionary<string, List<(string Name, int Utterances, int Sessions)>>(
      StringComparer.Ordinal);
    using (var reader = command.ExecuteReader())
    {
      while (reader.Read())
      {
        var name = reader.GetString(0);
        var key = name.ToUpperInvariant();
        if (!byName.TryGetValue(key, out var variants))
          byName[key] = variants = [];

        variants.Add((name, (int)reader.GetInt64(1), (int)reader.GetInt64(2)));
      }
    }

    // Names with more sessions come first; equal counts are ordered by name, ignoring case under
    // the invariant culture.
    var comparer = StringComparer.Create(System.Globalization.CultureInfo.InvariantCulture, ignoreCase: true);
    var result = byName.Values
      .Select(ToUsage)
      .OrderByDescending(usage => usage.Sessions)
      .ThenBy(usage => usage.Name, comparer)
      .ToList();
    _logger.LogInformation(
      "Имена собеседников для фильтра: {Count} за {ElapsedMs} мс",
      result.Count, Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds);
    return result;
  }

  private static SpeakerNameUsage ToUsage(List<(string Name, int Utterances, int Sessions)> variants)
  {
    // The ordinal sort comes first, and OrderByDescending keeps that order among equals. So a tie
    // in utterances goes to the ordinally smaller name: between "ANNA" and "Anna" with 4 each,
    // "ANNA" wins.
    var ordered = variants.OrderBy(v => v.Name, StringComparer.Ordinal).ToList();
    // Основной вариант - с наибольшим числом реплик; при равенстве берётся первый по порядку имён.
    var canonical = ordered.OrderByDescending(v => v.Utterances).First().Name;
    return new SpeakerNameUsage(
      canonical,
      [.. ordered.Select(v => v.Name)],
      ordered.Sum(v => v.Sessions));
  }

  /// <summary>
  /// Записи, которым разметка собеседников ещё нужна: ожидающие, начатые и со сбоем.
  /// Пропускаются записи, которые сейчас пишутся, и разметки, которые уже кем-то ведутся.
  /// </summary>
  public Task<IReadOnlyList<PendingDiarization>> ListPendingDiarizationsAsync(CancellationToken cancellationToken)
    => RunAsync<IReadOnlyList<PendingDiarization>>(ListPendingDiarizations, cancellationToken);

  private List<PendingDiarization> ListPendingDiarizations()
  {
    var stopwatch = Stopwatch.GetTimestamp();
    using var connection = OpenConnection();
    using var transaction = connection.BeginTransaction();
    using var command = connection.CreateCommand();
    command.Transaction = transaction;
    // Rows come newest first, with the session id breaking ties between equal start times.
    command.CommandText =
      """
      SELECT s.id, s.uid, s.started_at_ms, s.utc_offset_min, s.state, s.owner_pid, s.owner_started_at_ms,
             d.state, d.reason, d.audio_path IS NOT NULL, d.owner_pid, d.owner_started_at_ms, d.prior_state
      FROM session_diarization d JOIN sessions s ON s.id = d.session_id
      WHERE d.state IN ('pending', 'running', 'failed')
      ORDER BY s.started_at_ms DESC, s.id DESC
      """;
    var pending = new List<PendingDiarization>();
    using (var reader = command.ExecuteReader())
    {
      while (reader.Read())
      {
        // A session in state recording is skipped only while its owner is alive, so a recording
        // left locked by a dead process is listed. A running diarization is skipped if its owner
        // is alive or it keeps a prior_state; a running one with a dead owner and no prior_state
        // is listed.
        if (IsRecordingNow(reader) || IsOtherUserRun(reader))
          continue;

        pending.Add(new PendingDiarization(
          reader.GetInt64(0),
          reader.GetString(1),
          DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2))
            .ToOffset(TimeSpan.FromMinutes(reader.GetInt64(3))),
          DiarizationRows.StateFromColumn(reader.GetString(7)),
          DiarizationRows.ReasonFromColumn(reader.IsDBNull(8) ? null : reader.GetString(8)),
          reader.GetInt64(9) != 0));
      }
    }

    _logger.LogInformation(
      "Ожидают разметки: {Count} за {ElapsedMs} мс",
      pending.Count, Stopwatch.GetElapsedTime(stopwatch).TotalMilliseconds);
    return pending;
  }

  /// <summary>
  /// Запись идёт по-настоящему сейчас, а не осталась запертой после прежнего сбоя.
  /// </summary>
  private bool IsRecordingNow(SqliteDataReader reader)
    => reader.GetString(4) == "recording" && IsOwnerAlive(reader, pidColumn: 5, startColumn: 6);

  /// <summary>
  /// Разметка уже идёт: её владелец жив или у неё сохранено прежнее состояние.
  /// </summary>
  private bool IsOtherUserRun(SqliteDataReader reader)
    => reader.GetString(7) == "running"
       && (IsOwnerAlive(reader, pidColumn: 10, startColumn: 11) || !reader.IsDBNull(12));

  private bool IsOwnerAlive(SqliteDataReader reader, int pidColumn, int startColumn)
  {
    // With no stored pid the owner counts as not alive, and Liveness is not asked. The start time
    // is optional and is passed along with the pid when it is present.
    if (reader.IsDBNull(pidColumn))
      return false;

    DateTimeOffset? ownerStartedAt = reader.IsDBNull(startColumn)
      ? null
      : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(startColumn));
    return Liveness.IsAlive((int)reader.GetInt64(pidColumn), ownerStartedAt);
  }
}
