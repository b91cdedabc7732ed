/*
 * Writes one audio track per session and channel into the audio_files table and builds the
 * matching stored-file description from a scanned file. Register runs inside the caller's
 * transaction, and a row already present for the same session and channel is left unchanged.
 * ToStored turns the slash-separated relative path into an absolute path under the root, using the
 * platform separator. Both methods keep a duration only for complete files.
 */
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Регистрация файлов аудио: один файл канала на сессию; <c>ON CONFLICT DO NOTHING</c>
/// не перезаписывает уже зарегистрированную запись.
/// </summary>
internal static class AudioFileRegistry
{
    public static void Register(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long sessionId,
        ScannedAudioFile file)
    {
        using var command = connection.CreateCommand();
        // Binding the caller's transaction makes the insert commit or roll back together with the
        // caller's other writes on the same connection.
        command.Transaction = transaction;
        command.CommandText =
            """
            INSERT INTO audio_files (session_id, channel, path, format, bytes, duration_ms, state)
            VALUES ($session, $channel, $path, $format, $bytes, $duration, $state)
            ON CONFLICT (session_id, channel) DO NOTHING
            """;
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$channel", (int)file.Channel);
        command.Parameters.AddWithValue("$path", file.RelativePath);
        command.Parameters.AddWithValue("$format", file.Format);
        command.Parameters.AddWithValue("$bytes", file.Bytes);
        // A file that is not Complete, or has no known duration, stores NULL. For example, an
        // Incomplete Opus file gets NULL even if a duration was measured.
        command.Parameters.AddWithValue(
            "$duration",
            file.State == StoredAudioState.Complete && file.Duration is { } duration
                ? (long)duration.TotalMilliseconds
                : DBNull.Value);
        command.Parameters.AddWithValue("$state", StoredAudioColumns.ToColumn(file.State));
        command.ExecuteNonQuery();
    }

    /// <summary>Сведения о файле для сверки (разрешение абсолютного пути — от корня).</summary>
    public static StoredAudioFile ToStored(
        string rootDirectory,
        ScannedAudioFile file,
        TimeSpan? failedAt = null) =>
        new(
            file.Channel,
            file.RelativePath,
            Path.Combine(rootDirectory, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)),
            file.Format,
            file.Bytes,
            file.State == StoredAudioState.Complete ? file.Duration : null,
            true,
            file.State,
            failedAt);
}
