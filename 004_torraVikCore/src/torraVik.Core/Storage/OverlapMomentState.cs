namespace torraVik.Core.Storage;

/// <summary>Состояние спорного момента; в колонке — snake_case имени.</summary>
public enum OverlapMomentState
{
    New,
    Done,
    Unintelligible,
    /// <summary>
    /// In the column this is stored as no_second_voice.
    /// </summary>
    NoSecondVoice,
    Skipped,
    Rejected,
    Failed,
}
