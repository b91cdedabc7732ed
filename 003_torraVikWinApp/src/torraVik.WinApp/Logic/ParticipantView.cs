namespace torraVik.WinApp.Logic;

/// <summary>Участник на карточке разговора: кружок с инициалами и число его реплик.</summary>
public sealed record ParticipantView(
    long SpeakerId,
    string Name,
    string Initials,
    int ColorSlot,
    int Utterances);
