namespace torraVik.Core.Overlaps.Worker;

/// <summary>Чем закончился исполнитель наложений со стороны родителя.</summary>
public enum OverlapWorkerOutcomeKind
{
    Cancelled,
    StartFailed,
    WorkerFailed,

    /// <summary>Исполнитель прислал итог обработки и вышел с кодом успеха.</summary>
    Finished,
}
