using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

/// <summary>Настройки захвата одного канала.</summary>
internal sealed record WasapiCaptureOptions
{
    /// <summary>Выбранное устройство; <see langword="null"/> — устройство по умолчанию для канала.</summary>
    public DeviceSelector? Device { get; init; }

    public AudioChannelKind Channel { get; init; }

    /// <summary>Процесс, чей звук захватывается вместо всего вывода (только для системного звука).</summary>
    public uint? ProcessId { get; init; }

    /// <summary>Задержки повторов открытия; последняя повторяется.</summary>
    public IReadOnlyList<TimeSpan> RetryBackoff { get; init; } =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
    ];

    /// <summary>Склейка серии уведомлений устройств перед перезапуском.</summary>
    public TimeSpan RestartDebounce { get; init; } = TimeSpan.FromMilliseconds(500);

    /// <summary>Держать ли тихий рендер на устройстве вывода, чтобы loopback шёл и в тишине.</summary>
    public bool SilenceRenderer { get; init; } = true;

    /// <summary>Эхоподавление на микрофоне.</summary>
    public bool EchoCancellation { get; init; }

    /// <summary>Длина буфера WASAPI.</summary>
    public int BufferMilliseconds { get; init; } = 100;
}
