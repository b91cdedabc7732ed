namespace torraVik.Core.Storage;

/// <summary>Проверка, жив ли процесс-владелец записи хранилища.</summary>
internal interface IProcessLiveness
{
    /// <summary>
    /// Жив ли процесс <paramref name="processId"/>, запущенный в <paramref name="startedAt"/>
    /// (<see langword="null"/> — момент старта не записан).
    /// </summary>
    bool IsAlive(int processId, DateTimeOffset? startedAt);
}
