namespace torraVik.Core.Overlaps;

/// <summary>Чем закончился проход обработки спорных моментов сессии.</summary>
public enum OverlapBatchOutcome
{
    Completed,
    Interrupted,
    OutOfMemory,
    SessionGone,
}
