/*
 * Wipes an application's user data in a fixed order: audio is overwritten, database files are
 * overwritten, app settings are deleted, and model, log and update directories are removed.
 * EraseAsync moves the blocking work onto the thread pool. Erase first records every location not
 * marked for erasure as skipped, then handles the rest grouped by kind, sending each one to a
 * handler for its kind. Every helper writes into one Tally that is shared across the whole run. At
 * the end the Tally becomes the report, and only counts are logged.
 */
using torraVik.Core.Storage;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Maintenance;

/// <summary>
/// Стирает данные пользователя: аудио сессий и файлы базы — перезаписью с последующим
/// удалением, настройки и служебные файлы приложения — обычным удалением,
/// каталоги моделей, журналов и обновлений — рекурсивным удалением.
/// </summary>
public sealed class UserDataEraser
{
    /// <summary>
    /// Names of the subdirectories under the app-data location that are removed whole, together
    /// with everything inside them.
    /// </summary>
    public const string LogsDirectoryName = "logs";
    public const string UpdatesDirectoryName = "updates";

    private readonly ILogger<UserDataEraser> _logger;
    /// <summary>
    /// Test hooks that are passed through to SecureFileErase. Null in production.
    /// </summary>
    private readonly EraseHooks? _hooks;

    /// <param name="logger">Журнал фиксирует только число перезаписанных и не
    /// перезаписанных байт и число проблем, без имён файлов.</param>
    public UserDataEraser(ILogger<UserDataEraser> logger) : this(logger, null)
    {
    }

