using torraVik.Core.Audio;

namespace torraVik.Core.Transcription;

/// <summary>
/// Снимок диагностики для CLI/GUI.
/// </summary>
/// <param name="State">Жизненный цикл сессии.</param>
/// <param name="Elapsed">Сколько времени собирается дорожка (осталась и пишет).</param>
/// <param name="Channels">Метрики каждого канала. Дорожка без сообщений не входит.</param>
/// <param name="SttQueueLength">Размер очереди распознавания сейчас.</param>
/// <param name="SttQueueAudio">Длительность аудио в этой очереди.</param>
/// <param name="SttRealTimeFactor">На сколько таймлайн убегает (или отстаёт) от настоящего времени.</param>
/// <param name="UtterancesPublished">Уже распознано и передано дальше.</param>
/// <param name="EmptyResults">Пусто, не ошибка: тишина, шум, мусорное эхо.</param>
/// <param name="SegmentsDropped">Сколько фрагментов отброшено из-за перегруза. Цифра должна быть около нуля.</param>
/// <param name="LatencyP50">Задержка от конца фразы до передачи: медиана...</param>
/// <param name="LatencyP95">...и 95-й процентиль, где учтены очередь и распознавание. Без них видно только среднее, которое прячет выбросы.</param>
/// <param name="LatencyMax">Наихудшая.</param>
public sealed record SessionMetrics(
    SessionState State,
    TimeSpan Elapsed,
    IReadOnlyList<ChannelMetrics> Channels,
    int SttQueueLength,
    TimeSpan SttQueueAudio,
    double SttRealTimeFactor,
    long UtterancesPublished,
    long EmptyResults,
    long SegmentsDropped,
    TimeSpan? LatencyP50,
    TimeSpan? LatencyP95,
    TimeSpan? LatencyMax);
