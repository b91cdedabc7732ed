/*
 * Runs one diarization worker process per call and turns its stdout protocol into a single
 * outcome. RunAsync starts the process through the launcher and hands it to a WorkerStopper. The
 * stopper reads parsed messages until exit and turns token cancellation into a cancel command with
 * a kill deadline. A callback records the finished, failed or interrupted message and forwards
 * every message to the progress sink. After exit, the kill flag, the recorded messages and the
 * exit code are checked in a fixed priority to pick the outcome kind.
 */
using System.Diagnostics;
using torraVik.Core.Diarization.Worker;
using torraVik.Windows.Processes;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Родительская сторона исполнителя разметки: запускает тот же exe в режиме исполнителя, читает его строки
/// JSON-протокола из stdout, передаёт их в ход работы и сводит конец процесса к <see cref="DiarizationWorkerOutcome"/>.
/// Отмена — строка <c>cancel</c> в stdin; не вышел за <see cref="CancelGrace"/> — процесс снимается.
/// </summary>
public sealed class DiarizationWorkerClient
{
    /// <summary>Сколько ждать выхода исполнителя после команды отмены.</summary>
    public static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(5);

    private readonly IWorkerProcessLauncher _launcher;
    private readonly ILogger<DiarizationWorkerClient> _logger;
    private readonly TimeProvider _timeProvider;

    public DiarizationWorkerClient(IWorkerProcessLauncher launcher, ILoggerFactory loggerFactory, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _launcher = launcher;
        _logger = loggerFactory.CreateLogger<DiarizationWorkerClient>();
        _timeProvider = timeProvider;
    }

    /// <summary>Один прогон исполнителя; исключений наружу не выпускает, отмена даёт исход, а не исключение.</summary>
    public async Task<DiarizationWorkerOutcome> RunAsync(
        DiarizationWorkerRequest request,
        IProgress<DiarizationWorkerMessage>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A token that is already cancelled skips the launch entirely and yields Interrupted with
        // no exit code.
        if (cancellationToken.IsCancellationRequested)
        {
            return new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.Interrupted, null);
        }

        Process process;
        try
        {
            // Any launch exception becomes StartFailed, so callers only ever receive an outcome.
            process = _launcher.Start(request.ToArguments());
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Исполнитель разметки сессии #{SessionId} не запустился", request.SessionId);
            return new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.StartFailed, null);
        }

        // The process is disposed only after the outcome is chosen, because ExitCode is read
        // inside this block.
        using (process)
        {
            var stopper = new WorkerStopper(process, CancelGrace, _timeProvider, _logger);
            // These locals are written only by the message callback and read after reading ends; a
            // later message of the same kind replaces an earlier one.
            WorkerFinished? finished = null;
            WorkerFailed? failed = null;
            var interrupted = false;
            // The registration lives only while output is read, so a cancel after the process
            // exits does nothing; a token cancelled just before this point fires the callback at
            // once on Register.
            using (cancellationToken.Register(stopper.RequestCancel))
            {
                await stopper.ReadUntilExitAsync(DiarizationWorkerMessage.Parse, message =>
                {
                    switch (message)
                    {
                        case WorkerFinished done:
                            finished = done;
                            break;
                        case WorkerFailed failure:
                            failed = failure;
                            break;
                        case WorkerInterrupted:
                            interrupted = true;
                            break;
                    }

                    // Every parsed message is reported, including the terminal ones just recorded.
                    progress?.Report(message);
                }, "разметки").ConfigureAwait(false);
            }

            var exitCode = process.ExitCode;
            // A forced kill outranks anything the worker wrote before it.
            if (stopper.Killed)
            {
                return new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.Killed, null);
            }

            // Completion needs both the finished message and the success code; a finished line
            // followed by any other code falls through to the later checks.
            if (finished != null && exitCode == DiarizationWorkerExitCodes.Success)
            {
                return new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.Completed, exitCode, Result: finished);
            }

            // Either signal is enough, so an interrupted message counts even when the exit code is
            // a failure code.
            if (interrupted || exitCode == DiarizationWorkerExitCodes.Interrupted)
            {
                return new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.Interrupted, exitCode);
            }

            // A failure message wins; without one, a known exit code is mapped to an error, e.g.
            // ModelsCorrupted becomes a ModelsCorrupted failure whose text carries the code.
            failed ??= FailureOf(exitCode);
            if (failed != null)
            {
                _logger.LogWarning("Исполнитель разметки сессии #{SessionId}: ошибка {Error}, код выхода {ExitCode}",
                    request.SessionId, failed.Error, exitCode);
                return new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.Failed, exitCode, Failure: failed);
            }

            _logger.LogWarning("Исполнитель разметки сессии #{SessionId} завершился без итога, код выхода {ExitCode}",
                request.SessionId, exitCode);
            // Reached when no failure message was seen and FailureOf does not map the exit code,
            // for example an unmapped code after no terminal message.
            return new DiarizationWorkerOutcome(DiarizationWorkerOutcomeKind.Crashed, exitCode);
        }
    }

    // Код выхода без строки ошибки: известные коды сводятся к ошибке, остальное — падение.
    private static WorkerFailed? FailureOf(int exitCode) => exitCode switch
    {
        DiarizationWorkerExitCodes.BadArguments => new WorkerFailed(DiarizationWorkerError.BadArguments, "Код выхода " + exitCode + "."),
        DiarizationWorkerExitCodes.ModelsUnavailable => new WorkerFailed(DiarizationWorkerError.ModelsUnavailable, "Код выхода " + exitCode + "."),
        DiarizationWorkerExitCodes.ModelsCorrupted => new WorkerFailed(DiarizationWorkerError.ModelsCorrupted, "Код выхода " + exitCode + "."),
        DiarizationWorkerExitCodes.StoreUnavailable => new WorkerFailed(DiarizationWorkerError.StoreUnavailable, "Код выхода " + exitCode + "."),
        DiarizationWorkerExitCodes.SessionUnavailable => new WorkerFailed(DiarizationWorkerError.SessionNotFound, "Код выхода " + exitCode + "."),
        DiarizationWorkerExitCodes.Failed => new WorkerFailed(DiarizationWorkerError.EngineFailed, "Код выхода " + exitCode + "."),
        _ => null,
    };
}
