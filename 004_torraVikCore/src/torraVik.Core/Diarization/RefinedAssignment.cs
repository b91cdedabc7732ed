namespace torraVik.Core.Diarization;

/// <summary>
/// Назначение реплик после уточнения по голосовым отпечаткам и итог уточнения
/// (<see langword="null"/> — уточнение не проводилось).
/// </summary>
internal sealed record RefinedAssignment(
    SpeakerAssignmentResult Assignment,
    DiarizationRefinement? Summary);
