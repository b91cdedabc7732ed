using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>
/// What is known once a speaker run has been handled.
/// </summary>
public sealed record AfterDiarizationInput(
    DiarizationRequestKind Kind,
    bool Completed,
    bool? RedoChoice,
    bool AutoProcess,
    bool ModelReady,
    bool AudioUsable,
    int NewMoments);

/// <summary>
/// Carries the next action and whether to clear or set the pending auto-processing flag.
/// </summary>
public sealed record AfterDiarizationDecision(
    AfterDiarizationAction Action,
    bool ClearAutoPending,
    bool SetAutoPending);
