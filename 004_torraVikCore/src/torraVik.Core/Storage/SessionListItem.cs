using System.Data.Common;
using torraVik.Core.Audio;
using Microsoft.Data.Sqlite;

namespace torraVik.Core.Storage;

/// <summary>
/// Список сессий для просмотров созвонов: одна строка на сессию с факторами, по которым человек
/// их различает (начало, длительность, исход, режим, число реплик, объём звука).
/// </summary>
/// <param name="Id">Внутренний id строки сессии.</param>
/// <param name="Uid">Публичный идентификатор сессии.</param>
/// <param name="StartedAt">Момент начала.</param>
/// <param name="Duration">
/// Длительность: для сессии в записи — от начала до последнего интервала транскрипта;
/// для завершённой — от границ интервалов.
/// </param>
/// <param name="State">Исход сессии.</param>
/// <param name="IsRecordingNow">Идёт ли запись сессии в момент опроса.</param>
/// <param name="Mode">Заявленный режим захвата.</param>
/// <param name="Title">Заголовок в календаре либо null, если сессия прочитана без него.</param>
/// <param name="MeUtterances">Реплик клиента.</param>
/// <param name="RemoteUtterances">Реплик собеседников.</param>
/// <param name="AudioBytes">Объём сохранённого звука на диске в байтах.</param>
/// <param name="Inputs">
/// Номера входов сессии, публичным кодом входа. Один элемент — сессия до появления второго входа;
/// столбец таблицы имён звука не несёт и отчёт к нему переходить не вынуждает.
/// </param>
public sealed record SessionListItem(
    long Id,
    string Uid,
    DateTimeOffset StartedAt,
    TimeSpan? Duration,
    StoredSessionState State,
    bool IsRecordingNow,
    string Mode,
    string? Title,
    int MeUtterances,
    int RemoteUtterances,
    long AudioBytes,
    IReadOnlyDictionary<AudioChannelKind, string> Inputs);
