using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>Значения таблицы <c>meta</c> хранилища: строковые пары «ключ — значение».</summary>
internal static class StoreMeta
{
    /// <summary>Значение ключа <paramref name="key"/>; <see langword="null"/> — записи нет.</summary>
    /// <param name="connection">Открытое соединение.</param>
    /// <param name="key">Ключ.</param>
    /// <param name="transaction">Открытая на соединении транзакция, если есть.</param>
    public static string? Get(SqliteConnection connection, string key, SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrEmpty(key);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT value FROM meta WHERE key = $key";
        command.Parameters.AddWithValue("$key", key);
        return command.ExecuteScalar() is string value ? value : null;
    }

    /// <summary>Записывает значение ключа <paramref name="key"/>, заменяя прежнее.</summary>
    /// <param name="connection">Открытое соединение.</param>
    /// <param name="key">Ключ.</param>
    /// <param name="value">Значение.</param>
    /// <param name="transaction">Открытая на соединении транзакция, если есть.</param>
    public static void Set(SqliteConnection connection, string key, string value, SqliteTransaction? transaction = null)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
            INSERT INTO meta (key, value) VALUES ($key, $value)
            ON CONFLICT (key) DO UPDATE SET value = excluded.value
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", value);
        command.ExecuteNonQuery();
    }
}
