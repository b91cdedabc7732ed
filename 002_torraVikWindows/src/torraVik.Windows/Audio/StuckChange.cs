using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

/// <summary>
/// Изменение состава реестра залипших захватов.
/// </summary>
/// <param name="Channel">Срез (канал аудио), в котором изменилось залипание.</param>
/// <param name="DeviceId">Идентификатор залипшего устройства.</param>
/// <param name="Kind">Добавлен или снят.</param>
internal readonly record struct StuckChange(AudioChannelKind Channel, string DeviceId, StuckChangeKind Kind);
