namespace torraVik.Core.Diarization;

/// <summary>Итог уточнения разметки.</summary>
public enum DiarizationRefinementStatus
{
    /// <summary>Отпечатки сравнены с говорящими; перенесённых реплик может и не быть.</summary>
    Completed,

    /// <summary>Сравнивать не с чем: меньше двух говорящих набрали достаточно речи.</summary>
    NoBasis,

    /// <summary>Отпечатки не вычислились; назначение оставлено как есть.</summary>
    Failed,
}
