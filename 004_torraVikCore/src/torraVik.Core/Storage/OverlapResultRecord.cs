using torraVik.Core.Overlaps;

namespace torraVik.Core.Storage;

/// <summary>
/// Moment fixé par protection compare-and-set avant accès vocal.
/// Les écritures ultérieures échouent si révision ou locuteur principal changent.
/// </summary>
internal sealed record OverlapResultRecord(
    long MomentId,
    long ExpectedRevision,
    long MainSpeakerIdAtStart,
    OverlapMomentState State,
    OverlapFailure? Failure,
    string? Text,
    TimeSpan? VoiceStart,
    TimeSpan? VoiceEnd,
    long? SecondSpeakerId,
    long? TransferSpeakerId,
    bool RestoreFromAutoMove,
    long? HintSpeakerId,
    bool SameVoiceHint,
    string? VoiceRelativePath,
    long? VoiceBytes,
    TimeSpan? VoiceDuration,
    int VoiceGeneration,
    bool Automatic,
    string? MainRefinedText = null,
    OverlapRefinementState MainRefinedState = OverlapRefinementState.None,
    string? MainOriginalText = null);
