using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Один шаг обновления схемы хранилища с версии <paramref name="FromVersion"/> на <paramref name="ToVersion"/>.
/// </summary>
/// <param name="FromVersion">Версия схемы до шага.</param>
/// <param name="ToVersion">Версия схемы после шага.</param>
/// <param name="Name">Имя шага для журнала и сообщений об ошибке.</param>
/// <param name="Apply">Изменение схемы и данных внутри транзакции шага.</param>
/// <param name="DisableForeignKeys">Шаг пересоздаёт таблицы: внешние ключи на время шага выключены и проверяются после него.</param>
internal sealed record StoreMigration(
    int FromVersion,
    int ToVersion,
    string Name,
    Action<SqliteConnection, SqliteTransaction> Apply,
    bool DisableForeignKeys = false)
{
    /// <summary>Таблицы, в которых шаг может законно уменьшить число строк.</summary>
    public IEnumerable<string>? MayShrinkTables { get; init; }
}
