using CommunityToolkit.Maui;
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
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;
using Serilog;

namespace torraVik.WinApp;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>().UseMauiCommunityToolkit().ConfigureFonts(fonts =>
        {
            foreach (var font in AppFonts.All)
            {
                fonts.AddFont(font.File, font.Alias);
            }
        });

        // Global text fallback: MAUI's FontManager resolves named families through OUR installed
        // set first.
        builder.Services.RemoveAll<IFontManager>();
        builder.Services.AddSingleton<IFontManager>(provider => new AppFontManager(new FontManager(
            provider.GetRequiredService<IFontRegistrar>(), provider)));

        // Composition root. One journal logger for the whole process, decided before we got here
        // (§15.3). We take ownership of the file sink -- MAUI's logging builder would otherwise
        // add a default one from appsettings.json, and we are not writing two files. The attached
        // transcript is a DIFFERENT logger: no console sink and no namespace trim, opened later
        // per session by TranscriptService.
        builder.Logging.ClearProviders();
        _ = builder.Logging.AddSerilog(StartupContext.Journal, dispose: true);
        builder.Services.AddSingleton<TimeProvider>(TimeProvider.System);
        builder.Services.AddSingleton(StartupContext.Paths);
        builder.Services.AddSingleton(UiPosters.MainThread);
        builder.Services.AddSingleton<ThemeService>();

        // The first value this machine durably recorded -- null when there is no readable settings
        // document -- and how it arrived. Read here for the same reason as the install marker and
        // the journal logger: once, before the composition root, so the two can never disagree.
        builder.Services.AddSingleton(StartupContext.SettingsFile);
        builder.Services.AddSingleton(provider => new SettingsService(
            provider.GetRequiredService<AppSettingsFile>(),
            provider.GetRequiredService<ThemeService>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<SettingsService>>(),
            StartupContext.SettingsLoad));
        builder.Services.AddSingleton(provider => new AppStoreHost(
            provider.GetRequiredService<AppPaths>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<UiPoster>()));
        builder.Services.AddSingleton(provider => new ModelsState(provider.GetRequiredService<AppPaths>(),
            provider.GetRequiredService<UiPoster>(), provider.GetRequiredService<ILogger<ModelsState>>()));
        builder.Services.AddSingleton(provider =>
        {
            var dev = FirstRunDevOptions.Resolve(provider.GetRequiredService<AppPaths>(), Environment.GetEnvironmentVariable);
            var logger = provider.GetRequiredService<ILogger<FirstRunDevOptions>>();
            foreach (var note in dev.Notes)
            {
                logger.LogWarning("{Note}", note);
            }

            return dev;
        });
        builder.Services.AddSingleton(provider => new ModelImporter(
            provider.GetRequiredService<TimeProvider>(), provider.GetRequiredService<ILogger<ModelImporter>>()));
        builder.Services.AddSingleton(provider =>
        {
            var dev = provider.GetRequiredService<FirstRunDevOptions>();
            var time = provider.GetRequiredService<TimeProvider>();
            var loggers = provider.GetRequiredService<ILoggerFactory>();
            var source = dev.ModelSourceDirectory;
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
        builder.Services.AddTransient(provider => new FirstRunSession(
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<FirstRunSession>>()));
        // The job host, behind both interfaces: the diarization controller owns one and the overlap
        // controller the other, so the two pipelines run in completely separate processes and a crash
        // in one never disturbs the other (§15.4).
        builder.Services.AddSingleton(provider => new WorkerJobHost(provider.GetRequiredService<ILoggerFactory>()));
        builder.Services.AddSingleton(provider => new SystemWorkerRunner(
            provider.GetRequiredService<WorkerJobHost>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<TimeProvider>()));
        builder.Services.AddSingleton<IDiarizationWorkerRunner>(provider => provider.GetRequiredService<SystemWorkerRunner>());
        builder.Services.AddSingleton<IOverlapWorkerRunner>(provider => new SystemOverlapWorkerRunner(
            provider.GetRequiredService<WorkerJobHost>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<TimeProvider>()));
        builder.Services.AddSingleton(provider => new HeavyWorkGate(
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<HeavyWorkGate>>()));
        builder.Services.AddSingleton(provider => new DiarizationController(
            provider.GetRequiredService<IDiarizationWorkerRunner>(),
            provider.GetRequiredService<AppPaths>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<DiarizationController>>(),
            provider.GetRequiredService<HeavyWorkGate>()));
        builder.Services.AddSingleton(provider => new OverlapModelState(provider.GetRequiredService<ModelSetupService>()));
        builder.Services.AddSingleton(provider => new OverlapController(
            provider.GetRequiredService<IOverlapWorkerRunner>(),
            provider.GetRequiredService<HeavyWorkGate>(),
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<OverlapModelState>(),
            provider.GetRequiredService<AppPaths>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<OverlapController>>(),
            provider.GetRequiredService<TimeProvider>()));
        builder.Services.AddSingleton(provider => provider.GetRequiredService<OverlapController>().Offers);
        // The user's diarize / stream decisions for the Call details view (§26.4): one tracker per
        // call, whose busy flag only ever clears on a terminal status so double activations are
        // free.
        builder.Services.AddSingleton(provider => new DiarizationRequests(
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<OverlapController>(),
            provider.GetRequiredService<ILogger<DiarizationRequests>>()));

        // The §47 overlap-confirm development knobs, read once the way StartupContext reads the
        // other environment switches -- but at the composition root so they log through the journal
        // like every other override, and so the no-longer-persisted proposal reaches BOTH consumers
        // (the controller's first-call-of-session confirm and the Calls-page control) from one
        // place. The data directory is only known now, because it can have come from the settings file.
        builder.Services.AddSingleton(provider => OverlapOfferDevOptions.Resolve(
            provider.GetRequiredService<AppPaths>(), Environment.GetEnvironmentVariable));
        builder.Services.AddSingleton<IRecordingBackend>(provider => new SystemRecordingBackend(
            FakeAudioSetup.Resolve(provider.GetRequiredService<AppPaths>(), Environment.GetEnvironmentVariable,
                provider.GetRequiredService<ILogger<FakeAudioSetup>>())));
        builder.Services.AddSingleton(provider => new RetranscriptionController(
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<ModelsState>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILoggerFactory>(),
            provider.GetRequiredService<ILogger<RetranscriptionController>>()));
        builder.Services.AddSingleton(provider => new RecordingController(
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
        // The start decision behind both entry points (§26.1 / §47): records when the choice
        // already lets it start, otherwise — with no per-call choice left to surface — settles for
        // the local transcription alone and raises a one-shot note.
        builder.Services.AddSingleton(provider => new RecordingStartFlow(
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<FirstRunDevOptions>(),
            provider.GetRequiredService<ILogger<RecordingStartFlow>>()));
        builder.Services.AddSingleton(provider => new DiarizationAttemptsFile(
            provider.GetRequiredService<AppPaths>().SettingsDirectory,
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<DiarizationAttemptsFile>>()));
        builder.Services.AddSingleton(provider =>
        {
            // Read once, off the same field ModelsState publishes, so the predicate and the Settings
            // toggle can never disagree (§36.2).
            var modelsRoot = provider.GetRequiredService<AppPaths>().ModelsRoot.Path;
            return new BackgroundDiarization(
                provider.GetRequiredService<AppStoreHost>(),
                provider.GetRequiredService<DiarizationController>(),
                provider.GetRequiredService<DiarizationAttemptsFile>(),
                // DiarizationPlan is the §36 private rule the controller ALSO obeys once a run
                // file has been authorised -- this predicate only decides whether to ask.
                async cancellation => (await DiarizationPlan.PrepareAsync(
                    new DiarizationSettings(false, null), importedFile: true, modelsRoot, cancellation)
                    .ConfigureAwait(false)).Mode == DiarizationMode.Capture,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILogger<BackgroundDiarization>>());
        });
        builder.Services.AddSingleton(provider => new AppStartup(
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<ModelsState>(),
            provider.GetRequiredService<BackgroundDiarization>(),
            provider.GetRequiredService<ILogger<AppStartup>>(),
            provider.GetRequiredService<ModelSetupService>(),
            provider.GetRequiredService<OverlapController>(),
            provider.GetRequiredService<OverlapOfferDevOptions>()));
        builder.Services.AddSingleton<AppNotices>();
        builder.Services.AddSingleton<MainWindowState>();
        builder.Services.AddSingleton<IMainWindowState>(provider => provider.GetRequiredService<MainWindowState>());
        builder.Services.AddSingleton(provider => new AfterCallNotices(
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<AppNotices>(),
            provider.GetRequiredService<IMainWindowState>(),
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<AfterCallNotices>>()));
        builder.Services.AddSingleton(provider => new AudioDevicesService(
            AudioDeviceCatalog.GetActiveDevices,
            onChanged => AudioDeviceWatcher.Start(
                onChanged, provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILogger<AudioDevicesService>>()),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILogger<AudioDevicesService>>()));
        // Path-overridable on purpose: the §41 distribution proof drives the unmodified application
        // through bundled updater / updater-smoke executables that stage the per-OS updater beside
        // themselves. Nothing configures these in a normal run.
        builder.Services.AddSingleton(provider => CreateUpdateService(provider));
        builder.Services.AddSingleton(provider =>
        {
            var dev = SupportDevOptions.Resolve(
                provider.GetRequiredService<AppPaths>(), Environment.GetEnvironmentVariable);
            var logger = provider.GetRequiredService<ILogger<SupportDevOptions>>();
            foreach (var note in dev.Notes)
            {
                logger.LogInformation("{Note}", note);
            }

            return dev;
        });
        builder.Services.AddSingleton<IExternalPageOpener>(provider =>
            provider.GetRequiredService<SupportDevOptions>().CreateOpener(
                provider.GetRequiredService<AppPaths>()));
        builder.Services.AddSingleton(provider => new SupportService(
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<IExternalPageOpener>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<SupportService>>()));
        builder.Services.AddSingleton(provider => new SoundCheckService(
            provider.GetRequiredService<IRecordingBackend>(),
            provider.GetRequiredService<System.Func<DeviceSelector, torraVik.Core.Playback.IPlaybackOutput>>(),
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<ILoggerFactory>()));
        // The default playback door, unbound to any chosen device.
        builder.Services.AddSingleton<System.Func<torraVik.Core.Playback.IPlaybackOutput>>(
            provider => PlaybackOutputFactory.Create(
                provider.GetRequiredService<AppPaths>(), Environment.GetEnvironmentVariable,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILoggerFactory>()));
        // A playback door bound to a CHOSEN device, for the Call details view — unchecked
        // factories stay behind this one composition-root edge (§48, §9).
        builder.Services.AddSingleton<System.Func<DeviceSelector, torraVik.Core.Playback.IPlaybackOutput>>(
            provider => PlaybackOutputFactory.CreateForDevice(
                provider.GetRequiredService<AppPaths>(), Environment.GetEnvironmentVariable,
                provider.GetRequiredService<TimeProvider>(),
                provider.GetRequiredService<ILoggerFactory>()));
        builder.Services.AddSingleton(provider =>
        {
            // The development pickers win where configured; otherwise the platform's own dialog,
            // owned by this process's main window (a non-broker app has no ForWindow factory).
            var dev = DevFilePickers.Resolve(
                provider.GetRequiredService<AppPaths>(), Environment.GetEnvironmentVariable,
                provider.GetRequiredService<ILoggerFactory>()
                    .CreateLogger<DevFilePickers>(),
                provider.GetRequiredService<FirstRunDevOptions>().OpenFiles);
            return dev ?? (IFilePickers)new WinAppSdkFilePickers(
                () => Microsoft.Maui.Controls.Application.Current is App app ? app.MainWindow : null,
                provider.GetRequiredService<ILogger<WinAppSdkFilePickers>>());
        });
        builder.Services.AddSingleton(provider => new CallExportFlow(
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<IFilePickers>(),
            provider.GetRequiredService<TimeProvider>(),
            provider.GetRequiredService<ILogger<CallExportFlow>>()));
        builder.Services.AddSingleton(provider => new CallDeletion(
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<ILogger<CallDeletion>>(),
            provider.GetRequiredService<OverlapController>()));
        builder.Services.AddSingleton(provider => new AppActivity(
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<ModelSetupService>(),
            provider.GetRequiredService<UiPoster>(),
            provider.GetRequiredService<OverlapController>()));
        // Verified + held at shutdown: the computed platform only STARTS the updater after the
        // process exits, but the archive must already be checked on disk by then.
        builder.Services.AddSingleton(provider => new AppShutdown(
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<DiarizationController>(),
            provider.GetRequiredService<SettingsService>(),
            provider.GetRequiredService<AppStoreHost>(),
            provider.GetRequiredService<WorkerJobHost>(),
            flushLogging: Log.CloseAndFlush,
            provider.GetRequiredService<ILogger<AppShutdown>>(),
            provider.GetRequiredService<ModelSetupService>(),
            provider.GetRequiredService<SoundCheckService>(),
            provider.GetRequiredService<UpdateService>(),
            provider.GetRequiredService<OverlapController>()));

        var app = builder.Build();
        _ = app.Services.GetRequiredService<AfterCallNotices>();
        // Started once the services are resolvable — the controller subscribes to the settings
        // stream and the recording lifecycle, which exist only now (§15.4 / §47).
        _ = app.Services.GetRequiredService<OverlapController>();
        return app;
    }

    /// <summary>The update service; its client is null when no update target resolves on this
    /// install (the seams then cannot ask at all).</summary>
    private static UpdateService CreateUpdateService(IServiceProvider provider)
    {
        var paths = provider.GetRequiredService<AppPaths>();
        var install = StartupContext.Install;
        var dev = StartupContext.UpdateDev;
        var time = OffsetTimeProvider.For(dev);
        var loggers = provider.GetRequiredService<ILoggerFactory>();
        var state = new UpdateStateFile(paths.AppDataDirectory, time, loggers.CreateLogger<UpdateStateFile>());
        state.Load();
        UpdateClient? client = null;
        if (UpdateService.ResolveTarget(install, dev).Target is not null)
        {
            client = dev.SourceDirectory is not null
                ? UpdateClient.FromDirectory(
                    dev.SourceDirectory, dev.SourceBytesPerSecond, new UpdateClientOptions(), time, loggers)
                : new UpdateClient(new UpdateClientOptions(), time, loggers);
        }

        // The signing public keys that lines are verified against (§40.4): the committed product key,
        // plus the configured test key only when one is set.
        var testKey = dev.TestKey;
        var keys = testKey is null
            ? UpdateTrustedKeys.Product
            : UpdateTrustedKeys.Product.With(testKey.Value.Key, testKey.Value.Value);
        return new UpdateService(
            paths, install, dev, state, StartupContext.UpdateOutcome.State, client, keys,
            provider.GetRequiredService<AppActivity>(),
            provider.GetRequiredService<RecordingController>(),
            provider.GetRequiredService<SettingsService>(),
            new UpdaterLauncher(StartupContext.Journal),
            ShutdownState.IsShuttingDown, time, provider.GetRequiredService<UiPoster>(),
            loggers.CreateLogger<UpdateService>());
    }

}
