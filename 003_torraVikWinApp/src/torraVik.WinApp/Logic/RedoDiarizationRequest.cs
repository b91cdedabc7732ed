using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;
using System.Runtime.CompilerServices;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Immutable request for redoing diarization of a session.
/// </summary>
public sealed record RedoDiarizationRequest(
    long SessionId,
    int? SpeakerCountHint,
    DiarizationApplyScope Scope,
    string? ExternalAudioFilePath = null,
    DiarizationChannelTarget ChannelTarget = DiarizationChannelTarget.Both,
    string? ExternalMicAudioFilePath = null);

/// <summary>
/// Immutable snapshot of the options chosen for redoing diarization.
/// </summary>
public sealed record RedoDiarizationOptions(
    DiarizationChannelTarget ChannelTarget,
    SpeakerCountOption CountOption,
    int? ExactCount,
    DiarizationApplyScope Scope,
    string AudioFilePath,
    string? MicAudioFilePath = null);

/// <summary>
/// Presentation-ready speaker name state for the Redo toolbox.
/// </summary>
public sealed record RedoScopeView(
    SpeakerNamePolicy Names,
    string Text,
    string Warning,
    IReadOnlyList<ChoiceOption<int?>> Choices,
    string Hint,
    bool CanConfirm,
    string OverlapsWarning);

/// <summary>
/// Result of validating the Redo options.
/// </summary>
public sealed record RedoValidationResult(
    bool IsValid,
    bool RequiresMicAudioFile,
    bool RequiresLoopbackAudioFile,
    string? ErrorMessage = null);
