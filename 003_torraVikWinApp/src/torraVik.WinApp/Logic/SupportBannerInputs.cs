using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>Всё, от чего зависит показ плашки поддержки на странице разговоров.</summary>
public sealed record SupportBannerInputs(
    bool SetupDone,
    bool StoreReady,
    bool HasSavedSessions,
    bool Hidden,
    RecordingPhase Recording,
    bool OtherBarVisible,
    bool ExitStarted);
