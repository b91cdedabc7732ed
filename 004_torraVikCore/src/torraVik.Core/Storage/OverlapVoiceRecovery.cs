using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace torraVik.Core.Storage;

/// <summary>Файл второго голоса в хранилище.</summary>
/// <param name="RelativePath">Относительный путь от корня хранилища — так он стоит в строке <c>overlap_moments.voice_path</c>.</param>
/// <param name="FullPath">Полный путь для чтения и стирания.</param>
/// <param name="Bytes">Размер файла в байтах.</param>
/// <param name="Duration">Длительность звучания.</param>
/// <param name="Exists">Файл есть на диске.</param>
public sealed record StoredOverlapVoiceFile(string RelativePath, string FullPath, long Bytes, TimeSpan Duration, bool Exists)
{
    /// <summary>Соседний файл первого голоса, если он есть на диске; иначе пусто.</summary>
    public StoredOverlapVoiceFile? FirstVoice
    {
        get
        {
            string firstRelative = OverlapVoiceRecovery.FirstVoiceRelativePathOf(RelativePath);
            // The helper only swaps the extension, so it gives the right answer for the full path
            // as well. For example, "audio/x/overlaps/7.opus" becomes
            // "audio/x/overlaps/7.first.opus".
            string firstFull = OverlapVoiceRecovery.FirstVoiceRelativePathOf(FullPath);
            // With no first-voice file on disk there is no pair, and the property returns null.
            if (!File.Exists(firstFull)) return null;
            long bytes = new FileInfo(firstFull).Length;
            // The first voice is given the second voice's Duration, and Exists is set to true
            // because the file was just found.
            return new StoredOverlapVoiceFile(firstRelative, firstFull, bytes, Duration, true);
        }
    }
}

/// <summary>Выбор первой автопроверкой.</summary>
/// <param name="FromSpeakerId">Прежний участник.</param>
/// <param name="FromCluster">Прежний кластер; пусто, когда отсчёт ещё не считался по записи.</param>
public sealed record StoredAutoMove(long FromSpeakerId, int? FromCluster);

/// <summary>Изменение, пришедшее подписчику потока спорных моментов.</summary>
public sealed record OverlapMomentChange(long SessionId, long MomentId, OverlapMomentState State, long Revision);

/// <summary>Итог правки слова второго голоса.</summary>
public sealed record SecondVoiceEditOutcome(long SessionId, long MomentId, UtteranceEditStatus Status, string? Text, long Revision);

/// <summary>Моменты, передаваемые обработчику. Сам обработчик живёт в прикладном слое.</summary>
/// <param name="SessionId">Сессия.</param>
/// <param name="MomentIds">Только <c>needs_review</c>.</param>
public sealed record OverlapAutoWork(long SessionId, IReadOnlyList<long> MomentIds);

/// <summary>Восстановление при открытии: снимает владельцев умерших процессов и стирает неучтённые файлы второго голоса.</summary>
internal static class OverlapVoiceRecovery
{
    public const string DirectoryName = "overlaps";

    /// <summary>Путь первого голоса получается из пути второго только заменой расширения – он лежит соседней парой и уходит вместе с ним. Принимает и относительный путь из строки,
    /// и полный: проверку на то, что файла на самом деле нет, делает вызывающий.</summary>
    public static string FirstVoiceRelativePathOf(string path) =>
        path.EndsWith(".first.opus", StringComparison.OrdinalIgnoreCase)
            ? path
            : path.EndsWith(".opus", StringComparison.OrdinalIgnoreCase) ? path[..^".opus".Length] + ".first.opus" : path;

    public static void Run(
        SqliteConnection connection,
        string storeRoot,
        IProcessLiveness liveness,
        ILogger logger,
        EraseHooks? erase = null)
    {
        ReleaseDeadOwners(connection, liveness, logger);
        EraseUnreferenced(connection, storeRoot, liveness, logger, erase);
    }

    /// <summary>Снимает старых владельцев – до стирания, иначе проверка занятости считает их владельцев живыми и стирание никогда не доходит до файла. Владелец со сдвигом времени создания –
    /// старый, какой бы ни был его номер.</summary>
    private static void ReleaseDeadOwners(SqliteConnection connection, IProcessLiveness liveness, ILogger logger)
    {
        // All owners are read before anything is updated, so no UPDATE runs while the reader on
        // this connection is still open.
        var owners = new List<(long SessionId, long Pid, long? StartedAtMs)>();
        using (var read = connection.CreateCommand())
        {
            read.CommandText = "SELECT session_id, owner_pid, owner_started_at_ms FROM session_overlaps WHERE owner_pid IS NOT NULL";
            using var reader = read.ExecuteReader();
            while (reader.Read())
                owners.Add((reader.GetInt64(0), reader.GetInt64(1), reader.IsDBNull(2) ? null : reader.GetInt64(2)));
        }
        foreach (var (sessionId, pid, startedAtMs) in owners)
        {
            DateTimeOffset? startedAt = startedAtMs.HasValue
                ? DateTimeOffset.FromUnixTimeMilliseconds(startedAtMs.Value)
                : null;
            if (liveness.IsAlive((int)pid, startedAt)) continue;
            using var clear = connection.CreateCommand();
            // The row is cleared only if it still holds the same pid and start time that were
            // read. If the session gained a new owner in between, nothing changes and nothing is
            // logged.
            clear.CommandText = """
                UPDATE session_overlaps SET owner_pid = NULL, owner_started_at_ms = NULL
                WHERE session_id = $s AND owner_pid = $pid AND owner_started_at_ms IS $started
                """;
            clear.Parameters.AddWithValue("$s", sessionId);
            clear.Parameters.AddWithValue("$pid", pid);
            // A missing start time is sent as DBNull, which makes the IS comparison in the query
            // match NULL.
            clear.Parameters.AddWithValue("$started", startedAtMs.HasValue ? startedAtMs.Value : DBNull.Value);
            if (clear.ExecuteNonQuery() > 0)
                logger.LogInformation("Обработка спорных моментов сессии #{SessionId} прервана аварией процесса: владелец снят", sessionId);
        }
    }

