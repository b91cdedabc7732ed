/*
 * Runs three maintenance steps in a fixed order on an already open connection: optimizing the
 * full-text index, truncating the write-ahead log, then an incremental vacuum. Only the
 * checkpoint's outcome is reported back.
 */
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

internal static class StorePurge
{
    public static bool Run(SqliteConnection connection)
    {
        // Inserting 'optimize' into an FTS5 table's own hidden column merges the index's segments
        // rather than adding a row.
        Execute(
            connection,
            "INSERT INTO utterance_search (utterance_search) VALUES ('optimize')"
        );
        bool checkpointed;
        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
            using SqliteDataReader reader = command.ExecuteReader();
            checkpointed = reader.Read() && reader.GetInt64(0) == 0;
        }
        // This releases free pages only when the database uses incremental auto_vacuum.
        Execute(connection, "PRAGMA incremental_vacuum");
        return checkpointed;
    }

    private static void Execute(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}
