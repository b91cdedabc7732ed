namespace torraVik.Core.Storage;

/// <summary>Состояние сохранённой сессии; в колонке sessions.state — через StoredSessionStates.</summary>
public enum StoredSessionState
{
    Recording,
    Completed,
    Faulted,
    Interrupted,
}
