using torraVik.Core.Diarization;

namespace torraVik.Core.Storage;

/// <summary>
/// Итог записи диаризации.
/// </summary>
/// <param name="Speakers">Спикеров в результате.</param>
/// <param name="Assigned">Реплик, получивших назначение.</param>
/// <param name="Kept">Назначения/имена прежних запусков, перенесённые по наибольшему перекрытию.</param>
/// <param name="Unassigned">Реплик, не попавших ни в один сегмент диаризации.</param>
/// <param name="NamesReset">Сброшенных имён.</param>
/// <param name="ManualReset">Сброшенных ручных имён.</param>
/// <param name="Names">Решения по именам спикеров.</param>
/// <param name="Recount">Пересчёт перекрытий.</param>
public sealed record DiarizationApplyOutcome(
    int Speakers,
    int Assigned,
    int Kept,
    int Unassigned,
    int NamesReset = 0,
    int ManualReset = 0,
    IReadOnlyList<SpeakerNameOutcome>? Names = null,
    OverlapRecount? Recount = null);
