/*
 * Runs the diarization worker process. Run subscribes process-wide exception handlers and calls
 * Execute. Execute resolves paths, installs the Serilog file log, chooses an engine loader, opens
 * stdin and stdout as UTF-8 through the ports, and blocks until the protocol host finishes. The
 * host's exit code, or 1 after an unexpected exception, is logged, the log is flushed, and the
 * code is passed to ImmediateExit. When the refine switch is off, the loader is wrapped so the
 * embedder of every loaded engine is disposed and dropped.
 */
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Diarization;
using torraVik.Core.Models;
using torraVik.Core.Recording;
using torraVik.WinApp.Services;
using torraVik.Windows.Native;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;
using Serilog.Extensions.Logging;
using System.Diagnostics;
using System.Text;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Вход процесса-исполнителя разметки.
/// </summary>
internal static class WorkerEntry
{
    /// <summary>
    /// The false argument means writers built with this encoding emit no byte order mark at the
    /// start of stdout.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Возвращает код выхода процесса.
    /// </summary>
    public static int Run(string[] args) => Run(args, WorkerEntryPorts.ForProcess());

    /// <summary>
    /// Тестовый вход: порты держат процесс тестов вне конструктора приложения и зависанья
    /// ввода; продуктовый вход берёт реализации из <see cref="WorkerEntryPorts.ForProcess"/>.
    /// </summary>
    internal static int Run(string[] args, WorkerEntryPorts ports)
    {
        // The handlers are subscribed before Execute so failures on other threads during the whole
        // run reach the log. The finally block removes them, so repeated calls do not stack
        // subscriptions.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        try
        {
            DiarizationWorkerExit exit = Execute(args, ports);
            // The log is closed before ImmediateExit so pending entries reach the file even if
            // that port ends the process without returning.
            Log.CloseAndFlush();
            ports.ImmediateExit(exit.ExitCode);
            // This line is reached only when ImmediateExit returns, as with ports that do not end
            // the process.
            return exit.ExitCode;
        }
        finally
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        }
    }

    private static DiarizationWorkerExit Execute(string[] args, WorkerEntryPorts ports)
    {
        // Output stays null until stdout is opened, so the catch block can tell whether
        // TryWriteFailed must open it itself.
        StreamWriter? output = null;
        StreamReader input;
        Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory, CancellationToken, Task<LoadedDiarizer>> loadEngine;
        try
        {
            AppPaths paths = AppPaths.Resolve(ports.BaseDirectory, ports.GetEnvironmentVariable);
            Serilog.ILogger fileLog = AppLogging.Create(paths, filePrefix: "diarize", ports.GetEnvironmentVariable);
            Log.Logger = fileLog;
            foreach (string diagnostic in paths.Notes)
            {
                Log.Warning("{Note}", diagnostic);
            }

            Log.Information("Исполнитель разметки запущен: PID {ProcessId}", Environment.ProcessId);
            loadEngine = ChooseLoader(paths, ports);

            // BOM detection is off, so input is always decoded as UTF-8 without a byte order mark.
            input = new StreamReader(ports.OpenInput(), Utf8NoBom, detectEncodingFromByteOrderMarks: false);
            output = CreateOutput(ports);
            using SerilogLoggerFactory loggerFactory = new(fileLog);
            // The host runs on a thread-pool task while this thread blocks in GetResult. Its
            // continuations therefore never need the blocked calling thread.
            DiarizationWorkerExit exit = Task.Run(() => ports.RunHost(
                args,
                input,
                output,
                loggerFactory,
                loadEngine)).GetAwaiter().GetResult();
            Log.Information(
                "Исполнитель разметки завершён: код {ExitCode}, NativeAbandoned {NativeAbandoned}",
                exit.ExitCode,
                exit.NativeAbandoned);
            return exit;
        }
        catch (Exception error)
        {
            Log.Fatal(error, "Исполнитель разметки: необработанное исключение");
            TryWriteFailed(ports, ref output, error);
            // The failure path always reports NativeAbandoned as true.
            return new DiarizationWorkerExit(1, NativeAbandoned: true);
        }
    }

    private static StreamWriter CreateOutput(WorkerEntryPorts ports)
    {
        // AutoFlush pushes each protocol line out as soon as it is written. NewLine is fixed to
        // "\n" whatever the platform default.
        return new StreamWriter(ports.OpenOutput(), Utf8NoBom) { AutoFlush = true, NewLine = "\n" };
    }

    private static void TryWriteFailed(WorkerEntryPorts ports, ref StreamWriter? output, Exception error)
    {
        try
        {
            // The writer from Execute is reused if it exists; otherwise stdout is opened here.
            output ??= CreateOutput(ports);
            // The failed message carries only the exception type name, not its message.
            output.Write(DiarizationWorkerMessage.Serialize(new WorkerFailed(DiarizationWorkerError.Unexpected, $"Непредвиденная ошибка: {error.GetType().Name}.")) + "\n");
        }
        catch (Exception formatFailure) when (formatFailure is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
            Log.Warning("Строка failed не записана в stdout ({ErrorType})", formatFailure.GetType().Name);
        }
    }

    private static Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory, CancellationToken, Task<LoadedDiarizer>> ChooseLoader(
        AppPaths paths,
        WorkerEntryPorts ports)
    {
        // The switch receives the raw variable value and whether a repository root was found. Any
        // note it returns is logged as a warning.
        bool refine = DiarizationRefineSwitch.IsEnabled(
            ports.GetEnvironmentVariable("TALVETEC_DEV_DIARIZATION_REFINE"),
            paths.RepositoryRoot is not null,
            out string? note);
        if (note is not null)
        {
            Log.Warning("{Note}", note);
        }

        if (refine)
        {
            return ports.LoadEngine;
        }

        Log.Information("Дооценка разметки по репликам выключена: {Variable}=off", "TALVETEC_DEV_DIARIZATION_REFINE");
        // При выключенной дооценке эмбеддер из результата загрузки освобождается.
        return async (models, options, loggerFactory, cancellationToken) => await WithoutEmbedderAsync(
            await ports.LoadEngine(models, options, loggerFactory, cancellationToken).ConfigureAwait(false)).ConfigureAwait(false);
    }

    /// <summary>
    /// Освобождает эмбеддер из результата загрузки и возвращает результат без него;
    /// ошибка освобождения только пишется в журнал.
    /// </summary>
    internal static async Task<LoadedDiarizer> WithoutEmbedderAsync(LoadedDiarizer loaded)
    {
        // If there is no embedder, the same instance is returned unchanged.
        if (loaded.Embedder is not { } embedder)
        {
            return loaded;
        }

        try
        {
            await embedder.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception error)
        {
            Log.Debug("Эмбеддер выключенной дооценки не освободился ({ErrorType})", error.GetType().Name);
        }

        // The with expression returns a copy whose Embedder is null, even if disposal threw.
        return loaded with { Embedder = null };
    }

    /// <summary>Запускает хост протокола исполнителя разметки.</summary>
    internal static Task<DiarizationWorkerExit> RunHostAsync(
        string[] args,
        TextReader input,
        TextWriter output,
        ILoggerFactory loggerFactory,
        Func<VerifiedModelSet, SpeakerDiarizerOptions, ILoggerFactory, CancellationToken, Task<LoadedDiarizer>> loadEngine)
    {
        // LowerPriority is passed to the host as a callback, and the final argument is null.
        return new DiarizationWorkerHost(
                input,
                output,
                loggerFactory,
                LowerPriority,
                loadEngine,
                null)
            .RunAsync(args, CancellationToken.None);
    }

    /// <summary>
    /// Загружает движок разметки с собственной копией ONNX Runtime (onnxruntime.dll проверяется на Windows;
    /// вне Windows её нет, движок обходится без неё).
    /// </summary>
    internal static Task<LoadedDiarizer> LoadEngineAsync(
        VerifiedModelSet models,
        SpeakerDiarizerOptions options,
        ILoggerFactory loggerFactory,
        CancellationToken cancellationToken)
    {
        // OnnxRuntimeGuard runs only on Windows before Sherpa is loaded.
        if (OperatingSystem.IsWindows())
        {
            OnnxRuntimeGuard.EnsureOwnLoaded(AppContext.BaseDirectory);
        }

        return DiarizationStep.LoadSherpaAsync(models, options, loggerFactory, cancellationToken);
    }

    /// <summary>
    /// Понижает класс приоритета процесса до BelowNormal.
    /// Промах оставляет класс нормальным: разметка всё равно идёт.
    /// </summary>
    internal static void LowerPriority()
    {
        try
        {
            using Process current = Process.GetCurrentProcess();
            // If the priority change fails, the process keeps its current class.
            current.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Log.Warning("Класс приоритета BelowNormal не установлен ({ErrorType})", error.GetType().Name);
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.ExceptionObject as Exception, "Исполнитель разметки: необработанное исключение (завершение процесса: {IsTerminating})", e.IsTerminating);
        // The log is flushed here because the process may terminate right after this handler.
        Log.CloseAndFlush();
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Warning(e.Exception, "Исполнитель разметки: необработанное исключение задачи");
        // SetObserved marks the task exception as handled after it is logged.
        e.SetObserved();
    }
}
