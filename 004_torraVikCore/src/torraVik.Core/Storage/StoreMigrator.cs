using System.Data;
using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>
/// Переносит файл хранилища на новую схему в копии рядом: шаги переноса выполняются на копии,
/// копия проверяется и только потом ставится на место старого файла, а старый файл остаётся
/// резервной копией. Любой сбой до замены затрагивает только копию.
/// </summary>
internal static class StoreMigrator
{
    /// <summary>Один мегабайт в байтах.</summary>
    private const long BytesPerMegabyte = 1024L * 1024;

    /// <summary>Запас свободного места поверх размера базы с десятой частью сверху.</summary>
    private const long ReserveBytes = 16L * 1024 * 1024;

    /// <summary>Код Windows ERROR_DISK_FULL: на диске нет места.</summary>
    private const int ErrorDiskFull = 112;

    /// <summary>Номер ошибки <c>SQLITE_FULL</c>.</summary>
    private const int SqliteFull = 13;

    /// <summary>Номер ошибки <c>SQLITE_BUSY</c>.</summary>
    private const int SqliteBusy = 5;

    /// <summary>Номер ошибки <c>SQLITE_LOCKED</c>.</summary>
    private const int SqliteLocked = 6;

    /// <summary>
    /// Ключевые таблицы: после переноса ни одна не должна потерять строки, если шаг не разрешил
    /// её сокращение.
    /// </summary>
    private static readonly string[] KeyTables =
    [
        "sessions",
        "session_channels",
        "speakers",
        "utterances",
        "session_events",
        "audio_files",
        "session_diarization",
        "session_overlaps",
        "overlap_moments",
        "overlap_moment_voices",
    ];

    /// <summary>
    /// Переносит <paramref name="databasePath"/> со схемы <paramref name="fromVersion"/> на схему
    /// <paramref name="toVersion"/> последовательными шагами на копии; каждый шаг идёт в своей
    /// транзакции, затем копии проставляются отметки о переносе (<see cref="StoreMeta"/>), проверяется
    /// целостность, и копия ставится на место прежнего файла, а он остаётся резервной копией
    /// <c>*.v{fromVersion}.bak</c>. При ошибке до замены копия стирается, прежний файл нетронут.
    /// </summary>
    /// <exception cref="ArgumentNullException">Не задан параметр <paramref name="steps"/>, <paramref name="timeProvider"/> или <paramref name="logger"/>.</exception>
    /// <exception cref="SessionStoreException">Занято, нет места, повреждено или шаг не удался.</exception>
    public static void Migrate(
        string databasePath,
        int fromVersion,
        int toVersion,
        IReadOnlyList<StoreMigration> steps,
        TimeProvider timeProvider,
        MigrationFaults? faults,
        ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);

        // The whole chain is checked before any file is touched, so a gap in the steps fails with
        // the store and its directory unchanged.
        var chain = BuildChain(databasePath, steps, fromVersion, toVersion);
        var startedAt = timeProvider.GetTimestamp();
        // The copy's own -wal and -shm files take this name plus a suffix, which is why clean-up
        // erases by the ".migrating*" pattern.
        var migrating = databasePath + ".migrating";

        try
        {
            // The stamp returned here was taken while the copy was made, so it describes exactly
            // the bytes that were copied.
            var stamp = BuildVerifiedCopy(databasePath, migrating, fromVersion, toVersion, chain, timeProvider, faults, logger);
            Abandon(faults, MigrationPoint.AfterSteps);
            // This check runs after the steps because they can take a long time. Any write to the
            // old file in that window makes the copy stale, and it is thrown away.
            VerifyUnchanged(databasePath, stamp);
        }
        catch (MigrationAbandonedException)
        {
            // A test abandonment skips clean-up on purpose. The files stay as an interrupted run
            // would leave them, so Recover can be exercised on them.
            throw;
        }
        catch (Exception error)
        {
            EraseMigratingFiles(databasePath, logger);
            // Errors already worded as store errors pass through unchanged; SQLite and I/O errors
            // are mapped to a reason code.
            throw (error as SessionStoreException) ?? Translate(databasePath, error);
        }

