/*
 * Shared base for the storage tests. Each test gets a temporary store folder, opened before the
 * test and deleted after it. A call is recorded the way the program does it: `BeginSessionAsync`,
 * a `Running` state, one recognized line per second, then `Stopped` and completion. `Sql` edits
 * the database file directly, outside the store, to set up data the public path cannot create.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.Tests.Core.Storage;

// Временная папка хранилища и запись звонка так, как её ведёт программа: BeginSessionAsync и события расшифровки.
public abstract class StoreFolder : IAsyncLifetime
{
    /// <summary>
    /// A new temporary folder for each test class instance, and so for each test.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("torraVik-store-").FullName;

    /// <summary>
    /// Empty until `InitializeAsync`. Tests that close the store must reopen it so `DisposeAsync`
    /// has one to close.
    /// </summary>
    protected SessionStore Store { get; private set; } = null!;

    /// <summary>
    /// A new options object on each access, so `with` copies made by the tests do not leak into
    /// later opens.
    /// </summary>
    protected SessionStoreOptions Options => new() { RootDirectory = Root };

    public async Task InitializeAsync() => Store = await OpenAsync();

    /// <summary>
    /// The order matters: close the store, clear the SQLite pools so no handle keeps the file open,
    /// then delete the folder.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Store.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// Defaults to empty overrides, so real process liveness and no migration faults are used.
    /// </summary>
    internal Task<SessionStore> OpenAsync(StoreOpenOverrides? overrides = null) =>
        SessionStore.OpenAsync(Options, TimeProvider.System, NullLoggerFactory.Instance, overrides ?? new StoreOpenOverrides(), default);

    protected static SessionInfo Info(DateTimeOffset startedAt) => NewSession.DefaultInfo with { StartedAt = startedAt };

    /// <summary>Начинает звонок и пишет реплики: (канал, текст) по порядку, по секунде на реплику.</summary>
    protected static async Task<SessionRecorder> StartAsync(SessionStore store, DateTimeOffset startedAt,
        SessionRecordingOptions options, params (AudioChannelKind Channel, string Text)[] lines)
    {
        // The recorder starts the session and takes each transcript event in turn.
        var recorder = await store.BeginSessionAsync(Info(startedAt), options, default);
        await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Running), default);
        for (var index = 0; index < lines.Length; index++)
        {
            var (channel, text) = lines[index];
            // Line `i` starts at `i` seconds and lasts 0.9 s, and its event is stamped one second
            // after its start. For example, the second line (index 1) runs from 1.0 s to 1.9 s, is
            // reported at 2 s, and has sequence 2.
            var start = TimeSpan.FromSeconds(index);
            // The role follows the channel: microphone means `Me`, any other channel means
            // `Remote`.
            var role = channel == AudioChannelKind.Microphone ? SpeakerRole.Me : SpeakerRole.Remote;
            await recorder.WriteAsync(new UtteranceRecognized(start + TimeSpan.FromSeconds(1),
                new Utterance(index + 1, channel, role, start, start + TimeSpan.FromSeconds(0.9), text, TimeSpan.FromMilliseconds(80))), default);
        }

        // The recorder is left open. The caller must finish it or dispose it.
        return recorder;
    }

    /// <summary>Записывает звонок целиком и возвращает его номер.</summary>
    protected async Task<long> RecordAsync(DateTimeOffset startedAt, params (AudioChannelKind Channel, string Text)[] lines) =>
        await RecordAsync(startedAt, new SessionRecordingOptions(), lines);

    protected async Task<long> RecordAsync(DateTimeOffset startedAt, SessionRecordingOptions options,
        params (AudioChannelKind Channel, string Text)[] lines)
    {
        // The call lasts one second per line, which covers every line end.
        return await FinishAsync(await StartAsync(Store, startedAt, options, lines), lines.Length);
    }

    /// <summary>Останавливает запись звонка длиной <paramref name="seconds"/> секунд.</summary>
    protected static async Task<long> FinishAsync(SessionRecorder recorder, int seconds)
    {
        // The recorder is disposed even when an assertion fails.
        await using (recorder)
        {
            // The stop is written as an event before the session is completed, as in the live
            // pipeline.
            await recorder.WriteAsync(new SessionStateChanged(TimeSpan.FromSeconds(seconds), SessionState.Stopped), default);
            var completion = await recorder.CompleteAsync(TimeSpan.FromSeconds(seconds), default);
            Assert.Equal(StoredSessionState.Completed, completion.State);
            return recorder.SessionId;
        }
    }

    /// <summary>Выполняет SQL прямо на файле хранилища (подготовка данных, которых нет в публичном пути).</summary>
    protected void Sql(string sql, params (string Name, object Value)[] parameters)
    {
        // Without pooling, the connection releases the file when it is disposed. It runs beside
        // any open `Store`, not through it.
        using var connection = new SqliteConnection($"Data Source={Store.DatabasePath};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        // The text may hold several statements, and all of them are run.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A fixed start time with a +03:00 offset, so periods and ordering do not depend on when the
    /// tests run.
    /// </summary>
    protected static readonly DateTimeOffset Monday = new(2026, 3, 2, 10, 0, 0, TimeSpan.FromHours(3));
}

/// <summary>Процесс-владелец записи: живой или уже завершившийся.</summary>
internal sealed class FixedLiveness(bool alive) : IProcessLiveness
{
    /// <summary>
    /// Gives the same answer for every process id and start time.
    /// </summary>
    public bool IsAlive(int processId, DateTimeOffset? startedAt) => alive;
}
