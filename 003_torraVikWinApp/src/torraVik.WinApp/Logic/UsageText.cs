using System.Collections.Generic;
using System.Globalization;
using torraVik.Core.Settings;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic
{
    /// <summary>
    /// Helpers for the usage declaration and the copyright notice.
    /// </summary>
    public static class UsageText
    {
        /// <summary>
        /// Usage options in display order: personal first, commercial second.
        /// </summary>
        public static IReadOnlyList<ChoiceOption<UsageType>> Options(CultureInfo culture = null) =>
            [
                new ChoiceOption<UsageType>(UsageType.Personal, UiText.Get("FirstRun_Usage_Personal", culture)),
                new ChoiceOption<UsageType>(UsageType.Commercial, UiText.Get("FirstRun_Usage_Commercial", culture))
            ];

        /// <summary>
        /// The run-now action exists only while no recording session is active: preparing, starting,
        /// recording, stopping — the first-run check would have nowhere to attach a prompt.
        /// </summary>
        public static bool CanRunFirstRun(RecordingPhase phase)
            => phase is not (RecordingPhase.Preparing or RecordingPhase.Starting
                or RecordingPhase.Recording or RecordingPhase.Stopping);

        /// <summary>
        /// Disabled-state note beside the run action; null when it is possible now.
        /// </summary>
        public static string RunFirstRunNote(RecordingPhase phase, CultureInfo culture = null)
            => CanRunFirstRun(phase) ? null : UiText.Get("Settings_RunFirstRunNote", culture);

        /// <summary>
        /// Copyright notice text — one string, full width.
        /// </summary>
        public static string Copyright(CultureInfo culture = null) => UiText.Get("Settings_Copyright", culture);
    }
}
