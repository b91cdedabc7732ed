/*
 * Immutable view data for an overlap panel: OverlapPanel holds panel text, four buttons and
 * OverlapRowView rows, each describing one moment's timing, speakers, state and actions.
 */
namespace torraVik.WinApp.Logic;

/// <summary>
/// The three refinement fields are optional and default to null and None.
/// </summary>
public sealed record OverlapRowView(
    long MomentId,
    long Sequence,
    string Timecode,
    TimeSpan SeekTo,
    TimeSpan ListenEnd,
    string Duration,
    string MainSpeaker,
    int MainColorSlot,
    string Interrupters,
    string StateText,
    OverlapMomentDisplay Display,
    bool MoreVoices,
    bool AutoMoved,
    IReadOnlyList<OverlapAction> Actions,
    string Description,
    string? RefinedText = null,
    torraVik.Core.Overlaps.OverlapRefinementState RefinedState = torraVik.Core.Overlaps.OverlapRefinementState.None,
    string? RefinedPrompt = null);

/// <summary>
/// Record equality compares Rows by list reference, not by contents.
/// </summary>
public sealed record OverlapPanel(
    string TabTitle,
    string Status,
    string PrivacyNote,
    string Summary,
    string EmptyReason,
    OverlapButton Find,
    OverlapButton ProcessAll,
    OverlapButton Stop,
    OverlapButton GetModel,
    string ModelNote,
    IReadOnlyList<OverlapRowView> Rows);
