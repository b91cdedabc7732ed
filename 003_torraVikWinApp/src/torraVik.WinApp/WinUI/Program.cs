using System.Runtime.CompilerServices;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Overlaps.Worker;
using torraVik.Core.Settings;
using torraVik.Windows.Native;
using torraVik.WinApp.Logic;
using torraVik.WinApp.Services;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Точка входа: режимы рабочих процессов и основное окно WinUI.
/// </summary>
public static class Program
{
    /// <summary>Выбор режима запуска: очистка данных, рабочий процесс расшифровки или наложений, иначе окно.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Режим очистки пользовательских данных
        if (EraseUserDataMode.IsEraseMode(args))
        {
            return EraseUserDataEntry.Run(args);
        }

        // Рабочий процесс расшифровки запускается тем же exe
        if (DiarizationWorkerRequest.IsWorkerMode(args))
        {
            return WorkerEntry.Run(args);
        }

        // Рабочий процесс наложений речи — тоже тот же exe
        if (OverlapWorkerRequest.IsWorkerMode(args))
        {
            return OverlapWorkerEntry.Run(args);
        }

        return RunWindow(args);
    }

    /// <summary>
    /// Основной процесс приложения; вынесен в отдельный метод, чтобы режимы рабочих процессов
    /// не подгружали типы WinUI.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunWindow(string[] args)
    {
#if WINDOWS
        WinUiAotRoots.Keep();
#endif

        // Обработчики ставятся до журнала: сбой до его создания пишется в запасной след
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        var paths = AppPaths.Resolve(AppContext.BaseDirectory, Environment.GetEnvironmentVariable);
        var journal = AppLogging.Create(paths, "app", Environment.GetEnvironmentVariable);
        Log.Logger = journal;
        _journalReady = true;

        foreach (var note in paths.Notes)
        {
            Log.Warning("{Note}", note);
        }

        // Резолвер P/Invoke для sherpa-onnx; при неудаче защита onnxruntime.dll остаётся за EnsureOwnLoaded
        try
        {
            if (!OnnxRuntimeGuard.RegisterSherpaResolver(AppContext.BaseDirectory))
            {
                Log.Warning("На сборке sherpa-onnx уже стоит резолвер P/Invoke: защита onnxruntime.dll остаётся за явным EnsureOwnLoaded");
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Резолвер P/Invoke для sherpa-onnx не поставлен: защита onnxruntime.dll остаётся за явным EnsureOwnLoaded");
        }

        var install = InstallInfoReader.Read(paths);
        var updateDev = UpdateDevOptions.Resolve(paths, Environment.GetEnvironmentVariable, UpdateTestMode.IsEnabled);
        foreach (var note in updateDev.Notes)
        {
            Log.Warning("{Note}", note);
        }

        // Если уже идёт установка обновления, окно помощника выводится вперёд, а приложение не запускается
        if (UpdaterGate.YieldsToRunningHelper(install, updateDev, journal))
        {
            Log.Information("Обновление: идёт установка — окно помощника выведено вперёд");
            Log.CloseAndFlush();
            return 0;
        }

        // Второй экземпляр подаёт сигнал первому и завершается
        var instanceGate = SingleInstanceGate.AcquireOrSignal(paths.StoreRoot.Path);
        if (instanceGate is null)
        {
            if (UpdaterGate.YieldsToRunningHelper(install, updateDev, journal))
            {
                Log.Information("Обновление: идёт установка — окно помощника выведено вперёд (шлюз не получен)");
            }
            Log.CloseAndFlush();
            return 0;
        }

        var exitCode = 0;
        using (instanceGate)
        {
            Log.Information("torraVik запущен: PID {ProcessId}, хранилище {Store}",
                Environment.ProcessId, paths.StoreRoot.Path);

            // Повторная проверка после получения шлюза
            if (UpdaterGate.YieldsToRunningHelper(install, updateDev, journal))
            {
                Log.Information("Обновление: идёт установка — окно помощника выведено вперёд (после шлюза)");
                Log.CloseAndFlush();
                return 0;
            }

            var settingsStore = new AppSettingsFile(
                paths.SettingsDirectory,
                TimeProvider.System,
                new SerilogLoggerFactory(journal).CreateLogger<AppSettingsFile>());
            var loadedSettings = settingsStore.Load();
            var language = StartupCulture.Resolve(loadedSettings.Settings.Appearance.Language, System.Globalization.CultureInfo.CurrentUICulture);
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = language;
            System.Globalization.CultureInfo.CurrentUICulture = language;

            var startup = UpdateService.DecideAtStartup(
                paths,
                install,
                updateDev,
                args.Contains(SkipPendingUpdateArgument, StringComparer.Ordinal),
                new UpdaterLauncher(journal, null),
                OffsetTimeProvider.For(updateDev),
                new SerilogLoggerFactory(journal).CreateLogger("Update"));

            if (startup.Launched)
            {
                Log.Information("Обновление: помощник запущен при старте, окно не открывается");
                Log.CloseAndFlush();
                return 0;
            }

            StartupContext.Initialize(paths, instanceGate, journal, settingsStore, loadedSettings, install, updateDev, startup);

#if WINDOWS
            global::WinRT.ComWrappersSupport.InitializeComWrappers();
            global::Microsoft.UI.Xaml.Application.Start(static callbackParams =>
            {
                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                    global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                new App();
            });
#else
            // Окно — WinUI: вне Windows его нет, работают только режимы очистки данных и рабочих процессов
            Log.Error("Окно приложения требует Windows (WinUI); на этой ОС доступны только {Erase} и режимы рабочих процессов", EraseUserDataMode.Switch);
            Console.Error.WriteLine("torraVik: окно приложения требует Windows (WinUI).");
            exitCode = WindowNeedsWindowsExitCode;
#endif
        }

        Log.Information("torraVik завершён");
        Log.CloseAndFlush();
        return exitCode;
    }

    /// <summary>
    /// Необработанное исключение: до готовности журнала оно дополнительно пишется в запасной след запуска.
    /// </summary>
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (!_journalReady)
        {
            StartupFailureTrace.Write(
                Environment.GetEnvironmentVariable,
                e.ExceptionObject as Exception,
                TimeProvider.System);
        }

        Log.Fatal(e.ExceptionObject as Exception, "Необработанное исключение (завершение процесса: {IsTerminating})", e.IsTerminating);
        Log.CloseAndFlush();
    }

    private static void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Warning(e.Exception, "Необработанное исключение задачи");
        e.SetObserved();
    }

    // Журнал готов; до этого сбои пишутся в запасной след
    private static volatile bool _journalReady;

    /// <summary>Аргумент запуска: не применять отложенное обновление при старте.</summary>
    public const string SkipPendingUpdateArgument = "--skip-pending-update";

    /// <summary>Код выхода режима окна вне Windows: окно WinUI здесь не открывается.</summary>
    public const int WindowNeedsWindowsExitCode = 6;
}
