namespace torraVik.Core.Diarization;

// Ход разметки: текущая фаза и число обработанных элементов из общего числа.
public readonly record struct DiarizationProgress(DiarizationPhase Phase, int Processed, int Total);
