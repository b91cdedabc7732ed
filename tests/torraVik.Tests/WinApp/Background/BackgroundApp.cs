using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using torraVik.Core.Update;
using torraVik.Network.Updates;
using torraVik.WinApp;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;

namespace torraVik.Tests.WinApp.Background;

/// <summary>
/// Службы приложения, собранные его композицией (<see cref="WinAppServices"/>) в клоне-однодневке (корень с torraVik.slnx,
/// хранилище и модели клона). Исполнители разметки и наложений — сама программа (torraVik.MauiApp, собранная рядом с
/// тестами), которую хост заданий запускает дочерним процессом, как приложение запускает себя.
/// </summary>
internal sealed class BackgroundApp : IAsyncDisposable
{
    /// <summary>
    /// Private, so instances come only from `StartAsync`, after startup has run.
    /// </summary>
    private BackgroundApp(string root, AppPaths paths, ServiceProvider services)
    {
        Root = root;
        Paths = paths;
        Services = services;
    }

    public string Root { get; }
    public AppPaths Paths { get; }
    public ServiceProvider Services { get; }

    /// <summary>Программа рядом с тестами: её собственный исполняемый файл.</summary>
    public static string Program => Path.Combine(AppContext.BaseDirectory,
        OperatingSystem.IsWindows() ? "torraVik.MauiApp.exe" : "torraVik.MauiApp");

    /// <summary>
    /// Throws if the service is not registered, instead of returning null.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <param name="environment">Переменные разработки по корню клона.</param>
    /// <param name="replace">Замена служб после композиции приложения.</param>
    /// <param name="startUpdater">Запуск помощника обновления вместо процесса (запуск помощника у UpdaterLauncher).</param>
    internal static async Task<BackgroundApp> StartAsync(Func<string, Dictionary<string, string>>? environment = null,
        Action<IServiceCollection>? replace = null, HelperStarter? startUpdater = null)
    {
        // A fresh temporary root per instance; `DisposeAsync` deletes it.
        string root = Directory.CreateTempSubdirectory("torraVik-background-").FullName;
        // A minimal file under the solution file name makes the temporary folder the clone root
        // for path resolution.
        File.WriteAllText(Path.Combine(root, AppPaths.SolutionFileName), "<Solution />");
        // The callback receives the root so variables can point inside it. Without a callback the
        // map is empty, and `Env` returns null for any name that is not set.
        var variables = environment?.Invoke(root) ?? [];
        string? Env(string name) => variables.GetValueOrDefault(name);
        var paths = AppPaths.Resolve(root, Env);
        var settingsFile = new AppSettingsFile(paths.SettingsDirectory, TimeProvider.System,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<AppSettingsFile>.Instance);
        var services = new ServiceCollection();
        // The immediate poster runs UI work at once on the caller's thread, and `NoTheme` ignores
        // theme changes.
        services.AddSingleton<UiPoster>(UiPosters.Immediate);
        services.AddSingleton<IThemeApplier, NoTheme>();
        services.AddSingleton<IMainWindowState, MainWindowState>();
        // A development install with ru-RU culture, rooted at the temporary folder.
        var install = new InstallInfo(AppInstallKind.Development, "ru-RU", root);
        // Update development options are read from the same variables.
        var updateDev = UpdateDevOptions.Resolve(paths, Env, testModeBuild: false);
        // A fresh `UpdateState` is passed, and any request for platform dialogs throws, because no
        // UI platform exists in tests.
        WinAppServices.Add(services, paths, settingsFile, settingsFile.Load(), install, updateDev, new UpdateState(),
            Serilog.Core.Logger.None, Env, _ => throw new InvalidOperationException("диалогов платформы здесь нет"));
        // Registered after the app's own composition, so with the default container this later
        // `UpdateService` is the one resolved.
        if (startUpdater is not null)
        {
            services.AddSingleton(provider => Updates(provider, install, updateDev, startUpdater));
        }

        // Процесс тестов — не программа: хосту заданий указан её исполняемый файл.
        services.AddSingleton(provider => new WorkerJobHost(provider.GetRequiredService<ILoggerFactory>(), Program));
        // Replacements run after every other registration, so a caller's registration wins for
        // single-service resolution.
        replace?.Invoke(services);
        var app = new BackgroundApp(root, paths, services.BuildServiceProvider());
        // Startup runs before the instance is returned, so callers get services that are already
        // running.
        await app.Get<AppStartup>().RunAsync();
        return app;
    }

