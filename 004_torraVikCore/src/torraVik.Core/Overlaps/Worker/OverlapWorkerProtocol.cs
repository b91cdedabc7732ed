using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps.Worker;

/// <summary>Сообщение протокола «родитель — исполнитель наложений» (обмен stdout/stdin).</summary>
/// <remarks>
/// Текстовый обмен (родитель STDIN для запросов, исполнитель STDOUT для событий). Сериализация вручную по
/// примеру <c>Diarization/Worker/WorkerMessageJson.cs</c>: байтовый JSON-писатель
/// <c>Utf8JsonWriter(ArrayBufferWriter&lt;byte&gt;)</c> и чтение <c>JsonDocument</c> через <c>TryGetProperty</c> с
/// типизированным разбором каждого значения. Источник-генератор и прямое приведение начала сообщения вовсе не
/// применяются. Каждое событие — ровно одна строка, завершённая <c>\n</c>; переходы строки внутри текста
/// кодируются JSON и не рвут протокол. Версия поля <c>v</c> — <see cref="OverlapWorkerJson.ProtocolVersion"/>;
/// неизвестная версия отклоняется, а неизвестный вид сообщения игнорируется.
/// </remarks>
public abstract record OverlapWorkerMessage
{
    /// <summary>Однострочная UTF-8 запись протокола без завершающего перевода строки.</summary>
    public static string Serialize(OverlapWorkerMessage message)
    {
        // The returned line has no terminator. The writer appends exactly one \n, so the text must
        // not contain raw line breaks, which JSON encoding keeps out.
        ArgumentNullException.ThrowIfNull(message);
        return OverlapWorkerJson.Serialize(message);
    }

    /// <summary>Разбор одной строки протокола; <see langword="null"/> — неизвестный вид сообщения.</summary>
    public static OverlapWorkerMessage? Parse(string line)
    {
        // A null result means the message kind is unknown and the line should be skipped, not
        // treated as an error. An unknown protocol version is rejected instead.
        ArgumentNullException.ThrowIfNull(line);
        return OverlapWorkerJson.Parse(line);
    }
}

/// <summary>
/// Запуск исполнителя: идентификатор процесса, идентификатор сессии и число моментов
/// обработки.
/// </summary>
public sealed record OverlapWorkerStarted(int ProcessId, long SessionId, int Moments) : OverlapWorkerMessage;

/// <summary>Загрузка моделей завершена: длительность, число потоков и среда выполнения; носитель длительности — миллисекунды.</summary>
public sealed record OverlapWorkerModelsLoaded(TimeSpan LoadDuration, int Threads, string Runtime)
    : OverlapWorkerMessage;

/// <summary>Центроиды сессии рассчитаны: число говорящих и длительность расчёта.</summary>
public sealed record OverlapWorkerCentroids(int Speakers, TimeSpan Duration) : OverlapWorkerMessage;

/// <summary>Начата обработка момента (по идентификатору).</summary>
public sealed record OverlapWorkerMomentStarted(long MomentId) : OverlapWorkerMessage;

/// <summary>
/// Обработка момента завершена: фиксированное состояние, мягкая причина отказа (если была), признак автоперемещения,
/// признак сохранения ручной правки, длительность окна и длительность вычислений.
/// </summary>
public sealed record OverlapWorkerMomentFinished(long MomentId, OverlapMomentState State, OverlapFailure? Failure,
    bool AutoMoved, bool KeptUserEdit, TimeSpan Audio, TimeSpan Processing) : OverlapWorkerMessage;

/// <summary>Обработка сессии завершена без отмены: счётчики и длительность вычислений.</summary>
public sealed record OverlapWorkerFinished(int Processed, int Failed, int AutoMoved, TimeSpan Processing)
    : OverlapWorkerMessage;

/// <summary>Обработка прервана по <c>cancel</c>.</summary>
public sealed record OverlapWorkerInterrupted : OverlapWorkerMessage;

/// <summary>Дефект исполнителя вне обработки момента: отсутствие модели, занятость хранилища, потеря хранилища, неразбираемое задание.</summary>
public sealed record OverlapWorkerFailed(OverlapWorkerError Error, string Message) : OverlapWorkerMessage;
