namespace torraVik.Core.Diarization;

/// <summary>
/// Отрезок речи одного говорящего из разметки: отсчёты 16 кГц [<see cref="StartSample"/>, <see cref="EndSample"/>)
/// и номер кластера движка <see cref="Speaker"/>.
/// </summary>
public readonly record struct SpeakerSegment(long StartSample, long EndSample, int Speaker);
