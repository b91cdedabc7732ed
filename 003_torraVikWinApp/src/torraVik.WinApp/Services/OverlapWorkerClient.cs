/*
 * Runs one overlap worker process per call and reduces its stdout messages and its exit to a
 * single outcome. The process is started through the launcher. A WorkerStopper reads parsed
 * messages until exit and maps token cancellation to a cancel command with a kill deadline. A
 * callback tracks the terminal messages and the moment currently in progress. That moment id is
 * what a crash outcome carries, pointing to where the process died.
 */
using System.Diagnostics;
using torraVik.Core.Overlaps.Worker;
using torraVik.Windows.Processes;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Родительская сторона исполнителя наложений: запускает тот же exe в режиме исполнителя, читает строки
/// <see cref="OverlapWorkerMessage"/> из stdout и сводит конец процесса к <see cref="OverlapWorkerOutcome"/>.
/// Отмена — строка <c>cancel</c> в stdin; не вышел за <see cref="CancelGrace"/> — процесс снимается.
/// </summary>
public sealed class OverlapWorkerClient
{
    /// <summary>Сколько ждать выхода исполнителя после команды отмены.</summary>
    public static readonly TimeSpan CancelGrace = TimeSpan.FromSeconds(5);

    private readonly IWorkerProcessLauncher _launcher;
    private readonly ILogger<OverlapWorkerClient> _logger;
    private readonly TimeProvider _timeProvider;

    public OverlapWorkerClient(IWorkerProcessLauncher launcher, ILoggerFactory loggerFactory, TimeProvider timeProvider)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _launcher = launcher;
        _logger = loggerFactory.CreateLogger<OverlapWorkerClient>();
        _timeProvider = timeProvider;
    }

    /// <summary>Один прогон исполнителя; отмена даёт исход <see cref="OverlapWorkerOutcomeKind.Cancelled"/>.</summary>
    public async Task<OverlapWorkerOutcome> RunAsync(
        OverlapWorkerRequest request,
        IProgress<OverlapWorkerMessage>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // When cancellation is requested before launch, no process is started and the outcome
        // carries a fixed reason text.
        if (cancellationToken.IsCancellationRequested)
        {
            return new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.Cancelled, null, null, null, null, "Отменено до запуска.");
        }

        Process process;
        try
        {
            // Every launch exception becomes StartFailed with a logged error.
            process = _launcher.Start(request.ToArguments());
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Исполнитель наложений созвона #{SessionId} не запустился", request.SessionId);
            return new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.StartFailed, null, null, null, null, "Сбой запуска исполнителя.");
        }

        using (process)
        {
            var stopper = new WorkerStopper(process, CancelGrace, _timeProvider, _logger);
            OverlapWorkerFinished? finished = null;
            OverlapWorkerFailed? failed = null;
            var interrupted = false;
            // Holds the moment that has started but not finished, and stays set if the process
            // dies mid-moment.
            long? current = null;
            using (cancellationToken.Register(stopper.RequestCancel))
            {
                await stopper.ReadUntilExitAsync(OverlapWorkerMessage.Parse, message =>
                {
                    switch (message)
                    {
                        case OverlapWorkerMomentStarted started:
                            current = started.MomentId;
                            break;
                        // Only a finish for the current id clears it; e.g. started 7 then a finish
                        // for 6 leaves 7 as current.
                        case OverlapWorkerMomentFinished moment when moment.MomentId == current:
                            current = null;
                            break;
                        case OverlapWorkerFinished done:
                            finished = done;
                            break;
                        case OverlapWorkerFailed failure:
                            failed = failure;
                            break;
                        case OverlapWorkerInterrupted:
                            interrupted = true;
                            break;
                    }

                    progress?.Report(message);
                }, "наложений").ConfigureAwait(false);
            }

            // After a kill the exit code is treated as unknown (null), so none of the exit-code
            // comparisons below match.
            int? exitCode = stopper.Killed ? null : process.ExitCode;
            // Finished needs both the final message and the Finished exit code.
            if (finished != null && exitCode == OverlapWorkerExitCodes.Finished)
            {
                return new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.Finished, exitCode, finished, null, null, string.Empty);
            }

            // A kill only follows a cancel requested through the token, so a killed run always
            // lands here with the "removed after cancel" text. Token cancellation also outranks a
            // failure message written before exit.
            if (cancellationToken.IsCancellationRequested || interrupted || exitCode == OverlapWorkerExitCodes.Interrupted)
            {
                return new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.Cancelled, exitCode, null, null, null,
                    stopper.Killed ? "Исполнитель снят после отмены." : "Обработка прервана.");
            }

            if (failed != null)
            {
                _logger.LogWarning("Исполнитель наложений созвона #{SessionId}: ошибка {Error}, код выхода {ExitCode}",
                    request.SessionId, failed.Error, exitCode);
                // The worker's own message text becomes the outcome text.
                return new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.WorkerFailed, exitCode, null, failed, null, failed.Message);
            }

            // Процесс вышел без итога: момент, на котором он оборвался, — виновник падения.
            _logger.LogWarning("Исполнитель наложений созвона #{SessionId} завершился без итога, код выхода {ExitCode}, момент {MomentId}",
                request.SessionId, exitCode, current);
            // With no terminal message, the crash is attributed to the unfinished moment, which is
            // null if the process died between moments.
            return new OverlapWorkerOutcome(OverlapWorkerOutcomeKind.WorkerFailed, exitCode, null, null, current,
                "Исполнитель завершился без итога, код выхода " + exitCode + ".");
        }
    }
}