        // Replace sits outside the try because it does its own clean-up. After its first rename
        // the old file sits only in .bak. Erasing the copy at that point, as the catch above does,
        // would leave no database at all.
        Replace(databasePath, migrating, BackupPath(databasePath, fromVersion), faults, logger);
        logger.LogInformation(
            "Хранилище перенесено со схемы {From} на {To} за {Seconds:F1} с",
            fromVersion,
            toVersion,
            timeProvider.GetElapsedTime(startedAt).TotalSeconds);
    }

    /// <summary>
    /// Проверяет, что есть непрерывная цепочка шагов со схемы <paramref name="from"/> до
    /// <paramref name="to"/>, и выбирает её по порядку.
    /// </summary>
    /// <exception cref="SessionStoreException">Нет шага для очередной схемы или шаг выходит за целевую.</exception>
    private static List<StoreMigration> BuildChain(
        string databasePath,
        IReadOnlyList<StoreMigration> steps,
        int from,
        int to)
    {
        var chain = new List<StoreMigration>();
        var version = from;
        while (version < to)
        {
            // If two steps share a FromVersion, the first in the list wins.
            var step = steps.FirstOrDefault(item => item.FromVersion == version);
            // ToVersion must be strictly greater, so the loop always ends. A step that jumps past
            // the target is rejected rather than overshooting. When from >= to, the chain is
            // empty.
            if (step is null || step.ToVersion <= version || step.ToVersion > to)
            {
                throw Failed(databasePath, $"step: нет шага переноса со схемы {version}");
            }

            chain.Add(step);
            version = step.ToVersion;
        }

        return chain;
    }

    /// <summary>
    /// Полностью готовит перенесённую и проверенную копию рядом с рабочей базой. Ошибки здесь
    /// разбираются в <see cref="Migrate"/> и не затрагивают рабочую базу.
    /// </summary>
    /// <exception cref="SessionStoreException">Не сведён журнал, нет места или ошибка SQLite.</exception>
    private static FileStamp BuildVerifiedCopy(
        string databasePath,
        string migrating,
        int fromVersion,
        int toVersion,
        List<StoreMigration> chain,
        TimeProvider timeProvider,
        MigrationFaults? faults,
        ILogger logger)
    {
        // Leftovers of an earlier run go first. Otherwise File.Copy below would refuse an existing
        // .migrating, and SQLite could read a stale .migrating-wal as the copy's journal.
        EraseMigratingFiles(databasePath, logger);
        // A missing file is not treated as busy here; the later steps fail on it instead.
        EnsureNotInUse(databasePath);
        // Committed data may still sit only in the -wal file. Copying the main file alone without
        // this checkpoint would lose it.
        CheckpointAndClose(databasePath);
        EnsureSpace(databasePath, faults);

        FileStamp stamp;
        // Holding this handle with read-only sharing keeps other processes from opening the file
        // for writing while the stamp and copy are taken.
        using (new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, bufferSize: 1))
        {
            // A journal that filled up again after the checkpoint holds data the copy would miss.
            if (WalHasData(databasePath))
            {
                throw Failed(databasePath, "busy: хранилище используется другой программой (журнал не пуст)");
            }

            stamp = Stamp(databasePath);
            // overwrite: false makes a leftover copy that could not be erased fail the run instead
            // of being mixed with the new one.
            File.Copy(databasePath, migrating, overwrite: false);
        }

        Abandon(faults, MigrationPoint.AfterCopy);
        RunStepsAndVerify(databasePath, migrating, fromVersion, toVersion, chain, timeProvider, faults);
        // This runs after RunStepsAndVerify has disposed its connection. A non-empty -wal left at
        // that point throws IOException, which Migrate translates.
        DropEmptySidecars(migrating);
        return stamp;
    }

    /// <summary>
    /// Открывает копию, по порядку применяет к ней цепочку шагов, ставит отметку о переносе,
    /// проверяет результат и сводит журнал копии.
    /// </summary>
    private static void RunStepsAndVerify(
        string databasePath,
        string migrating,
        int fromVersion,
        int toVersion,
        List<StoreMigration> chain,
        TimeProvider timeProvider,
        MigrationFaults? faults)
    {
        using var connection = OpenPlain(migrating);
        // Counts are taken before the first step, so Verify compares against the schema as copied.
        var before = CountKeyRows(connection);
        for (var index = 0; index < chain.Count; index++)
        {
            RunStep(databasePath, connection, chain[index], index + 1, faults);
        }

        // The marker is written after every step has committed. Recover trusts a .migrating file
        // only if it carries migrated_from, so a copy cut off mid-chain is never put in place.
        WriteMarker(connection, fromVersion, timeProvider);
        Verify(databasePath, connection, toVersion, before, chain);
        // Only the main file is moved into place, so the copy's journal has to be folded into it
        // first.
        Execute(connection, "PRAGMA wal_checkpoint(TRUNCATE)");
    }

    /// <summary>Выполняет один шаг в своей транзакции и проверяет внешние ключи.</summary>
    /// <exception cref="SessionStoreException">Шаг не удался или нарушил внешние ключи.</exception>
    private static void RunStep(
        string databasePath,
        SqliteConnection connection,
        StoreMigration step,
        int number,
        MigrationFaults? faults)
    {
        if (step.DisableForeignKeys)
        {
            Execute(connection, "PRAGMA foreign_keys = OFF");
        }

        try
        {
            using (var transaction = connection.BeginTransaction())
            {
                // The fault is raised inside the transaction so that the rollback path is what
                // gets tested.
                if (faults?.ThrowInStep == number)
                {
                    throw new InvalidOperationException("Подставной сбой шага переноса (тест)");
                }

                step.Apply(connection, transaction);
                // The version is written in the step's own transaction, so a step and its version
                // number commit or roll back together.
                Execute(connection, "PRAGMA user_version = " + step.ToVersion.ToString(CultureInfo.InvariantCulture), transaction);
                transaction.Commit();
            }

            // With enforcement off, a step can commit dangling references. They are caught here,
            // after the commit, and the whole copy is discarded.
            if (step.DisableForeignKeys && HasForeignKeyViolations(connection))
            {
                throw Failed(databasePath, $"step {number}: после шага нарушены внешние ключи ({step.Name})");
            }
        }
        catch (SessionStoreException)
        {
            throw;
        }
        catch (Exception error)
        {
            throw Failed(databasePath, $"step {number}: шаг {step.Name} не выполнен", error);
        }
        finally
        {
            if (step.DisableForeignKeys)
            {
                Execute(connection, "PRAGMA foreign_keys = ON");
            }
        }
    }

    /// <summary>
    /// В отдельной транзакции ставит отметку о переносе: исходная схема и момент переноса
    /// в формате <see cref="DateTimeOffset"/> с часовым поясом в конце.
    /// </summary>
    private static void WriteMarker(SqliteConnection connection, int fromVersion, TimeProvider timeProvider)
    {
        using var transaction = connection.BeginTransaction();
        StoreMeta.Set(connection, "migrated_from", fromVersion.ToString(CultureInfo.InvariantCulture), transaction);
        StoreMeta.Set(
            connection,
            "migrated_at",
            timeProvider.GetLocalNow().ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
            transaction);
        transaction.Commit();
    }

    /// <summary>Проверяет перенесённую копию до её включения вместо старого файла.</summary>
    /// <exception cref="SessionStoreException">Нарушена целостность, нет связей или исчезли строки.</exception>
    private static void Verify(
        string databasePath,
        SqliteConnection connection,
        int toVersion,
        Dictionary<string, long> before,
        List<StoreMigration> chain)
    {
        // integrity_check returns the single row "ok" only when it finds no problems; otherwise
        // the first row holds an error text.
        if (Scalar<string>(connection, "PRAGMA integrity_check") != "ok")
        {
            throw Failed(databasePath, "verify: integrity_check нашёл ошибки");
        }

        if (HasForeignKeyViolations(connection))
        {
            throw Failed(databasePath, "verify: foreign_key_check нашёл нарушения");
        }

        if (Scalar<long>(connection, "PRAGMA user_version") != toVersion)
        {
            throw Failed(databasePath, "verify: версия схемы копии не равна целевой");
        }

        // A table may shrink if any step in the chain lists it. A null list counts as empty.
        var shrinking = chain.SelectMany(step => step.MayShrinkTables ?? []).ToHashSet(StringComparer.Ordinal);
        var after = CountKeyRows(connection);
        foreach (var (table, count) in before)
        {
            // A key table that a step dropped counts as zero rows and fails unless allowed. Tables
            // that appear only after the steps are not checked.
            if (!shrinking.Contains(table) && after.GetValueOrDefault(table) < count)
            {
                throw Failed(databasePath, "verify: число строк ключевой таблицы уменьшилось");
            }
        }
    }

    /// <summary>Есть ли в базе хоть одно нарушение внешнего ключа (<c>foreign_key_check</c>).</summary>
    private static bool HasForeignKeyViolations(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA foreign_key_check";
        using var reader = command.ExecuteReader();
        // foreign_key_check returns one row per violation, so a single row is enough.
        return reader.Read();
    }

    /// <summary>Число строк каждой существующей ключевой таблицы; отсутствующую таблицу не считают.</summary>
    private static Dictionary<string, long> CountKeyRows(SqliteConnection connection)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var table in KeyTables)
        {
            var exists = Scalar<long>(
                connection,
                $"SELECT count(*) FROM sqlite_schema WHERE type = 'table' AND name = '{table}'");
            if (exists != 0)
            {
                counts[table] = Scalar<long>(connection, $"SELECT count(*) FROM \"{table}\"");
            }
        }

        return counts;
    }

    /// <summary>Не занято ли прежнее хранилище другой программой.</summary>
    /// <exception cref="SessionStoreException">Файл не открывается монопольно.</exception>
    private static void EnsureNotInUse(string databasePath)
    {
        try
        {
            // FileShare.None fails while any other handle to the file is open.
            using var exclusive = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.None, bufferSize: 1);
        }
        catch (IOException error) when (error is not FileNotFoundException and not DirectoryNotFoundException)
        {
            throw Failed(databasePath, "busy: хранилище занято другой программой", error);
        }
    }

    /// <summary>
    /// Сводит журнал старого файла, чтобы дальше копировать одну базу без журнала.
    /// </summary>
    /// <exception cref="SessionStoreException">Журнал не свёлся до конца: другой процесс держит файл.</exception>
    private static void CheckpointAndClose(string databasePath)
    {
        // Without -wal or -shm there is nothing to checkpoint, so the file is not opened at all.
        if (!File.Exists(databasePath + "-wal") && !File.Exists(databasePath + "-shm"))
        {
            return;
        }

        using var connection = OpenPlain(databasePath);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
        using var reader = command.ExecuteReader();
        // The first column of wal_checkpoint is non-zero when another connection kept the
        // checkpoint from completing.
        if (reader.Read() && reader.GetInt64(0) != 0)
        {
            throw Failed(databasePath, "busy: журнал базы не удалось свести (хранилище занято)");
        }
    }

    /// <summary>Проверяет, что свободного места хватает на размер базы с десятой частью сверху и резервом.</summary>
    /// <exception cref="SessionStoreException">Свободного места не хватает.</exception>
    private static void EnsureSpace(string databasePath, MigrationFaults? faults)
    {
        // For a 100 MB store, 100 × 1.1 + 16 = 126 MB has to be free.
        var needed = (long)Math.Ceiling(new FileInfo(databasePath).Length * 1.1) + ReserveBytes;
        // A test value replaces the real free space. When it cannot be determined (null), the
        // check is skipped.
        var free = faults?.FreeBytes ?? FreeBytes(databasePath);
        if (free is { } actual && actual < needed)
        {
            // The needed figure is rounded up and the free figure down; for example, 126.2 MB
            // needed is shown as 127.
            var neededMegabytes = (needed + BytesPerMegabyte - 1) / BytesPerMegabyte;
            var freeMegabytes = actual / BytesPerMegabyte;
            throw Failed(databasePath, $"noSpace: нужно {neededMegabytes} МБ, свободно {freeMegabytes} МБ");
        }
    }

    /// <summary>Свободное место на томе хранилища; <c>null</c>, если определить не удалось.</summary>
    private static long? FreeBytes(string databasePath)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(databasePath));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Переименовывает прежний файл в <c>*.v{version}.bak</c> и перемещает проверенную копию
    /// на место основной базы. Если копия не встала на место, прежний файл возвращается.
    /// </summary>
    /// <exception cref="SessionStoreException">Не удалось поставить копию или вернуть прежний файл.</exception>
    private static void Replace(
        string databasePath,
        string migrating,
        string backup,
        MigrationFaults? faults,
        ILogger logger)
    {
        try
        {
            // Замена идёт двумя переименованиями: либо прежний файл уже в .bak, а копия ещё в .migrating,
            // либо копия уже стала основной. После перезапуска такое состояние разбирает Recover.
            if (File.Exists(backup))
            {
                // File.Move does not overwrite, so an older backup of the same version is erased
                // first.
                SecureFileErase.Erase(backup);
            }

            File.Move(databasePath, backup);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The first rename failed, so the old file is still in place; only the copy is
            // removed.
            EraseMigratingFiles(databasePath, logger);
            throw Failed(databasePath, "replace: прежняя база не переименована", error);
        }

        // Between the renames the main path is empty, and Recover has to work out which file to
        // restore.
        Abandon(faults, MigrationPoint.BetweenRenames);

        try
        {
            File.Move(migrating, databasePath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            try
            {
                // If this restore fails too, the copy is deliberately left in .migrating. Recover
                // can then put the complete copy in place.
                File.Move(backup, databasePath);
            }
            catch (Exception restoreError) when (restoreError is IOException or UnauthorizedAccessException)
            {
                throw Failed(databasePath, "replace: перенесённая база не встала на место, прежняя оставлена в .bak", restoreError);
            }

            EraseMigratingFiles(databasePath, logger);
            throw Failed(databasePath, "replace: перенесённая база не встала на место", error);
        }
    }

    /// <summary>Прерывает перенос в тестовой точке, если она задана и совпадает.</summary>
    private static void Abandon(MigrationFaults? faults, MigrationPoint point)
    {
        if (faults?.AbandonAt == point)
        {
            throw new MigrationAbandonedException(point);
        }
    }

    /// <summary>
    /// Убеждается, что прежний файл не тронули и что в его журнал никто не писал, пока шла проверка копии.
    /// </summary>
    /// <exception cref="SessionStoreException">Базу или журнал изменили во время переноса.</exception>
    private static void VerifyUnchanged(string databasePath, FileStamp expected)
    {
        // Size and last write time catch writes to the main file. The journal check catches writes
        // that were not yet checkpointed.
        if (Stamp(databasePath) != expected || WalHasData(databasePath))
        {
            throw Failed(databasePath, "busy: хранилище изменилось во время переноса");
        }
    }

    /// <summary>Есть ли у базы несведённый журнал с данными.</summary>
    private static bool WalHasData(string databasePath)
    {
        var wal = databasePath + "-wal";
        return File.Exists(wal) && new FileInfo(wal).Length > 0;
    }

    /// <summary>
    /// Убирает пустые файлы журнала копии и требует, чтобы непустого журнала у копии не осталось.
    /// </summary>
    /// <exception cref="IOException">После переноса остался несведённый журнал.</exception>
    private static void DropEmptySidecars(string migrating)
    {
        foreach (var sidecar in new[] { migrating + "-wal", migrating + "-shm" })
        {
            if (File.Exists(sidecar) && new FileInfo(sidecar).Length == 0)
            {
                File.Delete(sidecar);
            }
        }

        if (File.Exists(migrating + "-wal"))
        {
            throw new IOException("Журнал копии не сведён");
        }
    }

    /// <summary>Снимает размер и время последней записи файла.</summary>
    private static FileStamp Stamp(string path)
    {
        var file = new FileInfo(path);
        return new FileStamp(file.Length, file.LastWriteTimeUtc);
    }

    /// <summary>
    /// Открывает существующую базу на чтение и запись без пула соединений, с проверкой внешних
    /// ключей и коротким ожиданием блокировки.
    /// </summary>
    private static SqliteConnection OpenPlain(string path)
    {
        // Pooling is off, so disposing really closes the file before it is moved or copied.
        // ReadWrite mode never creates a missing file. The one-second timeout turns a locked store
        // into a quick busy error.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            ForeignKeys = true,
            DefaultTimeout = 1,
        }.ToString());
        try
        {
            connection.Open();
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>Имя копии предыдущей схемы: <c>store.db.v{N}.bak</c>.</summary>
    private static string BackupPath(string databasePath, int version) =>
        databasePath + ".v" + version.ToString(CultureInfo.InvariantCulture) + ".bak";

    /// <summary>Ошибка переноса, хранилище не тронуто.</summary>
    private static SessionStoreException Failed(string databasePath, string reason, Exception? inner = null) =>
        StoreErrors.Create(
            StoreErrorCode.MigrationFailed,
            databasePath,
            $"перенос на новую схему не удался ({reason})",
            "Данные не изменены. Повторите запуск; если сбой повторяется, сохраните каталог хранилища и обратитесь в поддержку.",
            inner,
            true);

    /// <summary>Переводит ошибку SQLite или ввода-вывода в ошибку переноса.</summary>
    private static SessionStoreException Translate(string databasePath, Exception error) =>
        error switch
        {
            SqliteException { SqliteErrorCode: SqliteBusy or SqliteLocked } => Failed(databasePath, "busy: хранилище занято другой программой", error),
            SqliteException { SqliteErrorCode: SqliteFull } => Failed(databasePath, "noSpace: нет места на диске", error),
            SqliteException => Failed(databasePath, "io: ошибка базы данных при переносе", error),
            IOException { HResult: var hResult } when (hResult & 0xFFFF) == ErrorDiskFull => Failed(databasePath, "noSpace: нет места на диске", error),
            UnauthorizedAccessException or IOException => Failed(databasePath, "io: ошибка ввода-вывода при переносе", error),
            _ => Failed(databasePath, "io: непредвиденная ошибка при переносе", error),
        };

    /// <summary>Читает одно значение запроса.</summary>
    private static T Scalar<T>(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        return (T)Convert.ChangeType(command.ExecuteScalar(), typeof(T), CultureInfo.InvariantCulture)!;
    }

    /// <summary>Выполняет SQL без параметров.</summary>
    private static void Execute(SqliteConnection connection, string sql, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>Завершает прерванный перенос или возвращает единственную копию предыдущей схемы, если основной базы нет.</summary>
    /// <exception cref="SessionStoreException">Файл для восстановления есть, но встать на место не смог.</exception>
    public static void Recover(string databasePath, ILogger logger, int targetVersion = StoreSchema.CurrentSchemaVersion)
    {
        var directory = Path.GetDirectoryName(databasePath);
        if (directory is null || !Directory.Exists(directory))
        {
            return;
        }

        // Если основная база уже есть, она главнее любых переносов и резервных копий: убираются только
        // временные файлы переноса, резервные копии не трогаются.
        if (File.Exists(databasePath))
        {
            // An existing main database always wins. Backups are kept, and only temporary files
            // are erased.
            EraseMigratingFiles(databasePath, logger);
            return;
        }

        var migrating = databasePath + ".migrating";
        var backups = BackupFiles(databasePath, includeSidecars: false);
        try
        {
            // A complete copy takes priority over a backup because it already holds the migrated
            // data.
            if (File.Exists(migrating) && IsCompleteCopy(migrating, targetVersion))
            {
                // Копия полная и проверенная, но замена не завершилась: копия ставится на место основной базы.
                File.Move(migrating, databasePath);
                EraseMigratingFiles(databasePath, logger);
                logger.LogWarning("Хранилище: замена после переноса была прервана, перенесённая база поставлена на место");
                return;
            }

            // With several backups it is not known which one is current, so nothing is restored.
            // With none, nothing happens.
            if (backups.Count == 1)
            {
                File.Move(backups[0], databasePath);
                EraseMigratingFiles(databasePath, logger);
                logger.LogWarning("Хранилище: перенос был прерван, прежняя база возвращена на место");
                return;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw Failed(databasePath, "replace: восстановление после прерванного переноса не удалось", error);
        }

        if (backups.Count > 1)
        {
            logger.LogWarning("Хранилище: базы нет, копий прежних версий несколько ({Count}) — какую вернуть, неизвестно", backups.Count);
        }
    }

    /// <summary>Стирает резервные копии прежних версий вместе с их журналами.</summary>
    public static void EraseBackups(string databasePath, ILogger logger)
    {
        var erased = 0;
        var failed = 0;
        foreach (var file in BackupFiles(databasePath, includeSidecars: true))
        {
            // Each file with no problems counts as erased. Otherwise its problem count is added to
            // the failures.
            var result = SecureFileErase.Erase(file);
            failed += result.Problems.Count;
            erased += result.Problems.Count == 0 ? 1 : 0;
        }

        if (erased + failed > 0)
        {
            logger.LogInformation("Хранилище: копий прежней версии стёрто {Erased}, не удалось {Problems}", erased, failed);
        }
    }

    /// <summary>Стирает временные файлы переноса (<c>*.migrating*</c>) рядом с хранилищем.</summary>
    private static void EraseMigratingFiles(string databasePath, ILogger logger)
    {
        var directory = Path.GetDirectoryName(databasePath);
        if (directory is null || !Directory.Exists(directory))
        {
            return;
        }

        var problems = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, Path.GetFileName(databasePath) + ".migrating*"))
            {
                problems += SecureFileErase.Erase(file).Problems.Count;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            problems++;
        }

        if (problems > 0)
        {
            logger.LogWarning("Хранилище: временных копий переноса не удалось убрать: {Problems}", problems);
        }
    }

    /// <summary>
    /// Список резервных копий предыдущих схем рядом с хранилищем; при <paramref name="includeSidecars"/> — вместе с их журналами.
    /// </summary>
    private static List<string> BackupFiles(string databasePath, bool includeSidecars)
    {
        var directory = Path.GetDirectoryName(databasePath);
        if (directory is null || !Directory.Exists(directory))
        {
            return [];
        }

        var stem = Path.GetFileName(databasePath);
        // The glob alone would also match names such as ".vx.bak.old". The regex requires digits
        // and allows only -wal or -shm after .bak.
        var pattern = new System.Text.RegularExpressions.Regex(
            $"^{System.Text.RegularExpressions.Regex.Escape(stem)}\\.v\\d+\\.bak{(includeSidecars ? "(-wal|-shm)?" : string.Empty)}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        try
        {
            return Directory.EnumerateFiles(directory, stem + ".v*.bak*")
                .Where(file => pattern.IsMatch(Path.GetFileName(file)))
                .ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Есть ли у копии отметка о переносе, целевая схема и целостная разметка.</summary>
    private static bool IsCompleteCopy(string path, int targetVersion)
    {
        try
        {
            using var connection = OpenPlain(path);
            // quick_check runs first; it is cheaper than integrity_check and enough to reject a
            // truncated copy.
            return Scalar<string>(connection, "PRAGMA quick_check") == "ok"
                && Scalar<long>(connection, "PRAGMA user_version") == targetVersion
                && StoreMeta.Get(connection, "migrated_from") is not null;
        }
        catch (Exception error) when (error is SqliteException or InvalidOperationException or IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Признаки прежнего файла на диске: размер и время последней записи.
    /// </summary>
    /// <param name="Length">Размер в байтах.</param>
    /// <param name="LastWriteUtc">Дата последней записи в UTC.</param>
    private readonly record struct FileStamp(long Length, DateTime LastWriteUtc);
}
