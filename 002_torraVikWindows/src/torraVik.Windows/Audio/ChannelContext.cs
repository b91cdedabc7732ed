using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

/// <summary>Фиксированный контекст канала — чистая политика рестарта не знает про потоки.</summary>
internal readonly record struct ChannelContext(
    AudioChannelKind Channel,
    DeviceSelector Selector,
    string? CurrentDeviceId,
    bool EchoCancellation = false,
    bool ProcessCapture = false,
    string? AecReferenceId = null);
