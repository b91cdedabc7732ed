namespace torraVik.Core.Diarization;

public enum SpeakerNamePolicy
{
    // Имена, выбранные пользователем, сохраняются.
    Safe,
    // Все имена сбрасываются.
    Reset
}
