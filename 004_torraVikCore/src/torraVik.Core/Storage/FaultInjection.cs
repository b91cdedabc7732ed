namespace torraVik.Core.Storage;

/// <summary>Точки обрыва миграции (SPEC-v02 §11/§18/§21/B26, SPEC-v02-TESTS TDD-54).</summary>
public enum MigrationPoint
{
    AfterCopy,
    AfterSteps,
    BetweenRenames,
}

/// <summary>Швы для принудительного брошенного исключения и нехватки места (SPEC-v02 §11/§24); рабочая сборка — нулевые.</summary>
internal sealed record MigrationFaults(
    int? ThrowInStep = null,
    MigrationPoint? AbandonAt = null,
    long? FreeBytes = null);

/// <summary>И2R2-18 и B26: брошенное процессом исключение после записи состояния миграции.</summary>
internal sealed class MigrationAbandonedException : Exception
{
    public MigrationAbandonedException(MigrationPoint point)
        : base($"Перенос хранилища прерван в точке {point}.")
    {
        Point = point;
    }

    public MigrationPoint Point { get; }
}
