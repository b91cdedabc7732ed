/*
 * Runs the overlap worker process. It sets up the "overlaps" file log, prepares ONNX Runtime, then
 * drives the protocol host over UTF-8 stdin/stdout and turns its result into an exit code. Run
 * wraps Execute with process-wide exception handlers. Execute catches any exception, tries to
 * write a failed protocol line, and returns the unexpected exit code. Ports stand in for the
 * console, engines and process exit, so Run can also return normally.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using torraVik.Core.Overlaps;
using torraVik.Core.Overlaps.Worker;
using torraVik.WinApp.Services;
using torraVik.Windows.Native;

namespace torraVik.WinApp.WinUI;

/// <summary>
/// Вход процесса-исполнителя наложений речи (тот же exe с <c>--overlaps-worker</c>): журнал <c>overlaps</c>,
/// ONNX Runtime из папки приложения, хост протокола <see cref="OverlapWorkerHost"/> на stdin/stdout, код выхода.
/// </summary>
internal static class OverlapWorkerEntry
{
    /// <summary>
    /// UTF-8 without a BOM, so no marker bytes come before the first protocol line. The input
    /// reader also skips BOM detection.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>Возвращает код выхода процесса.</summary>
    public static int Run(string[] args) => Run(args, OverlapWorkerEntryPorts.ForProcess());

    /// <summary>Тестовый вход: порты вместо консоли, движков и немедленного выхода процесса.</summary>
    internal static int Run(string[] args, OverlapWorkerEntryPorts ports)
    {
        // The handlers are attached for the duration of the run and removed in finally, so
        // repeated Run calls do not stack them.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        try
        {
            OverlapWorkerExit exit = Execute(args, ports);
            // The log is flushed before ImmediateExit, so it is complete even if the port ends the
            // process right away. The return below is reached only when the port does not exit.
            Log.CloseAndFlush();
            ports.ImmediateExit(exit.ExitCode);
            return exit.ExitCode;
        }
        finally
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
            TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
        }
    }

    private static OverlapWorkerExit Execute(string[] args, OverlapWorkerEntryPorts ports)
    {
        StreamWriter? output = null;
        try
        {
            AppPaths paths = AppPaths.Resolve(ports.BaseDirectory, ports.GetEnvironmentVariable);
            Serilog.ILogger fileLog = AppLogging.Create(paths, filePrefix: "overlaps", ports.GetEnvironmentVariable);
            Log.Logger = fileLog;
            foreach (string note in paths.Notes)
            {
                Log.Warning("{Note}", note);
            }

            Log.Information("Исполнитель наложений запущен: PID {ProcessId}", Environment.ProcessId);
            // The runtime is prepared before the host starts, so engines loaded later use the
            // application's ONNX Runtime.
            ports.PrepareRuntime();

            var input = new StreamReader(ports.OpenInput(), Utf8NoBom, detectEncodingFromByteOrderMarks: false);
            // Kept in the outer variable so the catch block can reuse an output stream that is
            // already open instead of opening a second one.
            output = CreateOutput(ports);
            using SerilogLoggerFactory loggerFactory = new(fileLog);
            // The host runs on a thread-pool thread while this thread blocks for its result, which
            // keeps Execute synchronous. Engines are loaded on request with the same logger
            // factory.
            OverlapWorkerExit exit = Task.Run(() => ports.RunHost(
                args,
                input,
                output,
                loggerFactory,
                (request, cancellationToken) => ports.LoadEngines(request, loggerFactory, cancellationToken))).GetAwaiter().GetResult();
            Log.Information(
                "Исполнитель наложений завершён: код {ExitCode}, NativeAbandoned {NativeAbandoned}",
                exit.ExitCode,
                exit.NativeAbandoned);
            return exit;
        }
        catch (Exception error)
        {
            Log.Fatal(error, "Исполнитель наложений: необработанное исключение");
            TryWriteFailed(ports, ref output, error);
            // Any exception caught here is reported with NativeAbandoned set to true.
            return new OverlapWorkerExit(OverlapWorkerExitCodes.Unexpected, NativeAbandoned: true);
        }
    }

    /// <summary>
    /// AutoFlush pushes each message to the parent at once. "\n" keeps the line ending the same on
    /// every platform.
    /// </summary>
    private static StreamWriter CreateOutput(OverlapWorkerEntryPorts ports) =>
        new(ports.OpenOutput(), Utf8NoBom) { AutoFlush = true, NewLine = "\n" };

    private static void TryWriteFailed(OverlapWorkerEntryPorts ports, ref StreamWriter? output, Exception error)
    {
        try
        {
            // Reuses the writer if Execute already opened it; otherwise stdout is opened now.
            output ??= CreateOutput(ports);
            // Only the exception's type name goes into the protocol line, not its message.
            output.Write(OverlapWorkerMessage.Serialize(new OverlapWorkerFailed(OverlapWorkerError.Unexpected, $"Непредвиденная ошибка: {error.GetType().Name}.")) + "\n");
        }
        catch (Exception formatFailure) when (formatFailure is IOException or ObjectDisposedException or UnauthorizedAccessException)
        {
            // A failed write is only logged, so nothing escapes the catch path in Execute.
            Log.Warning("Строка failed не записана в stdout ({ErrorType})", formatFailure.GetType().Name);
        }
    }

    /// <summary>Запускает хост протокола исполнителя наложений.</summary>
    internal static Task<OverlapWorkerExit> RunHostAsync(
        string[] args,
        TextReader input,
        TextWriter output,
        ILoggerFactory loggerFactory,
        Func<OverlapEnginesRequest, CancellationToken, Task<OverlapEngines>> loadEngines)
    {
        // No cancellation token is passed, so the host ends only through its own protocol
        // handling.
        return new OverlapWorkerHost(input, output, loggerFactory, WorkerEntry.LowerPriority, loadEngines)
            .RunAsync(args, CancellationToken.None);
    }

    /// <summary>
    /// ONNX Runtime движков — только копия из папки приложения (Windows: проверка загруженного onnxruntime.dll
    /// и резолвер P/Invoke). Вне Windows библиотеку находит собственный резолвер пакета ONNX Runtime.
    /// </summary>
    internal static void PrepareRuntime(string baseDirectory)
    {
        if (!OperatingSystem.IsWindows())
        {
            Log.Information("Проверка onnxruntime.dll пропущена: не Windows");
            return;
        }

        // The loaded library is checked first; registering the resolver comes second.
        OnnxRuntimeGuard.EnsureOwnLoaded(baseDirectory);
        // False means a resolver was already registered; only the EnsureOwnLoaded check then
        // applies.
        if (!OnnxRuntimeGuard.RegisterOnnxRuntimeManagedResolver(baseDirectory))
        {
            Log.Warning("Резолвер P/Invoke для ONNX Runtime уже стоит: остаётся проверка EnsureOwnLoaded");
        }
    }

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.ExceptionObject as Exception, "Исполнитель наложений: необработанное исключение (завершение процесса: {IsTerminating})", e.IsTerminating);
        // Flushed inside the handler because the process may be terminating.
        Log.CloseAndFlush();
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        Log.Warning(e.Exception, "Исполнитель наложений: необработанное исключение задачи");
        // Marks the exception as observed after logging it.
        e.SetObserved();
    }
}
