/*
 * Turns edit-rule problems and store refusal codes into localized text through UiText, as pure
 * functions of their inputs and a culture. Validation returns null for any problem or target it
 * has no wording for, so a caller reads null as accepted text; StoreError falls back to a generic
 * failure key for codes it does not list.
 */
using System.Globalization;
using torraVik.Core.Storage;

namespace torraVik.WinApp.Logic;

/// <summary>What the browser says about a rejected edit, as pure text the test project can map.</summary>
public static class EditMessages
{
    /// <summary>The rule message the entry shows under itself, or <see langword="null"/> for accepted text.</summary>
    public static string? Validation(EditTextProblem problem, EditTarget target, bool canRevert, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        switch (problem)
        {
            case EditTextProblem.Empty:
                switch (target)
                {
                    case EditTarget.Utterance:
                        // canRevert picks the wording that offers reverting, so an empty utterance
                        // with canRevert true uses Edit_UtteranceEmptyRevert.
                        return UiText.Get(canRevert ? "Edit_UtteranceEmptyRevert" : "Edit_UtteranceEmpty", culture);
                    case EditTarget.SpeakerName:
                        return UiText.Get("Edit_SpeakerNameEmpty", culture);
                    // An empty session title or any other target gets no message here, so the
                    // empty text is not flagged by this method.
                    default:
                        return null;
                }
            case EditTextProblem.TooLong:
                // The numbers are the length limits shown in the message; any target that is not
                // an utterance or session title, such as a speaker name, gets the 100 limit.
                return target switch
                {
                    EditTarget.Utterance => UiText.Format("Edit_UtteranceTooLong", culture, 10000),
                    EditTarget.SessionTitle => UiText.Format("Edit_TitleTooLong", culture, 200),
                    _ => UiText.Format("Edit_NameTooLong", culture, 100),
                };
            default:
                return null;
        }
    }

    /// <summary>The banner's words for a store refusal.</summary>
    public static string StoreError(StoreErrorCode code, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        // Several codes reuse keys from other screens, such as Calls_Notice_Deleted for a missing
        // session, so the banner reads the same as those notices.
        string key = code switch
        {
            StoreErrorCode.Conflict => "Edit_Conflict",
            StoreErrorCode.NameTaken => "Feed_RenameTaken",
            StoreErrorCode.SessionInUse => "Speakers_ReasonRecording",
            StoreErrorCode.DiarizationInProgress => "Speakers_ReasonDiarizing",
            StoreErrorCode.OverlapProcessingInProgress => "Overlaps_Reason_Processing",
            StoreErrorCode.SessionNotFound => "Calls_Notice_Deleted",
            StoreErrorCode.Busy => "Edit_Busy",
            StoreErrorCode.ReadOnly => "Edit_ReadOnly",
            StoreErrorCode.Full => "Edit_Full",
            _ => "Edit_Failed",
        };
        return UiText.Get(key, culture);
    }
}
