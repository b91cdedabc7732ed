namespace torraVik.Core.Diarization;

/// <summary>Какие имена говорящих сбрасывает применение разметки.</summary>
public enum DiarizationApplyScope
{
    UnnamedOnly,
    AllResetNames,
}
