using torraVik.Windows.Audio;

namespace torraVik.Windows.Recording;

/// <summary>
/// Выбор носителей разговора: какие микрофон, эхо-подавление и вывод
/// записываются.
///
/// <see cref="LoopbackProcessId"/> задаёт процесс, чей звук берётся через
/// WASAPI Process Loopback вместо всего вывода.
/// </summary>
public sealed record CaptureSetup
{
    /// <summary>
    /// A setup with no initializers records the default communications microphone and the default
    /// console output, with echo cancellation on and no process loopback.
    /// </summary>
    public DeviceSelector Microphone { get; init; } = DeviceSelector.DefaultCommunications;

    /// <summary>Подавлять ли эхо вывода на микрофоне?</summary>
    public bool EchoCancellation { get; init; } = true;

    public DeviceSelector Speaker { get; init; } = DeviceSelector.DefaultConsole;

    /// <summary>Идентификатор процесса для Process Loopback.</summary>
    public uint? LoopbackProcessId { get; init; }

    /// <summary>Подпись процесса в лог и карточку статуса.</summary>
    public string? LoopbackProcessDescription { get; init; }
}