    /// <param name="logger">Журнал.</param>
    /// <param name="hooks">Крючки теста для проверки ветки ошибок без
    /// прав суперпользователя.</param>
    internal UserDataEraser(ILogger<UserDataEraser> logger, EraseHooks? hooks)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        _hooks = hooks;
    }

    /// <summary>
    /// Стирает перечисленные места данных. Места, которые не стираются, попадают
    /// в отчёт как пропущенные без действий с файловой системой.
    /// </summary>
    public Task<UserDataEraseReport> EraseAsync(IReadOnlyList<UserDataLocation> locations, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(locations);
        if (cancellationToken.IsCancellationRequested)
        {
            // An already cancelled token gives a cancelled task before any thread-pool work is
            // queued. Cancellation after this point surfaces from Erase only at a boundary between
            // kinds.
            return Task.FromCanceled<UserDataEraseReport>(cancellationToken);
        }
        // Стирание -- тяжёлый блокирующий ввод вывод; выполняется в пуле потоков.
        return Task.Run(() => Erase(locations, cancellationToken), CancellationToken.None);
    }

    /// <summary>
    /// Runs on one pool thread, so the Tally needs no locking.
    /// </summary>
    private UserDataEraseReport Erase(IReadOnlyList<UserDataLocation> locations, CancellationToken cancellationToken)
    {
        var tally = new Tally();

        // Skipped locations keep their input order and cause no file-system access, whatever their
        // path is.
        foreach (var skipped in locations.Where(item => !item.Erase))
        {
            tally.Skipped.Add(skipped);
        }

        // Sorting by kind puts locations of the same kind next to each other. This lets the
        // cancellation check below run only between groups.
        var ordered = locations.Where(item => item.Erase).OrderBy(item => item.Kind).ToArray();
        UserDataKind? previous = null;
        foreach (var location in ordered)
        {
            // The check is skipped for the first location, because previous is still null, and
            // between locations of the same kind. As a result, a group that has started always
            // runs to the end.
            if (previous is { } kind && kind != location.Kind)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            previous = location.Kind;

            // A rejected path adds a problem and goes on with the next location. No exception is
            // thrown.
            if (!IsSafeDirectory(location.Path))
            {
                tally.Problems.Add($"Недопустимый путь каталога вида {location.Kind}: нужен полный путь не корня диска.");
                continue;
            }

            // A kind not listed here is passed over without adding a problem.
            switch (location.Kind)
            {
                case UserDataKind.Store:
                    EraseStore(Path.GetFullPath(location.Path), tally);
                    break;
                case UserDataKind.Models:
                    DeleteTree(Path.GetFullPath(location.Path), tally);
                    break;
                case UserDataKind.AppData:
                    EraseAppData(Path.GetFullPath(location.Path), tally);
                    break;
            }
        }

        var report = tally.ToReport();
        _logger.LogInformation(
            "Данные пользователя стёрты: звук {AudioBytes} Б (без перезаписи {NotOverwritten} Б), база {DatabaseBytes} Б, прочее {OtherBytes} Б, пропущено каталогов {Skipped}, проблем {Problems}, хранилище занято: {StoreInUse}",
            report.AudioBytes, report.AudioBytesNotOverwritten, report.DatabaseBytes, report.OtherBytes, report.Skipped.Count, report.Problems.Count, report.StoreInUse);
        return report;
    }

    /// <summary>
    /// Example: "C:\" has the root "C:\" and is rejected. "C:\Data\" trims to "C:\Data", which
    /// differs from its root, so it is accepted. A relative path such as "data" fails
    /// IsPathFullyQualified. A null root counts as accepted.
    /// </summary>
    private static bool IsSafeDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return false;
        }
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full);
        return root is null || !string.Equals(
            Path.TrimEndingDirectorySeparator(full),
            Path.TrimEndingDirectorySeparator(root),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The order matters. The database-in-use check comes first so nothing is touched while another
    /// process holds the store. Audio and database files are overwritten before DeleteTree removes
    /// the whole root. Bytes still present at that point are counted as OtherBytes.
    /// </summary>
    private void EraseStore(string root, Tally tally)
    {
        if (!Directory.Exists(root))
        {
            // Приложение ни разу не запускалось.
            return;
        }

        if (IsDatabaseInUse(Path.Combine(root, "torraVik.db")))
        {
            // Хранилище занято другим процессом: оно не трогается.
            tally.StoreInUse = true;
            return;
        }

        // The audio total includes bytes that were not overwritten. These are reported separately
        // in AudioBytesNotOverwritten.
        var audio = SecureFileErase.EraseDirectory(Path.Combine(root, "audio"), _hooks);
        tally.AudioBytes += audio.Bytes;
        tally.AudioBytesNotOverwritten += audio.BytesNotOverwritten;
        tally.Problems.AddRange(audio.Problems);

        foreach (var file in DatabaseFiles(root, tally))
        {
            var result = SecureFileErase.Erase(file, _hooks);
            // Only overwritten bytes are counted here. Example: Bytes 1000 and BytesNotOverwritten
            // 200 add 800.
            tally.DatabaseBytes += result.Bytes - result.BytesNotOverwritten;
            tally.Problems.AddRange(result.Problems);
            if (result.BytesNotOverwritten > 0)
            {
                // Пояснения к неперезаписанным байтам попадают в отчёт.
                tally.Problems.AddRange(result.Notes);
            }
        }

        DeleteTree(root, tally);
    }

    /// <summary>
    /// Занята ли база другим процессом: монопольное открытие (<see cref="FileShare.None"/>)
    /// не удаётся, пока файл держит кто-то ещё.
    /// </summary>
    private static bool IsDatabaseInUse(string databasePath)
    {
        try
        {
            if (!File.Exists(databasePath))
            {
                return false;
            }
            // A buffer size of 1 avoids allocating a buffer. The stream exists only to test the
            // lock and is closed at once.
            using var locked = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.None, 1);
            return false;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    /// <summary>
    /// The set is filled eagerly, so enumeration errors are caught here rather than later in the
    /// caller's loop. A file that matches several patterns appears once. If enumeration fails
    /// partway, the names already collected are still returned.
    /// </summary>
    private static IEnumerable<string> DatabaseFiles(string root, Tally tally)
    {
        var unique = new SortedSet<string>(StringComparer.Ordinal);
        try
        {
            // Файлы базы перечисляются по шаблонам хранилища.
            foreach (var pattern in SessionStore.DatabaseFilePatterns)
            {
                foreach (var file in Directory.EnumerateFiles(root, pattern, SearchOption.TopDirectoryOnly))
                {
                    unique.Add(file);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            tally.Problems.Add($"{root}: файлы базы не перечислены: {ex.Message}");
        }
        return unique;
    }

    /// <summary>
    /// A missing directory means there is nothing to do and adds no problem.
    /// </summary>
    private static void EraseAppData(string directory, Tally tally)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        var settingsFileName = "settings.json";
        var attemptsFileName = "diarization-attempts.json";
        var updateStateFileName = "update-state.json";

        // Listing fixed names costs nothing when the files are absent, because DeleteFile returns
        // quietly for a missing file.
        var namedFiles = new SortedSet<string>(StringComparer.Ordinal)
        {
            Path.Combine(directory, settingsFileName),
            Path.Combine(directory, settingsFileName + ".tmp"),
            Path.Combine(directory, attemptsFileName),
            Path.Combine(directory, attemptsFileName + ".tmp"),
            Path.Combine(directory, updateStateFileName),
            Path.Combine(directory, updateStateFileName + ".tmp"),
        };

        // Копии, отложенные при повреждении (<c>.bad-*</c>) и при переходе
        // на новую версию формата настроек (<c>.v*.bak</c>).
        try
        {
            foreach (var pattern in new[]
                     {
                         settingsFileName + ".bad-*",
                         updateStateFileName + ".bad-*",
                         settingsFileName + ".v*.bak",
                     })
            {
                foreach (var file in Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly))
                {
                    namedFiles.Add(file);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            tally.Problems.Add($"{directory}: файлы настроек не перечислены: {ex.Message}");
        }

        // Each file is deleted independently, so one failure does not stop the others.
        foreach (var file in namedFiles)
        {
            DeleteFile(file, tally);
        }

        // Журналы и загруженные обновления удаляются целиком.
        DeleteTree(Path.Combine(directory, LogsDirectoryName), tally);
        DeleteTree(Path.Combine(directory, UpdatesDirectoryName), tally);

        try
        {
            // Каталог удаляется, только если в нём ничего не осталось.
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                // Any unknown file left behind keeps the directory. This is not recorded as a
                // problem.
                Directory.Delete(directory, recursive: false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            tally.Problems.Add($"{directory}: каталог не удалён: {ex.Message}");
        }
    }

    /// <summary>
    /// The size is read before deletion and added only if the delete succeeds.
    /// </summary>
    private static void DeleteFile(string path, Tally tally)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            var size = new FileInfo(path).Length;
            File.Delete(path);
            tally.OtherBytes += size;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            tally.Problems.Add($"{path}: {ex.Message}");
        }
    }

    private static void DeleteTree(string directory, Tally tally)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        // Размер считается рекурсией заранее: после удаления каталога измерить нечего.
        var size = Measure(directory);
        try
        {
            Directory.Delete(directory, recursive: true);
            tally.OtherBytes += size;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Partial credit for what was actually removed. Example: 500 bytes before and 120
            // remaining adds 380. Math.Max keeps the total from going negative if the directory
            // grew meanwhile.
            tally.OtherBytes += Math.Max(0, size - Measure(directory));
            tally.Problems.Add($"{directory}: каталог не удалён: {ex.Message}");
        }
    }

    private static long Measure(string directory)
    {
        long total = 0;
        // Reparse points are skipped, so linked targets are neither followed nor counted.
        // Inaccessible entries are ignored instead of aborting the whole measurement.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", options))
            {
                // A file that vanishes or cannot be read adds nothing. Any error returns the
                // running total instead of failing.
                try { total += new FileInfo(file).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>
    /// A mutable accumulator passed to every helper. ToReport hands over its lists to the report.
    /// </summary>
    private sealed class Tally
    {
        public long AudioBytes, AudioBytesNotOverwritten, DatabaseBytes, OtherBytes;
        public bool StoreInUse;

        public List<UserDataLocation> Skipped { get; } = new();

        public List<string> Problems { get; } = new();

        public UserDataEraseReport ToReport()
        {
            return new UserDataEraseReport(AudioBytes, AudioBytesNotOverwritten, DatabaseBytes, OtherBytes, Skipped, Problems, StoreInUse);
        }
    }
}