    /// <summary>Стирает файлы второго голоса, на которые не ссылается ни одна строка, в каталогах сессий без живого владельца, затем убирает опустевшие каталоги.</summary>
    private static void EraseUnreferenced(SqliteConnection connection, string storeRoot, IProcessLiveness liveness, ILogger logger, EraseHooks? erase)
    {
        string audioRoot = Path.Combine(storeRoot, "audio");
        if (!Directory.Exists(audioRoot)) return;

        // Busy uids are read after dead owners have been released, so only sessions with a live
        // owner are skipped.
        var busy = ReadBusyUids(connection, liveness);
        foreach (var (uid, path) in FindUnreferenced(connection, storeRoot, busy))
        {
            var result = SecureFileErase.Erase(path, erase);
            // The logged location names the uid directory and not the file path.
            SessionStore.LogErase(logger, $"audio/{uid}/{DirectoryName}", result);
            if (result.IsClean)
                logger.LogInformation("Неучтённый файл второго голоса стёрт при открытии: каталог {Directory}, {Bytes} Б", uid, result.Bytes);
        }

        foreach (string directory in Directory.EnumerateDirectories(audioRoot))
        {
            // Overlap directories of busy sessions are never removed, even when empty, because a
            // live owner may still write into them.
            if (busy.Contains(Path.GetFileName(directory))) continue;
            DiarizationRecovery.RemoveEmptyDirectory(Path.Combine(directory, DirectoryName));
        }
    }

    internal static List<(string Uid, string FullPath)> FindUnreferenced(SqliteConnection connection, string storeRoot, HashSet<string> skipUids)
    {
        var result = new List<(string, string)>();
        string audioRoot = Path.Combine(storeRoot, "audio");
        if (!Directory.Exists(audioRoot)) return result;
        var referenced = ReadReferenced(connection, storeRoot);
        foreach (string directory in Directory.EnumerateDirectories(audioRoot))
        {
            string uid = Path.GetFileName(directory);
            if (uid.EndsWith(".deleting", StringComparison.Ordinal)) continue;
            if (skipUids.Contains(uid)) continue;
            string overlapsDir = Path.Combine(directory, DirectoryName);
            if (!Directory.Exists(overlapsDir)) continue;
            foreach (string file in Directory.EnumerateFiles(overlapsDir))
            {
                // The file path is normalised with Path.GetFullPath so that it can be compared
                // with the resolved paths in the referenced set.
                if (!referenced.Contains(Path.GetFullPath(file))) result.Add((uid, file));
            }
        }
        return result;
    }

    /// <summary>Ссылкой считается и соседний файл первого голоса каждой записи.</summary>
    private static HashSet<string> ReadReferenced(SqliteConnection connection, string storeRoot)
    {
        // Case sensitivity of the comparison follows PathComparer. On Windows, "A.opus" and
        // "a.opus" count as the same reference.
        var referenced = new HashSet<string>(PathComparer);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT voice_path FROM overlap_moments WHERE voice_path IS NOT NULL";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            string relativePath = reader.GetString(0);
            string? resolved = DiarizationRows.ResolveAudioPath(storeRoot, relativePath);
            // A row whose path does not resolve protects no file, and its file is treated as
            // unreferenced.
            if (resolved is null) continue;
            referenced.Add(resolved);
            // The first-voice path is added even when no such file exists, and the extra entry
            // never matches a file.
            string? first = DiarizationRows.ResolveAudioPath(storeRoot, FirstVoiceRelativePathOf(relativePath));
            if (first is not null) referenced.Add(first);
        }
        return referenced;
    }

    internal static HashSet<string> ReadBusyUids(SqliteConnection connection, IProcessLiveness liveness)
    {
        var busy = new HashSet<string>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT s.uid, o.owner_pid, o.owner_started_at_ms
            FROM session_overlaps o JOIN sessions s ON s.id = o.session_id WHERE o.owner_pid IS NOT NULL
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            DateTimeOffset? startedAt = reader.IsDBNull(2) ? null : DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(2));
            // Only owners that are alive mark their uid as busy. Rows left with a dead owner do
            // not protect their directory.
            if (liveness.IsAlive((int)reader.GetInt64(1), startedAt)) busy.Add(reader.GetString(0));
        }
        return busy;
    }

    /// <summary>Пути хранилища сравнивают без учёта регистра на Windows, где файловая система его не различает, и различая везде.</summary>
    internal static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
}
