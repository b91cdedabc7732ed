using torraVik.Core.Overlaps;
using torraVik.Core.Storage;

namespace torraVik.Core.Diarization;

/// <summary>
/// Итог прогона: сколько реплик осталось без имени и почему. Поле
/// <see cref="Unassigned"/> равно <see cref="SpeakerAssignmentResult.Unassigned"/>,
/// так что число в журнале и состояние в БД не расходятся между собой.
/// </summary>
public sealed record DiarizationResult(
    long? SessionId,
    DiarizationState State,
    DiarizationReason Reason,
    int Speakers,
    int Assigned,
    // Реплики, чьё назначение прогон не тронул: диалоги с прежним составом
    // говорящих.
    int Kept,
    int Unassigned,
    TimeSpan Input,
    TimeSpan Processing,
    IReadOnlyList<DiarizationAssignment> Assignments,
    bool AudioErased,
    // Откуда взят вход прогона. Дефолт — разметка по рабочему аудиофайлу.
    DiarizationSource Source = DiarizationSource.WorkingAudio,

    // Какие из оставленных пометок прогон отверг и почему. Дефолт null даёт прежний разбор
    // записей, ещё без такого разряда.
    DiarizationRefinement? Refinement = null,
    // Таймлайн перекрытых речей на входе. Пусто, когда детекция не выполнялась.
    IReadOnlyList<OverlapDetection>? OverlapDetections = null,
    // По каждому говорящему из назначений: сколько реплик у него было до переноса имён и сколько
    // после. Пусто, когда переноса не было, или когда прогон не дошёл до назначения.
    IReadOnlyList<SpeakerNameOutcome>? Names = null,
    // Производный счётчик перекрытий; null, когда он не считался.
    OverlapRecount? OverlapRecount = null,
    // Время самой детекции перекрытий; у записей, собранных до появления поля, числа нет.
    TimeSpan? OverlapDetectionTime = null);
