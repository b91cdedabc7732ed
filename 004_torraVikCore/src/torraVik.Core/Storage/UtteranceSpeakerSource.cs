namespace torraVik.Core.Storage;

/// <summary>Кем назначен говорящий реплики; число хранится в utterances.speaker_source.</summary>
public enum UtteranceSpeakerSource
{
    Channel = 0,
    Diarization = 1,
    Manual = 2,
    OverlapAuto = 3,
}
