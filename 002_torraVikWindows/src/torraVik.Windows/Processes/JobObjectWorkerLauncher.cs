/*
 * Starts worker processes from the current executable, or from a given one, with stdin and stdout
 * redirected as UTF-8, and assigns each to a KillOnCloseJob. The constructor resolves the
 * executable path and, when the app runs under the dotnet host, keeps the entry assembly's path to
 * pass as the first argument. Start builds the argument list, launches the process, then assigns
 * it to the job. A process that cannot be assigned is killed and the assignment error is rethrown,
 * so the caller gets either a started, assigned process or an exception.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace torraVik.Windows.Processes;

/// <summary>
/// Запускает рабочие процессы тем же exe и назначает их в общее задание <see cref="KillOnCloseJob"/>: процессы
/// не переживают приложение. Вне Windows задания нет, процесс запускается без него.
/// </summary>
public sealed partial class JobObjectWorkerLauncher : IWorkerProcessLauncher
{
    /// <summary>
    /// Passing false leaves out the byte-order mark, so the redirected streams do not begin with
    /// BOM bytes.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(false);

    private readonly KillOnCloseJob _job;
    private readonly ILogger _logger;
    private readonly string _executablePath;
    /// <summary>
    /// Set only when the exe is the dotnet host; it then goes first in every argument list.
    /// </summary>
    private readonly string? _entryAssembly;

    /// <param name="executablePath">Exe исполнителя; по умолчанию — exe текущего процесса.</param>
    public JobObjectWorkerLauncher(KillOnCloseJob job, ILogger<JobObjectWorkerLauncher> logger, string? executablePath = null)
    {
        ArgumentNullException.ThrowIfNull(job);
        ArgumentNullException.ThrowIfNull(logger);
        _job = job;
        _logger = logger;
        // An explicit path wins, then Environment.ProcessPath; with neither the constructor
        // throws.
        _executablePath = executablePath
            ?? Environment.ProcessPath
            ?? throw new InvalidOperationException("Путь к exe текущего процесса неизвестен.");

        // Приложение, запущенное через хост dotnet (без собственного exe), запускает исполнителя так же: хост и сборка.
        if (executablePath is null
            && Path.GetFileNameWithoutExtension(_executablePath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
        {
            _entryAssembly = System.Reflection.Assembly.GetEntryAssembly()?.Location;
        }
    }

    /// <inheritdoc />
    public Process Start(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var startInfo = new ProcessStartInfo(_executablePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = Utf8NoBom,
            StandardOutputEncoding = Utf8NoBom,
        };
        // A null or empty location adds nothing, and the arguments are passed as they are.
        if (!string.IsNullOrEmpty(_entryAssembly))
        {
            startInfo.ArgumentList.Add(_entryAssembly);
        }

        foreach (var argument in arguments)
        {
            // ArgumentList quotes each entry separately, so arguments with spaces arrive whole.
            startInfo.ArgumentList.Add(argument);
        }

        var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"Рабочий процесс не запущен: {_executablePath}.");
        try
        {
            _job.Assign(process);
        }
        catch (Exception exception)
        {
            // Процесс вне задания может пережить приложение: он завершается сразу.
            LogAssignFailed(_logger, process.Id, exception);
            try
            {
                // Kill errors are swallowed so the assignment error is the one rethrown; the whole
                // process tree is killed.
                process.Kill(entireProcessTree: true);
            }
            catch (Exception)
            {
            }

            process.Dispose();
            // Rethrowing with throw keeps the original stack trace of the assignment failure.
            throw;
        }

        LogStarted(_logger, process.Id, _job.IsActive);
        return process;
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Рабочий процесс запущен: PID {ProcessId} (в объекте задания: {InJob})")]
    private static partial void LogStarted(ILogger logger, int processId, bool inJob);

    [LoggerMessage(Level = LogLevel.Error, Message = "Рабочий процесс PID {ProcessId} не назначен в объект задания и завершён")]
    private static partial void LogAssignFailed(ILogger logger, int processId, Exception exception);
}
