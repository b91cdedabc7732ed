using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Состояние разметки созвона: что идёт, на каком этапе, с каким прогрессом и итогом;
/// <see cref="NotStarted"/> — обработка не запущена;
/// <see cref="Outcome"/> — результат воркера.
/// </summary>
public sealed record DiarizationRunState(
    DiarizationRunKind Kind,                  // Что именно идёт: разбор аудио или полная разметка
    DiarizationPhase? Phase = null,           // Текущий этап; null — этапа нет
    int? Percent = null,                      // Прогресс текущего этапа, 0..100
    WorkerFinished? Result = null,            // Итог при завершении; null — разбор не дошёл до конца
    string? Problem = null)                   // Текст проблемы, когда Result несёт причину
{
    /// <summary>Обработка не запущена.</summary>
    public bool NotStarted { get; init; }

    /// <summary>Какой запрос обрабатывается.</summary>
    public DiarizationRequestKind Request { get; init; }

    /// <summary>Итог воркера по причине завершения — null, пока итога нет.</summary>
    public DiarizationWorkerOutcomeKind? Outcome { get; init; }

    /// <summary>Ошибка воркера, если она была — null, когда её не было.</summary>
    public DiarizationWorkerError? Error { get; init; }

    /// <summary>Канал, который размечается.</summary>
    public DiarizationChannelTarget Channel { get; init; } = DiarizationChannelTarget.Loopback;

    /// <summary>Подсказка числа людей для обработки — null, когда запрос был без подсказки.</summary>
    public int? Speakers { get; init; }

    /// <summary>Политика имён, с которой выполняется обработка.</summary>
    public SpeakerNamePolicy SpeakerNames { get; init; } = SpeakerNamePolicy.Keep;
}
