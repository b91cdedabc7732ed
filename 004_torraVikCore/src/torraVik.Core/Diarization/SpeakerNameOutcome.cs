namespace torraVik.Core.Diarization;

/// <summary>
/// По одному говорящему: сколько реплик из назначений он держал до переноса имён и сколько после.
/// </summary>
public sealed record SpeakerNameOutcome(long SpeakerId, int UtterancesBefore, int UtterancesAfter);
