/*
 * Decides whether the stored audio of one session input can be used for labeling, working inside
 * the caller's open transaction. Find runs its checks in a fixed order: session-level deletion,
 * then the audio_files row for the requested channel, its format, its completeness and duration,
 * and finally whether the file is on disk. The first check that fails returns a choice holding
 * only a reason text. A choice with a path and a duration is returned only when every check
 * passes.
 */
using System.Data.Common;
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Выбор звука запрошенного входа из БД: нужен и команде разметки, и рабочему потоку.
/// </summary>
internal static class StoredAudioSelection
{
    /// <summary>Текст причины, когда брать звук собеседников неоткуда.</summary>
    public const string NoAudioReason =
        "Звука собеседников для разметки нет: он стёрт после прошлой разметки или не записывался.";

    /// <summary>Текст причины, когда брать звук микрофона неоткуда.</summary>
    public const string NoMicAudioReason =
        "Звука микрофона для разметки нет: он стёрт после прошлой разметки или не записывался.";

    /// <summary>
    /// Пригодный звук входа клиента в транзакции: запись целая, формат опус, файл на диске.
    /// <paramref name="channel"/> по умолчанию — вход созвона (старый рантайм знает только его);
    /// по микрофон идёт новый.
    /// </summary>
    public static StoredAudioChoice Find(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        string rootDirectory,
        AudioChannelKind channel = AudioChannelKind.Loopback)
    {
        string? audioMode;
        bool deleted;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT audio_mode, audio_deleted_at_ms IS NOT NULL FROM sessions WHERE id = $id";
            command.Parameters.AddWithValue("$id", sessionId);
            using SqliteDataReader reader = command.ExecuteReader();
            reader.Read();
            audioMode = reader.IsDBNull(0) ? null : reader.GetString(0);
            // The second column is a SQLite boolean expression that comes back as 1 or 0, so
            // deletion is read as an integer.
            deleted = reader.GetInt64(1) == 1;
        }

        // Deletion is checked before audio_files is read, so a deleted session reports deletion
        // even if a file row still exists.
        if (deleted)
        {
            return Missing("звук созвона удалён (sessions delete-audio)");
        }

        string? path = null;
        string? format = null;
        string? state = null;
        long? durationMs = null;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                "SELECT path, format, state, duration_ms FROM audio_files "
                + "WHERE session_id = $id AND channel = $channel";
            command.Parameters.AddWithValue("$id", sessionId);
            // The channel is bound as the enum's integer value.
            command.Parameters.AddWithValue("$channel", (int)channel);
            using SqliteDataReader reader = command.ExecuteReader();
            // Only the first matching row is read; when there is none, path stays null and the
            // missing-row branch below applies.
            if (reader.Read())
            {
                path = reader.GetString(0);
                format = reader.GetString(1);
                state = reader.GetString(2);
                durationMs = reader.IsDBNull(3) ? null : reader.GetInt64(3);
            }
        }

        if (path is null)
        {
            // With no file row, the reason depends on the session's mode: "not_stored" sessions
            // get their own text, and all others get the text for the requested channel.
            return audioMode == "not_stored"
                ? Missing(
                    "звук созвона не хранился (запись с --no-save-audio), а звук для разметки стёрт "
                    + "или не записывался")
                : Missing(channel == AudioChannelKind.Microphone ? NoMicAudioReason : NoAudioReason);
        }

        // Only this exact format string passes; any other value, such as the WAV format named in
        // the reason, is rejected.
        if (format != "ogg/opus/16000/1")
        {
            return Missing("звук записан в старом формате WAV и для разметки не используется");
        }

        // The row needs both the "complete" state and a known duration, because that duration
        // becomes the choice's Duration.
        if (state != "complete" || durationMs is null)
        {
            return Missing(
                $"звук созвона записан не полностью (сбой записи) и для разметки не используется; "
                + $"удалить: sessions delete-audio {sessionId}");
        }

        string? fullPath = DiarizationRows.ResolveAudioPath(rootDirectory, path);
        if (fullPath is null || !File.Exists(fullPath))
        {
            return Missing("файл звука не найден — store check");
        }

        // For example, a duration_ms of 90500 gives a Duration of 1 minute 30.5 seconds.
        return new StoredAudioChoice(fullPath, TimeSpan.FromMilliseconds(durationMs.Value), null);
    }

    private static StoredAudioChoice Missing(string reason) => new(null, null, reason);
}

/// <summary>Результат выбора звука; <see cref="Path"/> задан только когда брать его можно.</summary>
internal readonly record struct StoredAudioChoice(string? Path, TimeSpan? Duration, string? MissingReason)
{
    /// <summary>
    /// Usability depends on Path alone; Missing always leaves Path null and sets a reason.
    /// </summary>
    public bool IsUsable => Path is not null;
}
