namespace torraVik.Core.Diarization;

// Итог уточнения разметки: статус, число обработанных и перенесённых реплик, длительность.
public sealed record DiarizationRefinement(
    DiarizationRefinementStatus Status,
    int Embedded,
    int Moved,
    TimeSpan Duration);
