namespace torraVik.Core.Storage;

/// <summary>
/// Итог удаления звука одной сессии: удалено ли что-то, сколько байт стёрто, сколько из них не удалось
/// перезаписать и отменена ли разметка, которой нужен был этот звук.
/// </summary>
public sealed record AudioDeleteOutcome(
    long SessionId,
    bool Deleted,
    long Bytes,
    long BytesNotOverwritten,
    bool Discarded);
