/*
 * Erases diarization working-audio files, either a single path or every loopback and microphone
 * file found under two subfolders of a root directory. The bulk cleanup runs inside Task.Run. It
 * takes the session uid from each file's parent folder name and the channel from the file name.
 * When a SessionStore is given, it marks that channel's pending or running diarization as failed
 * before erasing the file. Each erase goes through SecureFileErase, and then the emptied session
 * folder is removed.
 */
using System.Threading;
using Microsoft.Data.Sqlite;
using torraVik.Core.Audio;
using torraVik.Core.Storage;

namespace torraVik.Core.Diarization;

/// <summary>Удаление файлов рабочего звука разметки.</summary>
public static class DiarizationCleanup
{
    /// <summary>Стирает файл и удаляет опустевшую папку сессии; возвращает, прошло ли стирание чисто (ошибка — <c>false</c>).</summary>
    public static bool TryDeleteFile(string path)
        => TryDeleteFile(path, null);

    /// <summary>
    /// Returns false for a blank or missing path without touching the disk, and also turns any
    /// exception from erasing or folder removal into false, so callers never see a throw from here.
    /// </summary>
    internal static bool TryDeleteFile(string path, EraseHooks? erase)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        try
        {
            var result = SecureFileErase.Erase(path, erase);
            DiarizationRecovery.RemoveEmptyDirectory(Path.GetDirectoryName(path));
            return result.IsClean;
        }
        catch { return false; }
    }

    /// <summary>Удаляет оставшиеся файлы рабочего звука под корневым каталогом; при заданном хранилище отмечает их разметку прерванной. Возвращает число удалённых файлов.</summary>
    public static async Task<int> CleanupOrphanFilesAsync(string rootDirectory, SessionStore? store = null, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        ct.ThrowIfCancellationRequested();
        // The token is checked before the work starts and before each file; a cancellation throws
        // out of the task, and the count of files already removed is lost.
        return await Task.Run(() =>
        {
            var removed = 0;
            // Both the format's own subfolder and the "audio" subfolder are searched recursively
            // with the same two file names.
            foreach (var folder in new[] { Path.Combine(rootDirectory, DiarizationAudioFormat.DirectoryName), Path.Combine(rootDirectory, "audio") })
            {
                if (!Directory.Exists(folder)) continue;
                foreach (var fileName in new[] { DiarizationAudioFormat.LoopbackFileName, DiarizationAudioFormat.MicFileName })
                {
                    string[] paths;
                    // A failed enumeration skips only this file name in this folder; the other
                    // name and folder are still processed.
                    try { paths = Directory.GetFiles(folder, fileName, SearchOption.AllDirectories); }
                    catch { continue; }
                    foreach (var path in paths)
                    {
                        ct.ThrowIfCancellationRequested();
                        // The uid is the immediate parent folder's name, e.g. a file in root/X/S1
                        // gives "S1".
                        var sessionUid = Path.GetDirectoryName(path) is { } dir ? Path.GetFileName(dir) : null;
                        var lostChannel = Path.GetFileName(path) == DiarizationAudioFormat.MicFileName
                            ? AudioChannelKind.Microphone
                            : AudioChannelKind.Loopback;
                        // Незавершённая разметка канала отмечается прерванной до удаления его файла.
                        if (store is not null && !string.IsNullOrWhiteSpace(sessionUid))
                            UpdateInterruptedState(store, sessionUid, lostChannel);
                        // Only a clean erase is counted; a file whose erase failed is neither
                        // counted nor retried here.
                        if (TryDeleteFile(path)) removed++;
                    }
                }
            }
            return removed;
        }, ct).ConfigureAwait(false);
    }

    private static void UpdateInterruptedState(SessionStore store, string sessionUid, AudioChannelKind channel)
    {
        try
        {
            using var connection = store.OpenConnection();
            using var tx = connection.BeginTransaction();
            using var find = connection.CreateCommand();
            find.Transaction = tx;
            find.CommandText = "SELECT id, state FROM sessions WHERE uid = $uid";
            find.Parameters.AddWithValue("$uid", sessionUid);
            long? sessionId = null;
            string? sessionState = null;
            using (var reader = find.ExecuteReader())
                if (reader.Read())
                {
                    sessionId = reader.GetInt64(0);
                    sessionState = reader.GetString(1);
                }
            // With no matching session, or a session still in the Recording state, it returns
            // without committing, and the disposed transaction leaves the database unchanged.
            if (sessionId is not { } id || sessionState == SessionStates.Recording) return;
            using var update = connection.CreateCommand();
            update.Transaction = tx;
            // Only rows for this channel that are still pending or running change; the channel is
            // bound as the enum's integer value, and finished rows keep their state and path.
            update.CommandText = """
UPDATE session_diarization
SET state = 'failed', reason = 'interrupted', audio_path = NULL, audio_bytes = NULL,
    owner_pid = NULL, owner_started_at_ms = NULL
WHERE session_id = $id AND channel = $channel AND state IN ('pending', 'running')
""";
            update.Parameters.AddWithValue("$id", id);
            update.Parameters.AddWithValue("$channel", (int)channel);
            update.ExecuteNonQuery();
            tx.Commit();
        }
        // Ошибка отметки не мешает удалению файла.
        catch { }
    }
}
