namespace torraVik.Core.Update;

/// <summary>Решение при запуске приложения: новое состояние, действие и файлы обновления к удалению.</summary>
public sealed record StartupDecision(
    UpdateState State,
    StartupAction Action,
    IReadOnlyList<string> FilesToDelete);
