using torraVik.Core.Storage;
using torraVik.Core.Transcription.Retranscription;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Renderbarer Zustand der Re-Transkriptions-Dialog-Sektion. Rein — wird aus der echten
/// <c>SessionAudioAvailability</c> abgeleitet, nie stummgeschaltet.
/// </summary>
public sealed record RetranscribeDialogView(
    bool CanSelectBoth,
    bool CanSelectLoopback,
    bool CanSelectMicrophone,
    RetranscriptionTargetChannel DefaultTargetChannel,
    string WarningText,
    bool AutoDiarizeDefault,
    bool IsExternalAudioMode,
    string? MissingAudioNoticeText,
    bool CanConfirm);
