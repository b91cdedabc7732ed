namespace torraVik.Core.Transcription;

/// <summary>Роль говорящего; число хранится в speakers.role: 0 — «Я» (одна на сессию), 1 — собеседник, 2 — у микрофона.</summary>
public enum SpeakerRole
{
    Me = 0,
    Remote = 1,
    Microphone = 2,
}
