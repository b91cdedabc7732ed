namespace torraVik.Core.Storage;

/// <summary>Состояние разметки канала; в колонке — pending, running, completed, failed, skipped.</summary>
public enum DiarizationState
{
    Pending,
    Running,
    Completed,
    Failed,
    Skipped,
}
