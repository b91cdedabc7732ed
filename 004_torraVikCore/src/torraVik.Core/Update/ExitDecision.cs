namespace torraVik.Core.Update;

/// <summary>
/// Решение при выходе из приложения: новое состояние и способ запуска установки
/// (<see langword="null"/> — установка не запускается).
/// </summary>
public sealed record ExitDecision(
    UpdateState State,
    InstallMode? Mode);
