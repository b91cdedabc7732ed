using torraVik.Core.Settings;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>Когда показывать плашку поддержки: после настройки, при готовом хранилище с сохранёнными
/// разговорами, без записи, без других плашек, не скрытую пользователем и не во время выхода.</summary>
public static class SupportBannerPolicy
{
    /// <summary>Мастер пройден и принято текущее соглашение.</summary>
    public static bool SetupDone(AppSettings settings, string eulaVersion)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return settings.FirstRun.Completed
               && string.Equals(settings.License.AcceptedEula, eulaVersion, StringComparison.Ordinal);
    }

    public static bool ShouldShow(SupportBannerInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        return inputs.SetupDone && inputs.StoreReady && inputs.HasSavedSessions && !inputs.Hidden
               && inputs.Recording is RecordingPhase.Idle or RecordingPhase.Saved or RecordingPhase.Completed or RecordingPhase.Failed
               && !inputs.OtherBarVisible && !inputs.ExitStarted;
    }
}
