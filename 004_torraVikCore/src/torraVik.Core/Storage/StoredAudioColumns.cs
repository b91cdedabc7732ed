using torraVik.Core.Output;
using torraVik.Core.Transcription;

namespace torraVik.Core.Storage;

/// <summary>
/// Значения колонок, из которых рантайм это состояние читает. Столбцов два, и рассинхрон был бы
/// тихим: запись считалась бы zero-byte, хотя файл цел, а созвон без кода события выглядел бы
/// целым. Поэтому все три читателя и писатель берут строки только отсюда.
/// </summary>
internal static class StoredAudioColumns
{
    /// <summary>
    /// Код события в <c>meeting_events</c> — тот же snake_case, под которым загрузка показывает
    /// сбой записи, и по которому <c>SessionReadyEvents</c> считает файл непригодным к разбору.
    /// </summary>
    public static readonly string FailedEventCode =
        TranscriptFormatting.SnakeCase(PipelineWarningCode.StoredAudioFailed);

    /// <summary>Значение колонки по состоянию. Неизвестное состояние — ошибка, не запасной вариант.</summary>
    public static string ToColumn(StoredAudioState state) => state switch
    {
        StoredAudioState.Complete => "complete",
        StoredAudioState.Incomplete => "incomplete",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Неизвестное состояние файла звука."),
    };

    /// <summary>Состояние по значению колонки. Неизвестное значение в базе — ошибка, не запасной вариант.</summary>
    public static StoredAudioState StateFromColumn(string value) => value switch
    {
        "complete" => StoredAudioState.Complete,
        "incomplete" => StoredAudioState.Incomplete,
        _ => throw new InvalidDataException($"Неизвестное состояние файла звука в базе: {value}"),
    };

    /// <summary>Значение колонки по режиму. Неизвестный режим — ошибка, не запасной вариант.</summary>
    public static string ToColumn(SessionAudioMode mode) => mode switch
    {
        SessionAudioMode.Stored => "stored",
        SessionAudioMode.NotStored => "not_stored",
        _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "Неизвестный режим звука."),
    };

    /// <summary>Режим по значению колонки. Неизвестное значение в базе — ошибка, не запасной вариант.</summary>
    public static SessionAudioMode ModeFromColumn(string value) => value switch
    {
        "stored" => SessionAudioMode.Stored,
        "not_stored" => SessionAudioMode.NotStored,
        _ => throw new InvalidDataException($"Неизвестный режим звука в базе: {value}"),
    };
}
