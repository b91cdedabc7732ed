/*
 * Builds the application's service graph on a plain IServiceCollection. Every service is a factory
 * registration, so nothing is constructed until the built provider first resolves it, and the
 * container then keeps that one instance; the only exception is FirstRunSession. The arguments are
 * captured by the factories and are not read again. CreateUpdateService assembles the update
 * service separately, with its own clock and signing keys, and AppShutdown is resolved last in the
 * chain because it depends on the update service, the recording and diarization controllers and
 * the store.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.Core.Settings;
using torraVik.Core.Storage;
using torraVik.Core.Update;
using torraVik.Network.Models;
using torraVik.Network.Updates;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using torraVik.WinApp.WinUI;
using torraVik.Windows.Audio;

namespace torraVik.WinApp;

/// <summary>
/// Службы приложения без MAUI: то, что регистрирует <c>MauiProgram.CreateMauiApp</c>, собранное в одном обычном
/// методе, чтобы та же композиция работала и вне окна (тесты, Linux). Платформенные части регистрирует
/// вызывающий до вызова: <see cref="UiPoster"/>, <see cref="IThemeApplier"/> и поставщика журналов
/// (<see cref="ILoggerFactory"/>); диалоги файлов платформы — параметр; окно подключает себя к
/// <see cref="MainWindowState"/>.
/// </summary>
public static class WinAppServices
{
    /// <summary>Регистрирует службы приложения.</summary>
    /// <param name="services">Коллекция служб хоста.</param>
    /// <param name="paths">Пути приложения.</param>
    /// <param name="settingsFile">Файл настроек.</param>
    /// <param name="settingsLoad">Первое чтение настроек (то, с которым решался старт).</param>
    /// <param name="install">Вид установки.</param>
    /// <param name="updateDev">Переменные разработки обновления.</param>
    /// <param name="updateState">Состояние обновления после решения при старте.</param>
    /// <param name="journal">Журнал процесса (помощник обновления пишет в него).</param>
    /// <param name="getEnvironmentVariable">Чтение окружения для переменных разработки.</param>
    /// <param name="platformFilePickers">Диалоги файлов платформы, когда переменные разработки их не заменяют.</param>
    public static IServiceCollection Add(
        IServiceCollection services,
        AppPaths paths,
        AppSettingsFile settingsFile,
        AppSettingsLoadResult settingsLoad,
        InstallInfo install,
        UpdateDevOptions updateDev,
        UpdateState updateState,
        Serilog.ILogger journal,
        Func<string, string?> getEnvironmentVariable,
        Func<IServiceProvider, IFilePickers> platformFilePickers)
    {
        // All ten arguments are checked before anything is registered. A null argument therefore
        // fails here, at composition, and not later inside a factory on first resolution.
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(settingsFile);
        ArgumentNullException.ThrowIfNull(settingsLoad);
        ArgumentNullException.ThrowIfNull(install);
        ArgumentNullException.ThrowIfNull(updateDev);
        ArgumentNullException.ThrowIfNull(updateState);
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(getEnvironmentVariable);
        ArgumentNullException.ThrowIfNull(platformFilePickers);

        // AddLogging supplies the generic ILogger<T> that most factories below request.
        services.AddLogging();
        // This is one shared clock for every consumer that asks for TimeProvider. The update
        // service is the exception: it builds its own offset clock in CreateUpdateService.
        services.AddSingleton<TimeProvider>(TimeProvider.System);
        services.AddSingleton(paths);

        // Первое значение, которое эта машина надёжно записала, и как оно получено: прочитано один раз до
        // композиции, чтобы старт и службы не разошлись.
        services.AddSingleton(settingsFile);
        // settingsLoad is the captured argument and is not re-read from disk. SettingsService
        // therefore starts from exactly the load result the startup decision used.
        services.AddSingleton(provider => new SettingsService(
            provider.GetRequiredService<AppSettingsFile>(),
            provider.GetRequiredService<IThemeApplier>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<SettingsService>>(),
            settingsLoad));
        // The store is rooted at StoreRoot.Path of the registered AppPaths. Many services below
        // resolve this same AppStoreHost instance, including recording, retranscription,
        // background diarization, export, deletion and shutdown.
        services.AddSingleton(provider => new AppStoreHost(
            provider.GetRequiredService<AppPaths>().StoreRoot.Path,
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<UiPoster>()));
        // ModelsState is rooted at ModelsRoot. RecordingController, RetranscriptionController and
        // ModelSetupService all share this instance.
        services.AddSingleton(provider => new ModelsState(provider.GetRequiredService<AppPaths>().ModelsRoot,
            provider.GetRequiredService<UiPoster>(), provider.GetRequiredService<ILogger<ModelsState>>()));
        services.AddSingleton(provider =>
        {
            // This singleton factory runs once per provider, so the development notes are logged a
            // single time, as warnings, at first resolution.
            var dev = FirstRunDevOptions.Resolve(provider.GetRequiredService<AppPaths>(), getEnvironmentVariable);
            var logger = provider.GetRequiredService<ILogger<FirstRunDevOptions>>();
            foreach (var note in dev.Notes)
            {
                logger.LogWarning("{Note}", note);
            }

            return dev;
        });
        services.AddSingleton(provider => new ModelImporter(
            provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<ILogger<ModelImporter>>()));
        services.AddSingleton(provider =>
        {
            var dev = provider.GetRequiredService<FirstRunDevOptions>();
            var time = provider.GetRequiredService<TimeProvider>();
            var loggers = provider.GetRequiredService<ILoggerFactory>();
            // When ModelSourceDirectory is null, downloads use the regular ModelDownloader.
            // Otherwise they come from that directory at ModelSourceBytesPerSecond.
            var source = dev.ModelSourceDirectory;
            // A delegate is passed instead of one downloader. Each call to createDownloader builds
            // a fresh ModelDownloader with new default options.
            Func<ModelDownloader> createDownloader = source is null
                ? () => new ModelDownloader(new ModelDownloadOptions(), time, loggers)
                : () => ModelDownloader.FromDirectory(
                    source, dev.ModelSourceBytesPerSecond, new ModelDownloadOptions(), time, loggers);
            return new ModelSetupService(
                provider.GetRequiredService<ModelsState>(),
                provider.GetRequiredService<AppPaths>(),
                createDownloader,
                provider.GetRequiredService<ModelImporter>(),
                provider.GetRequiredService<UiPoster>(),
                provider.GetRequiredService<ILogger<ModelSetupService>>());
        });
        // This is transient, so each resolution of FirstRunSession gets a new instance.
        // SettingsService and TimeProvider are still the shared singletons.
        services.AddTransient(provider => new FirstRunSession(
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<FirstRunSession>>()));
        // Хост заданий за обоими интерфейсами: расшифровка и наложения идут в отдельных процессах, и падение
        // одного не задевает другой.
        services.AddSingleton(provider => new WorkerJobHost(provider.GetRequiredService<ILoggerFactory>()));
        // SystemWorkerRunner is registered under its concrete type and, on the next line, under
        // IDiarizationWorkerRunner. Both resolve to the same object.
        services.AddSingleton(provider => new SystemWorkerRunner(
            provider.GetRequiredService<WorkerJobHost>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IDiarizationWorkerRunner>(provider => provider.GetRequiredService<SystemWorkerRunner>());
        // The overlap runner is a separate object, but it receives the same WorkerJobHost
        // singleton.
        services.AddSingleton<IOverlapWorkerRunner>(provider => new SystemOverlapWorkerRunner(
            provider.GetRequiredService<WorkerJobHost>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<TimeProvider>()));
        // One gate instance is handed to both DiarizationController and OverlapController.
        services.AddSingleton(provider => new HeavyWorkGate(
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<HeavyWorkGate>>()));
        services.AddSingleton(provider => new DiarizationController(
            provider.GetRequiredService<IDiarizationWorkerRunner>(),
            provider.GetRequiredService<AppPaths>().StoreRoot.Path,
            provider.GetRequiredService<AppPaths>().ModelsRoot.Path,
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<DiarizationController>>(),
            provider.GetRequiredService<HeavyWorkGate>()));
        // OverlapModelState is derived from the same ModelSetupService instance that AppStartup,
        // AppActivity and AppShutdown use.
        services.AddSingleton(provider => new OverlapModelState(provider.GetRequiredService<ModelSetupService>()));
        services.AddSingleton(provider => new OverlapController(
            provider.GetRequiredService<IOverlapWorkerRunner>(),
            provider.GetRequiredService<HeavyWorkGate>(),
            provider.GetRequiredService<DiarizationController>(),
            new StoreOverlapAccess(provider.GetRequiredService<AppStoreHost>()),
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<OverlapModelState>(),
            provider.GetRequiredService<AppPaths>().StoreRoot.Path,
            provider.GetRequiredService<AppPaths>().ModelsRoot.Path,
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<OverlapController>>(),
            provider.GetRequiredService<TimeProvider>()));
        // The Offers property is read once, when this registration is first resolved. Every later
        // consumer receives that cached value, not a fresh read of the property.
        services.AddSingleton(provider => provider.GetRequiredService<OverlapController>().Offers);
        // Решения пользователя о расшифровке для экрана разговора: по одному на разговор.
        services.AddSingleton(provider => new DiarizationRequests(
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<OverlapController>(),
            provider.GetRequiredService<ILogger<DiarizationRequests>>()));

        // Переменные разработки подтверждения наложений: читаются здесь, чтобы пройти через журнал и дойти до
        // обоих потребителей из одного места.
        services.AddSingleton(provider => OverlapOfferDevOptions.Resolve(
            provider.GetRequiredService<AppPaths>(), getEnvironmentVariable));
        // One recording backend is shared by RecordingController and SoundCheckService. The fake
        // audio setup is resolved from AppPaths and the environment reader once, when the backend
        // is first created.
        services.AddSingleton<IRecordingBackend>(provider => new SystemRecordingBackend(
            FakeAudioSetup.Resolve(provider.GetRequiredService<AppPaths>(), getEnvironmentVariable,
                provider.GetRequiredService<ILogger<FakeAudioSetup>>())));
        // Retranscription uses the same store and models state as live recording.
        // RecordingController receives this instance.
        services.AddSingleton(provider => new RetranscriptionController(
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<ModelsState>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<ILogger<RetranscriptionController>>()));
        // RecordingController pulls in diarization, overlap and retranscription. Resolving it
        // constructs all of them if they do not yet exist.
        services.AddSingleton(provider => new RecordingController(
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<ModelsState>(),
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<IRecordingBackend>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<OverlapController>(),
            provider.GetRequiredService<RetranscriptionController>()));
        // Решение о старте записи за обеими точками входа.
        services.AddSingleton(provider => new RecordingStartFlow(
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<FirstRunDevOptions>(),
            provider.GetRequiredService<ILogger<RecordingStartFlow>>()));
        // The attempts file lives in the settings directory, not in the store.
        services.AddSingleton(provider => new DiarizationAttemptsFile(
            provider.GetRequiredService<AppPaths>().SettingsDirectory,
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<DiarizationAttemptsFile>>()));
        // This factory builds the BackgroundDiarization used by AppStartup.
        services.AddSingleton(provider =>
        {
            // Корень моделей читается один раз, из того же поля, что публикует ModelsState.
            var modelsRoot = provider.GetRequiredService<AppPaths>().ModelsRoot.Path;
            // The third argument is a delegate, not a value. Each time BackgroundDiarization
            // invokes it, PrepareAsync runs again with DiarizationSettings(false, null), true and
            // the captured models root. The delegate yields true only when the resulting Mode is
            // Capture. ConfigureAwait(false) lets the continuation run without the caller's
            // context.
            return new BackgroundDiarization(
                provider.GetRequiredService<AppStoreHost>(),
                provider.GetRequiredService<DiarizationController>(),
                provider.GetRequiredService<DiarizationAttemptsFile>(),
                // DiarizationPlan решает, можно ли разметить записанный разговор: здесь — только спросить ли.
                async cancellation => (await DiarizationPlan.PrepareAsync(
                    new DiarizationSettings(false, null), true, modelsRoot, cancellation)
                    .ConfigureAwait(false)).Mode == DiarizationMode.Capture,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILogger<BackgroundDiarization>>());
        });
        // AppStartup receives the OverlapOfferDevOptions singleton resolved above.
        services.AddSingleton(provider => new AppStartup(
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<ModelsState>(),
            provider.GetRequiredService<BackgroundDiarization>(),
            provider.GetRequiredService<ILogger<AppStartup>>(),
            provider.GetRequiredService<ModelSetupService>(),
            provider.GetRequiredService<OverlapController>(),
            provider.GetRequiredService<OverlapOfferDevOptions>()));
        // AppNotices and MainWindowState are activated by the container through their
        // constructors, with no factory.
        services.AddSingleton<AppNotices>();
        services.AddSingleton<MainWindowState>();
        // IMainWindowState forwards to the MainWindowState singleton, so the window and
        // AfterCallNotices see one object.
        services.AddSingleton<IMainWindowState>(provider => provider.GetRequiredService<MainWindowState>());
        services.AddSingleton(provider => new AfterCallNotices(
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<AppNotices>(),
            provider.GetRequiredService<IMainWindowState>(),
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<AfterCallNotices>>()));
        // The device catalog is passed as a method group, and the watcher only as a starter.
        // AudioDeviceWatcher.Start runs only when AudioDevicesService invokes it with its change
        // callback. The watcher reuses the service's logger.
        services.AddSingleton(provider => new AudioDevicesService(
            AudioDeviceCatalog.GetActiveDevices,
            onChanged => AudioDeviceWatcher.Start(
                onChanged, provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILogger<AudioDevicesService>>()),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<AudioDevicesService>>()));
        // The parameters install, updateDev, updateState and journal reach the update service only
        // through this closure.
        services.AddSingleton(provider => CreateUpdateService(provider, install, updateDev, updateState, journal));
        services.AddSingleton(provider =>
        {
            // As with FirstRunDevOptions, the notes are logged once. Here they are logged at
            // information level.
            var dev = SupportDevOptions.Resolve(provider.GetRequiredService<AppPaths>(), getEnvironmentVariable);
            var logger = provider.GetRequiredService<ILogger<SupportDevOptions>>();
            foreach (var note in dev.Notes)
            {
                logger.LogInformation("{Note}", note);
            }

            return dev;
        });
        // The external page opener is whatever the resolved SupportDevOptions creates for these
        // paths.
        services.AddSingleton<IExternalPageOpener>(provider =>
            provider.GetRequiredService<SupportDevOptions>().CreateOpener(
                provider.GetRequiredService<AppPaths>()));
        services.AddSingleton(provider => new SupportService(
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<IExternalPageOpener>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<SupportService>>()));
        // SoundCheckService requests the device playback factory that is registered further down.
        // Registration order does not matter because the factory runs only at resolution.
        services.AddSingleton(provider => new SoundCheckService(
            provider.GetRequiredService<IRecordingBackend>(),
            provider.GetRequiredService<Func<DeviceSelector, torraVik.Core.Playback.IPlaybackOutput>>(),
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILoggerFactory>()));
        // Вывод звука по умолчанию, без выбранного устройства.
        services.AddSingleton<Func<torraVik.Core.Playback.IPlaybackOutput>>(
            provider => PlaybackOutputFactory.Create(
                provider.GetRequiredService<AppPaths>(), getEnvironmentVariable,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILoggerFactory>()));
        // Вывод звука на выбранное устройство — для экрана разговора.
        services.AddSingleton<Func<DeviceSelector, torraVik.Core.Playback.IPlaybackOutput>>(
            provider => PlaybackOutputFactory.CreateForDevice(
                provider.GetRequiredService<AppPaths>(), getEnvironmentVariable,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILoggerFactory>()));
        // When DevFilePickers.Resolve returns null, the caller's platformFilePickers is invoked,
        // and only then, with this provider. The FirstRunDevOptions.OpenFiles value is passed to
        // the development pickers.
        services.AddSingleton(provider =>
        {
            // Диалоги разработки, где заданы; иначе — диалоги платформы.
            var dev = DevFilePickers.Resolve(
                provider.GetRequiredService<AppPaths>(), getEnvironmentVariable,
                provider.GetRequiredService<ILoggerFactory>().CreateLogger<DevFilePickers>(),
                provider.GetRequiredService<FirstRunDevOptions>().OpenFiles);
            return dev ?? platformFilePickers(provider);
        });
        // Export asks the IFilePickers chosen above for its target file.
        services.AddSingleton(provider => new CallExportFlow(
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<IFilePickers>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<CallExportFlow>>()));
        // Deletion touches the store, diarization and overlap state through their shared
        // singletons.
        services.AddSingleton(provider => new CallDeletion(
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<ILogger<CallDeletion>>(),
            provider.GetRequiredService<OverlapController>()));
        // AppActivity watches recording, diarization, model setup and overlap. UpdateService
        // requires it in CreateUpdateService.
        services.AddSingleton(provider => new AppActivity(
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<ModelSetupService>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<OverlapController>()));
        // Проверено и удержано при выходе: помощник обновления стартует после выхода процесса.
        services.AddSingleton(provider => new AppShutdown(
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<WorkerJobHost>(),
            Log.CloseAndFlush,
            provider.GetRequiredService<ILogger<AppShutdown>>(),
            provider.GetRequiredService<ModelSetupService>(),
            provider.GetRequiredService<SoundCheckService>(),
            provider.GetRequiredService<UpdateService>(),
            provider.GetRequiredService<OverlapController>()));
        // At this point nothing has been constructed yet. Every factory above runs on first
        // resolution from the built provider.
        return services;
    }

    /// <summary>Служба обновления; клиента нет, когда у этой установки нет цели обновления.</summary>
    private static UpdateService CreateUpdateService(
        IServiceProvider provider, InstallInfo install, UpdateDevOptions dev, UpdateState updateState, Serilog.ILogger journal)
    {
        // This runs inside the UpdateService singleton factory, so it executes once per provider,
        // at first resolution.
        var paths = provider.GetRequiredService<AppPaths>();
        // This offset clock drives the update state file, the update client and UpdateService. The
        // rest of the application uses TimeProvider.System.
        var time = OffsetTimeProvider.For(dev);
        var loggers = provider.GetRequiredService<ILoggerFactory>();
        var state = new UpdateStateFile(paths.AppDataDirectory, time, loggers.CreateLogger<UpdateStateFile>());
        // The stored update state is loaded right away, before UpdateService receives it.
        state.Load();
        // When ResolveTarget finds no Target, client stays null and UpdateService is built without
        // one.
        UpdateClient? client = null;
        if (UpdateService.ResolveTarget(install, dev).Target is not null)
        {
            // A SourceDirectory switches the client to reading from that directory at
            // SourceBytesPerSecond. Otherwise the regular UpdateClient is used.
            client = dev.SourceDirectory is not null
                ? UpdateClient.FromDirectory(
                    dev.SourceDirectory, dev.SourceBytesPerSecond, new UpdateClientOptions(), time, loggers)
                : new UpdateClient(new UpdateClientOptions(), time, loggers);
        }

        // Ключи подписи: ключ продукта и тестовый ключ, только если он задан.
        var testKey = dev.TestKey;
        // Without a TestKey, the product keys are used unchanged. With one, its Key and Value are
        // added through With.
        var keys = testKey is null
            ? UpdateTrustedKeys.Product
            : UpdateTrustedKeys.Product.With(testKey.Value.Key, testKey.Value.Value);
        // UpdateService also gets AppActivity and RecordingController. Resolving it therefore
        // constructs those services if they are not yet built.
        return new UpdateService(
            paths, install, dev, state, updateState, client, keys,
            provider.GetRequiredService<AppActivity>(),
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<SettingsService>(),
            new UpdaterLauncher(journal),
            ShutdownState.IsShuttingDown, time, provider.GetRequiredService<UiPoster>(),
            loggers.CreateLogger<UpdateService>());
    }
}
