namespace torraVik.Core.Update;

/// <summary>
/// Состояние после проверки обновлений: новое состояние, выбранный файл (если манифест принят),
/// причина неудачи и файлы прежнего обновления к удалению.
/// </summary>
public sealed record CheckApplied(
    UpdateState State,
    UpdateSelection? Offer,
    CheckFailure Failure,
    IReadOnlyList<string> FilesToDelete);
