namespace torraVik.Core.Storage;

/// <summary>Итог записи события сессии в хранилище.</summary>
public enum RecorderWriteState
{
    Saved,
    Deferred,
    Failed,
    Recovered,
}
