namespace torraVik.Core.Diarization;

/// <summary>Срез буфера входа: <see cref="Length"/> отсчётов начиная с <see cref="Offset"/>.</summary>
public readonly record struct InputSpan(int Offset, int Length);
