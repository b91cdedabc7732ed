using torraVik.Core.Diarization.Worker;

namespace torraVik.WinApp.Services;

/// <summary>Исход рабочего процесса разметки: вид, код выхода, итог или сообщение об ошибке.</summary>
/// <param name="Kind">Чем кончился процесс.</param>
/// <param name="ExitCode">Код выхода; null — процесс не запустился или не завершился сам.</param>
/// <param name="Result">Итог разметки при <see cref="DiarizationWorkerOutcomeKind.Completed"/>.</param>
/// <param name="Failure">Ошибка, присланная процессом при <see cref="DiarizationWorkerOutcomeKind.Failed"/>.</param>
public sealed record DiarizationWorkerOutcome(
    DiarizationWorkerOutcomeKind Kind,
    int? ExitCode,
    WorkerFinished? Result = null,
    WorkerFailed? Failure = null);
