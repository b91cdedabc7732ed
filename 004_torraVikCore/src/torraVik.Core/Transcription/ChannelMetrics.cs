using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

/// <summary>
/// Метрики одного канала. Это не для красивого отображения, а для быстрого
/// поиска проблемного модуля: без этих чисел потерянный пакет, смещение
/// таймлайна и ровный ноль невозможно различить.
/// </summary>
/// <param name="Channel">Какой канал.</param>
/// <param name="Status">Идёт запись, упала, закрыта, осталась та или пишет только одна.</param>
/// <param name="Position">Где сейчас на таймлайне — сколько аудио принято.</param>
/// <param name="DroppedPackets">Пакеты, которым не нашлось места в очереди.</param>
/// <param name="SilenceSamplesInserted">Сколько тишины вставлено на разрывы, чтобы сетка времени осталась ровной.</param>
/// <param name="TimelineCorrections">Сколько раз таймлайн ставили обратно: время пакета оказывалось меньше ожидаемого.</param>
/// <param name="Discontinuities">Сколько разрывов вставлено.</param>
/// <param name="LastRmsDbfs">Уровень последнего пакета: канал говорит жив или замер.</param>
/// <param name="SegmentsProduced">Сколько фрагментов речи уже отдано дальше.</param>
/// <param name="ForcedSplits">Сколько раз длинный монолог разрезали не на паузе, а насильно.</param>
public sealed record ChannelMetrics(
    AudioChannelKind Channel,
    AudioSourceStatus Status,
    TimeSpan Position,
    long DroppedPackets,
    long SilenceSamplesInserted,
    long TimelineCorrections,
    int Discontinuities,
    double LastRmsDbfs,
    long SegmentsProduced,
    long ForcedSplits);
