/*
 * Keeps a per-store JSON tally of failed background diarization runs for each session uid, with
 * the time of the last failure. Every public operation takes one semaphore first. Updates load the
 * whole file, apply a change to that store's session object, drop the store if it ends up empty,
 * then save through a temporary file. A missing, unreadable or wrong-version file reads as an
 * empty versioned root, and the next save overwrites it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Файл неудачных попыток фоновой разметки (<c>diarization-attempts.json</c> в папке настроек): по каждому
/// хранилищу — число неудач сессии (по её uid) и время последней. Пишется через <c>.tmp</c> и замену;
/// нечитаемый файл считается пустым и при следующей записи заменяется.
/// </summary>
public sealed class DiarizationAttemptsFile
{
    /// <summary>Имя файла в папке настроек.</summary>
    public const string FileName = "diarization-attempts.json";

    /// <summary>
    /// Load keeps a file only when its "version" is exactly this number. A file with version 2, for
    /// example, gets a warning and is treated as empty.
    /// </summary>
    private const int FormatVersion = 1;

    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly ILogger<DiarizationAttemptsFile> _logger;
    /// <summary>
    /// A single-permit semaphore that serializes reads and read-modify-write updates within this
    /// process. Without it, two concurrent RecordFailureAsync calls could both read a count of 2
    /// and both write 3.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public DiarizationAttemptsFile(string directory, TimeProvider timeProvider, ILogger<DiarizationAttemptsFile> logger)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        ArgumentNullException.ThrowIfNull(logger);
        _path = Path.Combine(directory, FileName);
        _time = timeProvider;
        _logger = logger;
    }

    /// <summary>Ключ хранилища: полный путь его корня без завершающего разделителя (на Windows — без учёта регистра).</summary>
    public static string StoreKey(string storeRoot)
    {
        ArgumentException.ThrowIfNullOrEmpty(storeRoot);
        // Example: "C:\Data\Store\" becomes "C:\Data\Store", and on Windows "C:\DATA\STORE".
        // Spellings that differ only in case or in a trailing separator therefore map to one key.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(storeRoot));
        return OperatingSystem.IsWindows() ? full.ToUpperInvariant() : full;
    }

    /// <summary>Число неудач по uid сессий хранилища.</summary>
    public async Task<IReadOnlyDictionary<string, int>> ReadAsync(string storeKey, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(storeKey);
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Session uids are compared exactly, with no case folding.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (Load()["stores"]?[storeKey] is JsonObject sessions)
            {
                foreach (var (uid, entry) in sessions)
                {
                    // Entries that are missing, non-numeric, zero or negative are skipped, so the
                    // result holds only positive counts.
                    if (entry?["failures"] is JsonValue value && value.TryGetValue(out int failures) && failures > 0)
                    {
                        counts[uid] = failures;
                    }
                }
            }

            return counts;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Записывает ещё одну неудачу сессии и возвращает их число.</summary>
    public Task<int> RecordFailureAsync(string storeKey, string sessionUid, CancellationToken cancellationToken)
        => UpdateAsync(storeKey, cancellationToken, sessions =>
        {
            // A missing session or an unreadable count starts from 0. A stored 2 becomes 3.
            var failures = sessions[sessionUid]?["failures"] is JsonValue value && value.TryGetValue(out int known) ? known : 0;
            failures++;
            // The whole entry is replaced, so any other fields on it are dropped. The timestamp
            // uses the round-trip "O" format in UTC.
            sessions[sessionUid] = new JsonObject
            {
                ["failures"] = failures,
                ["lastFailureAt"] = _time.GetUtcNow().ToString("O"),
            };
            return failures;
        });

    /// <summary>Снимает попытки сессии (разметка удалась).</summary>
    public Task ForgetAsync(string storeKey, string sessionUid, CancellationToken cancellationToken)
        => UpdateAsync(storeKey, cancellationToken, sessions => sessions.Remove(sessionUid) ? 1 : 0);

    /// <summary>Оставляет в хранилище только сессии из <paramref name="pendingUids"/>.</summary>
    public Task PruneAsync(string storeKey, IReadOnlyCollection<string> pendingUids, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(pendingUids);
        // The set gives fast membership checks, and duplicate uids collapse into one entry.
        var keep = pendingUids.ToHashSet(StringComparer.Ordinal);
        return UpdateAsync(storeKey, cancellationToken, sessions =>
        {
            // The list is built with ToList before any removal, so the JsonObject is not modified
            // while it is being enumerated.
            var gone = sessions.Select(pair => pair.Key).Where(uid => !keep.Contains(uid)).ToList();
            foreach (var uid in gone)
            {
                sessions.Remove(uid);
            }

            return gone.Count;
        });
    }

    /// <summary>
    /// Shared read-modify-write step: it runs under the lock, makes sure "stores" and the store's
    /// object exist, and passes that object to change. It returns change's result, and the file is
    /// written unless nothing existed before or after.
    /// </summary>
    private async Task<int> UpdateAsync(string storeKey, CancellationToken cancellationToken, Func<JsonObject, int> change)
    {
        ArgumentNullException.ThrowIfNull(storeKey);
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var root = Load();
            // A missing or non-object "stores" value is replaced with an empty object.
            if (root["stores"] is not JsonObject stores)
            {
                root["stores"] = stores = new JsonObject();
            }

            if (stores[storeKey] is not JsonObject sessions)
            {
                stores[storeKey] = sessions = new JsonObject();
            }

            // This is the count before the change. It is compared with the count after the change
            // to detect a pass that leaves an absent store absent.
            var count = sessions.Count;
            var result = change(sessions);
            // An emptied store is removed so the file does not collect empty objects.
            if (sessions.Count == 0)
            {
                stores.Remove(storeKey);
            }

            // Без изменений файл не переписывается (пустой проход по новому хранилищу).
            if (count == 0 && sessions.Count == 0 && !File.Exists(_path))
            {
                return result;
            }

            // Exceptions thrown by Save reach the caller, and the finally block still releases the
            // lock.
            Save(root);
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private JsonObject Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                // A missing file yields a fresh root in memory only. Nothing is written here.
                return new JsonObject { ["version"] = FormatVersion };
            }

            // The root must be a JSON object whose "version" reads as an int equal to
            // FormatVersion. Anything else falls through to the warning below.
            if (JsonNode.Parse(File.ReadAllText(_path)) is JsonObject root
                && root["version"] is JsonValue version && version.TryGetValue(out int number) && number == FormatVersion)
            {
                return root;
            }

            _logger.LogWarning("Файл попыток разметки не в своём формате: начинается заново");
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogWarning("Файл попыток разметки не прочитан ({ErrorType}): начинается заново", exception.GetType().Name);
        }

        return new JsonObject { ["version"] = FormatVersion };
    }

    private void Save(JsonObject root)
    {
        // Creates the settings folder if it does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".tmp";
        // The full content is written to ".tmp" first, so a failure during the write leaves the
        // existing file untouched. The overwrite move then replaces it.
        File.WriteAllText(temporary, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, _path, overwrite: true);
    }
}
