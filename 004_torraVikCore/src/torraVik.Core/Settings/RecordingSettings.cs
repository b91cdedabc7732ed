namespace torraVik.Core.Settings;

/// <summary>
/// Настройки записи.
/// </summary>
public sealed record RecordingSettings
{
    /// <summary>Селектор микрофона; <c>null</c> — устройство связи Windows по умолчанию.</summary>
    public string? Microphone { get; init; }

    /// <summary>Селектор устройства вывода (системный звук); <c>null</c> — устройство Windows по умолчанию.</summary>
    public string? Speaker { get; init; }

    /// <summary>Имя «Я» в расшифровке; <c>null</c> — стандартное.</summary>
    public string? MeName { get; init; }

    /// <summary>Пользователь подтвердил, что собеседники предупреждены о записи.</summary>
    public bool ConsentConfirmed { get; init; }

    /// <summary>Напоминать о согласии перед каждой записью.</summary>
    public bool ConsentReminder { get; init; } = true;

    /// <summary>У микрофона несколько говорящих: его звук тоже разделяется по голосам.</summary>
    public bool MultipleMicSpeakers { get; init; }
}