    // Служба обновления, как её собирает WinAppServices из источника разработки и тестового ключа (с её признаком
    // завершения сеанса), но помощник запускается переданным запуском.
    private static UpdateService Updates(IServiceProvider provider, InstallInfo install, UpdateDevOptions dev, HelperStarter start)
    {
        // Mirrors the update service the app composes from the development source and test key,
        // but its helper starter comes from the test.
        var paths = provider.GetRequiredService<AppPaths>();
        // The clock comes from the development options, so update timing follows any offset they
        // set.
        var time = OffsetTimeProvider.For(dev);
        var loggers = provider.GetRequiredService<ILoggerFactory>();
        var state = new UpdateStateFile(paths.AppDataDirectory, time, loggers.CreateLogger<UpdateStateFile>());
        state.Load();
        // The `!` marks mean the environment must supply both a source directory and a test key
        // when a helper starter is passed.
        return new UpdateService(paths, install, dev, state, new UpdateState(),
            UpdateClient.FromDirectory(dev.SourceDirectory!, dev.SourceBytesPerSecond, new UpdateClientOptions(), time, loggers),
            UpdateTrustedKeys.Product.With(dev.TestKey!.Value.Key, dev.TestKey.Value.Value),
            provider.GetRequiredService<AppActivity>(), provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<SettingsService>(), new UpdaterLauncher(Serilog.Core.Logger.None, start),
            ShutdownState.IsShuttingDown, time, provider.GetRequiredService<UiPoster>(), loggers.CreateLogger<UpdateService>());
    }

    /// <summary>Завершённый звонок в хранилище приложения: реплики (свой микрофон или собеседник), по секунде.</summary>
    public async Task<long> RecordAsync(params (bool Mine, string Text)[] lines)
    {
        // The `!` assumes the store is already open, which startup is expected to have done.
        var store = Get<AppStoreHost>().Store!;
        // The session starts at the current time and captures speaker separation.
        await using var recorder = await store.BeginSessionAsync(NewSession.DefaultInfo with { StartedAt = DateTimeOffset.Now },
            new SessionRecordingOptions { Diarization = DiarizationMode.Capture }, default);
        await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Running), default);
        for (int index = 0; index < lines.Length; index++)
        {
            var (mine, text) = lines[index];
            // Line i starts at i seconds, lasts 0.9 s and is recognised 1 s after its start, with
            // utterance id i+1. Mine maps to microphone and Me, otherwise to loopback and Remote;
            // with three lines the last one spans 2.0–2.9 s.
            var start = TimeSpan.FromSeconds(index);
            await recorder.WriteAsync(new UtteranceRecognized(start + TimeSpan.FromSeconds(1), new Utterance(index + 1,
                mine ? torraVik.Core.Audio.AudioChannelKind.Microphone : torraVik.Core.Audio.AudioChannelKind.Loopback,
                mine ? SpeakerRole.Me : SpeakerRole.Remote, start, start + TimeSpan.FromSeconds(0.9), text,
                TimeSpan.FromMilliseconds(80))), default);
        }

        // Stop and completion come at lines.Length seconds, just after the last line ends; the
        // returned id identifies the stored session.
        await recorder.WriteAsync(new SessionStateChanged(TimeSpan.FromSeconds(lines.Length), SessionState.Stopped), default);
        await recorder.CompleteAsync(TimeSpan.FromSeconds(lines.Length), default);
        return recorder.SessionId;
    }

    /// <summary>Ждёт состояния, которое служба объявит событием (или которое уже есть).</summary>
    public static async Task<T> WaitAsync<T>(Action<Action<T>> subscribe, Func<T?> current, Func<T, bool> done)
        where T : class
    {
        // Continuations run asynchronously, so the awaiting test does not resume inline on the
        // service's event thread.
        var reached = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The subscription comes before reading the current state, so a change in between is not
        // lost; `TrySetResult` ignores a second completion.
        subscribe(state =>
        {
            if (done(state)) reached.TrySetResult(state);
        });
        // A state already reached completes the wait at once.
        if (current() is { } now && done(now)) reached.TrySetResult(now);
        try
        {
            // After 60 seconds the wait fails with the last observed state in the message.
            return await reached.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("Состояние не достигнуто, последнее: " + current());
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Shutdown runs before the services are disposed, so services stop while their
        // dependencies still exist.
        await Get<AppShutdown>().RunAsync();
        await Services.DisposeAsync();
        // Clearing SQLite pools closes pooled connections, so the database files can be deleted
        // with the root.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }

    /// <summary>
    /// Accepts any theme and does nothing.
    /// </summary>
    private sealed class NoTheme : IThemeApplier
    {
        public void Apply(ThemeChoice choice)
        {
        }
    }
}
