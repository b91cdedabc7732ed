using torraVik.Core.Storage;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Decides what the shadow window shows the moment a call record is saved, and says the
/// same thing out loud.
/// </summary>
public sealed record AfterCallDecision(bool ShowBanner, bool Flash, AppNoticeKind? Kind);

public static class AfterCallNoticePolicy
{
    /// <summary>
    /// What to do now that call <paramref name="sessionId"/> has been saved.
    /// </summary>
    /// <param name="shownSessionId">
    /// The call the notice is for right now. A repeated report about the same call must not show
    /// the banner again, so the full banner shows once per call.
    /// </param>
    public static AfterCallDecision Decide(
        long sessionId, DiarizationRunState state, bool windowForeground, long? shownSessionId)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Any Request other than the default suppresses banner and flash alike, whatever the run's
        // Kind says.
        if (state.Request != default)
        {
            return new AfterCallDecision(ShowBanner: false, Flash: false, Kind: null);
        }

        // A Finished run counts as diarized only when its result is Completed. Failed counts as
        // saved without diarization, and every other kind shows nothing.
        var kind = state.Kind switch
        {
            DiarizationRunKind.Finished => state.Result is { State: DiarizationState.Completed }
                ? AppNoticeKind.SavedDiarized
                : AppNoticeKind.SavedNotDiarized,
            DiarizationRunKind.Failed => AppNoticeKind.SavedNotDiarized,
            _ => (AppNoticeKind?)null,
        };
        if (kind is null)
        {
            return new AfterCallDecision(ShowBanner: false, Flash: false, Kind: null);
        }

        // Banner and flash are independent. A null shownSessionId always shows the banner, and a
        // background window flashes even for a repeat.
        return new AfterCallDecision(
            ShowBanner: shownSessionId != sessionId,
            Flash: !windowForeground,
            Kind: kind);
    }

    public static string Text(AppNoticeKind kind, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Any kind without its own key falls back to the generic saved text.
        var key = kind switch
        {
            AppNoticeKind.SavedDiarized => "Notice_SavedDiarized",
            AppNoticeKind.SavedNotDiarized => "Notice_SavedNotDiarized",
            _ => "Notice_Saved",
        };
        return UiText.Get(key, culture);
    }
}
