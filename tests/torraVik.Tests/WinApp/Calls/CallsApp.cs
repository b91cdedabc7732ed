/*
 * Builds a throwaway copy of the application in a temp directory using WinAppServices, the app's
 * own composition. Development values are read from a dictionary instead of the process
 * environment: WAV files for the microphone and meeting sound, a fake playback output and a save
 * directory for the development picker. Create writes the solution file and small model files, and
 * registers a ModelsState that verifies against those files. Tests call StartAsync before using
 * the store and RecordAsync to write calls directly. Disposal shuts the app down and deletes the
 * directory.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using torraVik.Core.Audio;
using torraVik.Core.Models;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using torraVik.Core.Update;
using torraVik.Tests.Core.Transcription;
using torraVik.WinApp;
using torraVik.WinApp.Services;

namespace torraVik.Tests.WinApp.Calls;

/// <summary>
/// Службы приложения, собранные его же композицией (<see cref="WinAppServices"/>) в клоне-однодневке: корень с
/// torraVik.slnx, хранилище и модели по умолчанию клона, переменные разработки — WAV-файлы вместо микрофона и звука
/// собрания, немой вывод звука, каталог подставного диалога сохранения. Модели — маленькие файлы, проверяемые по ним самим.
/// </summary>
internal sealed class CallsApp : IAsyncDisposable
{
    /// <summary>
    /// The licence version StartAsync records as accepted.
    /// </summary>
    public const string EulaVersion = "2026.10-beta1";

    private CallsApp(string root, ServiceProvider services)
    {
        Root = root;
        Services = services;
    }

    public string Root { get; }
    public ServiceProvider Services { get; }
    public string SaveDirectory => Path.Combine(Root, "temp", "save");

    /// <summary>
    /// Resolves required services from the built provider and throws if one is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Собирает службы; <paramref name="microphone"/>/<paramref name="loopback"/> — тоны WAV-файлов (начало, частота, длина).</summary>
    public static CallsApp Create(double seconds, (double, double, double)[] microphone, (double, double, double)[] loopback)
    {
        // A fresh directory per app keeps tests from sharing settings, store or models.
        string root = Directory.CreateTempSubdirectory("torraVik-calls-").FullName;
        // The file named by AppPaths.SolutionFileName is written into the root; its content is
        // only a minimal placeholder.
        File.WriteAllText(Path.Combine(root, AppPaths.SolutionFileName), "<Solution />");
        Directory.CreateDirectory(Path.Combine(root, "temp", "save"));
        var environment = new Dictionary<string, string>
        {
            [FakeAudioSetup.MicrophoneVariable] = RecordingRun.WriteWav(Path.Combine(root, "temp", "mic.wav"), seconds, microphone),
            [FakeAudioSetup.LoopbackVariable] = RecordingRun.WriteWav(Path.Combine(root, "temp", "loopback.wav"), seconds, loopback),
            [PlaybackOutputFactory.FakeVariable] = "1",
            [DevFilePickers.SaveDirectoryVariable] = Path.Combine(root, "temp", "save"),
        };
        // Lookups return null for any name not set above, so all other development variables count
        // as unset.
        string? Env(string name) => environment.GetValueOrDefault(name);

        // Paths are resolved from the temp root with the dictionary as the environment.
        var paths = AppPaths.Resolve(root, Env);
        // Writes one file for each model required for transcription and keeps the resulting specs
        // for the verifier below.
        ModelSpec[] specs = [.. ModelCatalog.RequiredForTranscription.Select(model => RecordingRun.WriteModel(paths.ModelsRoot.Path, model))];
        var settingsFile = new AppSettingsFile(paths.SettingsDirectory, TimeProvider.System,
            Microsoft.Extensions.Logging.Abstractions.NullLogger<AppSettingsFile>.Instance);
        var services = new ServiceCollection();
        // The immediate poster runs UI work in place, since there is no UI thread here.
        services.AddSingleton<UiPoster>(UiPosters.Immediate);
        services.AddSingleton<IThemeApplier, NoTheme>();
        services.AddSingleton<MainWindowState>();
        services.AddSingleton<IMainWindowState>(provider => provider.GetRequiredService<MainWindowState>());
        // Any request for a platform dialog throws, so a test that reaches one fails loudly.
        WinAppServices.Add(services, paths, settingsFile, settingsFile.Load(),
            new InstallInfo(AppInstallKind.Development, "ru-RU", root),
            new UpdateDevOptions(null, null, null, null, null, null, null, null), new UpdateState(),
            Serilog.Core.Logger.None, Env, _ => throw new InvalidOperationException("диалогов платформы здесь нет"));
        // Проверка моделей — по тем же файлам, что записал тест (у каталога моделей настоящие размеры и хеши).
        services.AddSingleton(provider => new ModelsState(paths.ModelsRoot, provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<ModelsState>>(),
            (modelsRoot, cancellation) => new ModelVerifier().VerifyAsync(modelsRoot, specs, cancellation)));
        // Registrations after WinAppServices.Add, such as ModelsState, are resolved in place of
        // the app's own.
        return new CallsApp(root, services.BuildServiceProvider());
    }

    /// <summary>Запуск приложения и мастер первого запуска пройден: соглашение принято.</summary>
    public async Task StartAsync(bool firstRunDone = true)
    {
        // Запуск: настройки, хранилище (создаётся в клоне), проверка моделей; уведомления о сбросе настроек нет.
        Assert.False(await Get<AppStartup>().RunAsync());
        // Without the first run, the flow keeps refusing with FirstRunRequired.
        if (firstRunDone)
        {
            // Marks the wizard completed and the licence accepted in one settings update.
            await Get<SettingsService>().UpdateAsync(settings => settings with
            {
                FirstRun = settings.FirstRun with { Completed = true },
                License = settings.License with { AcceptedEula = EulaVersion },
            });
        }
    }

    /// <summary>Звонок в хранилище приложения, как его пишет запись: (канал, текст), по секунде на реплику.</summary>
    public Task<long> RecordAsync(params (AudioChannelKind Channel, string Text)[] lines) => RecordAsync(false, lines);

    /// <summary>То же; <paramref name="multipleMicSpeakers"/> — у микрофона несколько говорящих.</summary>
    public async Task<long> RecordAsync(bool multipleMicSpeakers, params (AudioChannelKind Channel, string Text)[] lines)
    {
        // Requires a started app with an open store; the null-forgiving operator would fail
        // otherwise.
        var store = Get<AppStoreHost>().Store!;
        await using var recorder = await store.BeginSessionAsync(NewSession.DefaultInfo with { StartedAt = DateTimeOffset.Now },
            new SessionRecordingOptions { MicDiarization = multipleMicSpeakers }, default);
        // The session is marked running at zero before any utterance is written.
        await recorder.WriteAsync(new SessionStateChanged(TimeSpan.Zero, SessionState.Running), default);
        for (int index = 0; index < lines.Length; index++)
        {
            var (channel, text) = lines[index];
            // Line n starts at n seconds, ends 0.9 s later and is recognized 1 s after its start.
            // For example, index 1 spans 1.0–1.9 s and is reported at 2.0 s.
            var start = TimeSpan.FromSeconds(index);
            await recorder.WriteAsync(new UtteranceRecognized(start + TimeSpan.FromSeconds(1), new Utterance(index + 1, channel,
                channel == AudioChannelKind.Microphone ? SpeakerRole.Me : SpeakerRole.Remote, start, start + TimeSpan.FromSeconds(0.9),
                text, TimeSpan.FromMilliseconds(80))), default);
        }

        // The stop and completion times equal the line count; three lines end at 3 s.
        await recorder.WriteAsync(new SessionStateChanged(TimeSpan.FromSeconds(lines.Length), SessionState.Stopped), default);
        await recorder.CompleteAsync(TimeSpan.FromSeconds(lines.Length), default);
        return recorder.SessionId;
    }

    public async ValueTask DisposeAsync()
    {
        // Runs the app's shutdown first, so the store is closed before the provider is disposed.
        await Get<AppShutdown>().RunAsync();
        await Services.DisposeAsync();
        // Clears pooled SQLite connections so the database file is released and the directory can
        // be deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Root, recursive: true);
    }

    private sealed class NoTheme : IThemeApplier
    {
        /// <summary>
        /// Theme changes are ignored because no window exists.
        /// </summary>
        public void Apply(ThemeChoice choice)
        {
        }
    }
}
