namespace torraVik.Core.Storage;

/// <summary>Точки обрыва миграции.</summary>
public enum MigrationPoint
{
    /// <summary>
    /// AfterCopy, AfterSteps and BetweenRenames are the points where a migration can be made to
    /// stop.
    /// </summary>
    AfterCopy,
    AfterSteps,
    BetweenRenames,
}

/// <summary>Швы для принудительного брошенного исключения и нехватки места; рабочая сборка — нулевые.</summary>
internal sealed record MigrationFaults(
    int? ThrowInStep = null,
    MigrationPoint? AbandonAt = null,
    long? FreeBytes = null);

/// <summary>Брошенное процессом исключение после записи состояния миграции.</summary>
internal sealed class MigrationAbandonedException : Exception
{
    public MigrationAbandonedException(MigrationPoint point)
        : base($"Перенос хранилища прерван в точке {point}.")
    {
        // The point is kept on the exception, so a catcher can tell which stage was reached
        // without parsing the message.
        Point = point;
    }

    public MigrationPoint Point { get; }
}
