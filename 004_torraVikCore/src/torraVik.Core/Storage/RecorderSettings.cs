namespace torraVik.Core.Storage;

/// <summary>Настройки записи сигналов, общие для writer и его участков.</summary>
internal sealed record RecorderSettings(
    TimeSpan BusyTimeout,
    TimeSpan RetryInterval,
    TimeSpan RetryBusyTimeout,
    TimeSpan CompleteTimeout);
