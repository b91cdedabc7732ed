namespace torraVik.WinApp.Services;

using torraVik.Core.Overlaps.Worker;
using Microsoft.Extensions.Logging;

public sealed partial class OverlapController
{
    /// <summary>
    /// Итог запуска исполнителя в очереди созвона. Мягкая отмена (запись, разметка) возвращает недоделанные моменты
    /// в очередь; остановка и выход очищают её; сбой и итог завершают работу созвона.
    /// </summary>
    /// <param name="taken">Момент, на котором исполнитель автообработки упал: ему засчитывается попытка.</param>
    /// <returns>Автообработка созвона завершилась: пороговый запуск можно снимать, если делать больше нечего.</returns>
    private bool ApplyOutcomeLocked(SessionWork work, OverlapWorkerOutcome outcome, Interrupt token, out long? taken)
    {
        var automatic = work.Request == OverlapRequestKind.Automatic;
        // Only automatic runs charge an attempt to the moment the worker crashed on. User runs
        // never count toward MaxAutoAttempts.
        taken = automatic && outcome.Kind == OverlapWorkerOutcomeKind.WorkerFailed ? outcome.CrashedMomentId : null;

        // Исполнитель успел дойти до конца: отмена ничего не меняет.
        if (outcome.Kind == OverlapWorkerOutcomeKind.Finished)
        {
            work.Batch.Clear();
            work.Current = null;
            // Moments enqueued during the run are still waiting. The session stays active, and the
            // loop picks it up again.
            if (work.Queued.Count > 0) return false;
            work.Terminal = OverlapQueueKind.Finished;
            return automatic;
        }

        // While the app is exiting, even a soft interrupt falls through to the stopping branch.
        if (token is Interrupt.Recording or Interrupt.Diarization && !_exiting)
        {
            // Недоделанные моменты — в начало очереди: продолжатся, когда слот освободится.
            var rest = new List<long>();
            if (work.Current is { } current) rest.Add(current);
            rest.AddRange(work.Batch);
            work.Batch.Clear();
            work.Current = null;
            // The in-progress moment goes first, then the rest of the batch, ahead of newer
            // requests. Ids already queued are skipped, so nothing is listed twice.
            work.Queued.InsertRange(0, rest.Where(id => !work.Queued.Contains(id)));
            work.Pause = token == Interrupt.Recording ? OverlapPause.Recording : OverlapPause.Diarization;
            return false;
        }

        // Strong interrupts, or a worker that reported Cancelled with no interrupt recorded, end
        // as Stopped without a problem text.
        if (token != Interrupt.None || outcome.Kind == OverlapWorkerOutcomeKind.Cancelled)
        {
            work.Clear();
            work.Terminal = OverlapQueueKind.Stopped;
            return false;
        }

        work.Clear();
        work.Terminal = OverlapQueueKind.Failed;
        work.Problem = ProblemText(outcome);
        _logger.LogWarning("Обработка спорных моментов, созвон #{SessionId}: сбой {Kind}, ошибка {Error}: {Problem}",
            work.SessionId, outcome.Kind, outcome.Failure?.Error, outcome.Problem);
        // Failure of an automatic run also reports completion, so the caller can clear the
        // auto-pending flag once nothing is left.
        return automatic;
    }
}
