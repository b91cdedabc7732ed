namespace torraVik.Core.Diarization;

/// <summary>
/// Decides whether user-chosen speaker names survive a re-run.
/// </summary>
public enum SpeakerNamePolicy
{
    // Имена, выбранные пользователем, сохраняются.
    Keep,
    // Все имена сбрасываются.
    Reset
}
