using System.Globalization;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic
{
    /// <summary>
    /// Close, exit, and activation rules as pure decisions. Window hosts implement prompts; this class
    /// never talks to WinUI.
    /// </summary>
    public static class WindowClosePolicy
    {
        /// <summary>
        /// How this application's own recording window closes right now.
        /// </summary>
        /// <param name="phase">Phase from the shared snapshot.</param>
        public static RecordingWindowClose ForRecordingWindow(RecordingPhase phase) => phase switch
        {
            RecordingPhase.Preparing or RecordingPhase.Starting => RecordingWindowClose.CancelAndClose,
            RecordingPhase.Recording => RecordingWindowClose.AskToStop,
            RecordingPhase.Stopping => RecordingWindowClose.WaitForSave,
            _ => RecordingWindowClose.Close
        };

        /// <summary>
        /// Whether the window may close programmatically right now.
        /// </summary>
        /// <param name="ownSession">Whether this session started recording.</param>
        /// <param name="phase">Phase from the shared snapshot.</param>
        public static bool CanCloseProgrammatically(bool ownSession, RecordingPhase phase)
            => !ownSession || ForRecordingWindow(phase) == RecordingWindowClose.Close;

        /// <summary>
        /// Whether a move to a terminal phase should automatically close the window: when the status
        /// itself closes the window, or the user already asked to close this session.
        /// </summary>
        /// <param name="statusClosesWindow">True when the status itself closes the window.</param>
        /// <param name="closeRequested">The window requested closing its own session.</param>
        public static bool ShouldCloseAfterFinish(bool statusClosesWindow, bool closeRequested)
            => statusClosesWindow || closeRequested;

        /// <summary>
        /// The main window's exit prompt for the current state: recording first, then leftover repair.
        /// </summary>
        /// <param name="phase">Phase from the shared snapshot.</param>
        /// <param name="diarizationBusy">True while a leftover repair still works or waits.</param>
        public static ExitConfirmation ForMainWindow(RecordingPhase phase, bool diarizationBusy)
        {
            switch (phase)
            {
                case RecordingPhase.Recording:
                    return ExitConfirmation.StopRecording;
                case RecordingPhase.Idle or RecordingPhase.Saved or RecordingPhase.Failed
                    when diarizationBusy:
                    return ExitConfirmation.Diarization;
                default:
                    return ExitConfirmation.None;
            }
        }

        /// <summary>
        /// A second launch wakes whatever window owns this session instead of opening another one: the
        /// own recording window when one is open and a session is alive there, otherwise main — a
        /// non-alive recording window is about to close itself, so it never wins.
        /// </summary>
        /// <param name="phase">Phase from the shared snapshot.</param>
        /// <param name="recordingWindowOpen">Whether the own recording window exists.</param>
        public static ActivationTarget ForActivation(RecordingPhase phase, bool recordingWindowOpen)
            => recordingWindowOpen && phase is RecordingPhase.Preparing or RecordingPhase.Starting
                or RecordingPhase.Recording or RecordingPhase.Stopping
                ? ActivationTarget.Recording
                : ActivationTarget.Main;

        /// <summary>
        /// Whether a new recording session may start. Three gates meet here: the store must exist, no
        /// other session may be alive, and the program must not be leaving.
        /// </summary>
        /// <param name="storeReady">Whether the store is ready.</param>
        /// <param name="phase">Phase from the shared snapshot.</param>
        /// <param name="exiting">The program is leaving (leftover repair wait or stop drain).</param>
        public static bool CanStartRecording(bool storeReady, RecordingPhase phase, bool exiting)
            => storeReady && !exiting
                && phase is not (RecordingPhase.Preparing or RecordingPhase.Starting
                    or RecordingPhase.Recording or RecordingPhase.Stopping);

        /// <summary>
        /// Exit title while retained recordings still need speaker repair, with the percent when known.
        /// </summary>
        public static string DiarizationExitTitle(int? percent, CultureInfo culture = null)
            => percent is { } value
                ? UiText.Format("ExitDiarization_Title", culture, System.Math.Clamp(value, 0, 100))
                : UiText.Get("ExitDiarization_TitleNoPercent", culture);

        /// <summary>
        /// Exit body while retained recordings still need speaker repair.
        /// </summary>
        public static string DiarizationExitBody(bool redoOnly, CultureInfo culture = null, bool resetNames = false)
            => UiText.Get(redoOnly
                ? resetNames ? "ExitDiarization_BodyRedoNames" : "ExitDiarization_BodyRedo"
                : "ExitDiarization_Body", culture);
    }
}
