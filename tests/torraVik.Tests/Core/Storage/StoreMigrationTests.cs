/*
 * Checks that `StoreMigrator` moves a store from schema 3 to the current schema 6 when the store
 * is opened. The result must have the same shape as a newly created store and keep the old call.
 * The tests also cover a failing step, too little free space, a refused migration, and runs
 * abandoned at several points that the next open must finish. Each test builds its schema 3 store
 * by cutting down a current store.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Storage;

namespace torraVik.Tests.Core.Storage;

// Перенос хранилища схемы 3 на текущую схему StoreMigrator'ом: итог, точки сбоя и возврат.
public sealed class StoreMigrationTests : StoreFolder
{
    /// <summary>
    /// Делает из нового хранилища с одним звонком хранилище схемы 3: без таблиц перекрытий и колонок
    /// переносов 5 и 6 (разметка остаётся с колонкой канала — перенос 5 её не читает).
    /// </summary>
    private async Task<long> MakeSchema3StoreAsync()
    {
        // The call is recorded through the public path, so the data to keep exists before the
        // downgrade.
        var id = await RecordAsync(Monday, (AudioChannelKind.Loopback, "Старый звонок"));
        // The store is closed so the schema can be changed underneath it.
        await Store.DisposeAsync();
        Sql("""
            DROP TABLE overlap_moment_voices; DROP TABLE overlap_moments; DROP TABLE session_overlaps; DROP TABLE overlap_voice_search;
            ALTER TABLE sessions DROP COLUMN retranscribed_at_ms;
            ALTER TABLE sessions DROP COLUMN mic_diarization;
            PRAGMA user_version = 3;
            """);
        // Releases pooled handles so the next open sees the downgraded file on its own.
        SqliteConnection.ClearAllPools();
        return id;
    }

    /// <summary>
    /// Produces one line for each schema object that is not internal to SQLite, sorted by name.
    /// Each line holds the object type and name, then its columns as
    /// `name:type:notnull:default:pk`. Objects with no column rows get an empty list through
    /// `coalesce`.
    /// </summary>
    private static string Shape(string databasePath)
    {
        // Opened read-only and without pooling, so reading the shape cannot change the file or
        // keep it open.
        using var connection = new SqliteConnection($"Data Source={databasePath};Mode=ReadOnly;Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT s.type || ' ' || s.name || ' ' || coalesce((SELECT group_concat(c.name || ':' || c.type || ':' || c."notnull" || ':' || coalesce(c.dflt_value, '') || ':' || c.pk, ',')
                                                               FROM pragma_table_xinfo(s.name) c), '')
            FROM sqlite_schema s WHERE s.name NOT LIKE 'sqlite_%' ORDER BY s.name
            """;
        using var reader = command.ExecuteReader();
        var lines = new List<string>();
        while (reader.Read()) lines.Add(reader.GetString(0));
        return string.Join('\n', lines);
    }

    [Fact]
    public async Task Schema3StoreIsMigratedToTheSchemaOfANewStore()
    {
        var id = await MakeSchema3StoreAsync();
        // A brand new store in a subfolder is opened and closed at once, only to serve as the
        // reference schema.
        var fresh = Path.Combine(Root, "fresh");
        await using (var created = await SessionStore.OpenAsync(new SessionStoreOptions { RootDirectory = fresh }, TimeProvider.System, NullLoggerFactory.Instance, default)) { }

        // Opening the schema 3 store at `Root` starts the migration.
        await InitializeAsync();

        var info = await Store.GetInfoAsync(default);
        Assert.Equal(6, info.SchemaVersion);
        Assert.Equal(3, info.MigratedFrom);
        Assert.Equal("Старый звонок", Assert.Single((await Store.GetSessionAsync(id)).Utterances).Text);
        // The migrated store must match the new one in every table, column, type, nullability,
        // default and key.
        Assert.Equal(Shape(Path.Combine(fresh, SessionStore.DatabaseFileName)), Shape(Store.DatabasePath));
        // A successful migration leaves no working copy or backup behind.
        Assert.Empty(Directory.GetFiles(Root, "*.migrating*").Concat(Directory.GetFiles(Root, "*.bak*")));
    }

    [Fact]
    public async Task FailedStepLeavesTheOldStoreAndOlderSchemaIsRefusedWithoutMigration()
    {
        await MakeSchema3StoreAsync();

        // A forced failure in step 2 is reported as `MigrationFailed`.
        var failed = await Assert.ThrowsAsync<SessionStoreException>(
            () => OpenAsync(new StoreOpenOverrides { MigrationFaults = new MigrationFaults(ThrowInStep: 2) }));
        Assert.Equal(StoreErrorCode.MigrationFailed, failed.Code);
        // Only the original database file is left in the root, with no working copy or backup.
        Assert.Equal([SessionStore.DatabaseFileName], Directory.GetFiles(Root).Select(Path.GetFileName));

        // With migration disallowed, an older schema is refused outright.
        var older = await Assert.ThrowsAsync<SessionStoreException>(() => SessionStore.OpenAsync(
            Options with { AllowMigration = false }, TimeProvider.System, NullLoggerFactory.Instance, default));
        Assert.Equal(StoreErrorCode.OlderSchema, older.Code);

        // 1024 free bytes is reported as too little space to migrate, before anything changes.
        var space = await Assert.ThrowsAsync<SessionStoreException>(
            () => OpenAsync(new StoreOpenOverrides { MigrationFaults = new MigrationFaults(FreeBytes: 1024) }));
        Assert.Equal(StoreErrorCode.MigrationFailed, space.Code);
        // The next open migrates for real and leaves a store for the shared cleanup.
        await InitializeAsync();
    }

    [Theory]
    [InlineData(MigrationPoint.AfterCopy)]
    [InlineData(MigrationPoint.AfterSteps)]
    [InlineData(MigrationPoint.BetweenRenames)]
    public async Task MigrationAbandonedAtAnyPointIsFinishedOnNextOpen(MigrationPoint point)
    {
        var id = await MakeSchema3StoreAsync();

        // The run stops at the given point with `MigrationAbandonedException`, the way a process
        // killed mid-migration would leave its files.
        await Assert.ThrowsAsync<MigrationAbandonedException>(
            () => OpenAsync(new StoreOpenOverrides { MigrationFaults = new MigrationFaults(AbandonAt: point) }));

        // The next normal open finishes the migration from whatever files were left.
        await InitializeAsync();
        Assert.Equal(6, (await Store.GetInfoAsync(default)).SchemaVersion);
        Assert.Single((await Store.GetSessionAsync(id)).Utterances);
        Assert.Empty(Directory.GetFiles(Root, "*.migrating*").Concat(Directory.GetFiles(Root, "*.bak*")));
    }
}
