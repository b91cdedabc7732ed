/*
 * Wraps an overlap row view for the list template. From adds the localized texts and notes, and
 * the properties pass through view fields or derive flags from its state, refinement and action
 * list.
 */
using System.Globalization;
using torraVik.Core.Overlaps;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Pages;

/// <summary>Карточка момента наложения в списке вкладки «Наложения»: строка панели и то, что к ней
/// привязывает шаблон (выбор, подсказки, пометки, уточнение текста, кнопки прослушивания).</summary>
public sealed record OverlapRowItem(
    OverlapRowView View,
    bool IsSelected,
    string SelectedHint,
    string MenuDescription,
    string? Note)
{
    public static OverlapRowItem From(OverlapRowView view, bool selected, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(view);
        // The capacity of two fits the two possible notes.
        var notes = new List<string>(2);
        if (view.MoreVoices)
        {
            notes.Add(UiText.Get("Overlaps_Row_MoreVoices", culture));
        }

        if (view.AutoMoved)
        {
            notes.Add(UiText.Get("Overlaps_Row_AutoMoved", culture));
        }

        // Notes join with " · ". With none, Note is null, so HasNote is false. The selected hint
        // is empty for unselected rows.
        return new OverlapRowItem(
            view,
            selected,
            selected ? UiText.Get("A11y_OverlapSelected", culture) : string.Empty,
            UiText.Get("A11y_OverlapRowMenu", culture),
            notes.Count == 0 ? null : string.Join(" · ", notes));
    }

    public long MomentId => View.MomentId;

    public string SelectText => View.Timecode;

    public string Description => View.Description;

    public string StateText => View.StateText;

    /// <summary>Состояние со значком: готово, в работе, ждёт или не вышло.</summary>
    public string StateTextWithGlyph => View.Display switch
    {
        OverlapMomentDisplay.Done => "✓ ",
        OverlapMomentDisplay.Processing or OverlapMomentDisplay.Queued => "… ",
        OverlapMomentDisplay.New => "• ",
        _ => "× ",
    } + View.StateText;

    public OverlapMomentDisplay Display => View.Display;

    /// <summary>
    /// The view's action list drives this flag and both listen flags below.
    /// </summary>
    public bool HasActions => View.Actions.Count > 0;

    public string MainSpeaker => View.MainSpeaker;

    public int MainColorSlot => View.MainColorSlot;

    public string Interrupters => View.Interrupters;

    public bool HasNote => Note is not null;

    /// <summary>
    /// Refined text shows only when a refinement state exists and its text is not blank.
    /// </summary>
    public bool HasRefinedText => View.RefinedState != OverlapRefinementState.None && !string.IsNullOrWhiteSpace(View.RefinedText);

    public string? RefinedPrompt => View.RefinedPrompt;

    /// <summary>
    /// Only a suggested refinement can be applied; once applied, the next flag is true instead.
    /// </summary>
    public bool CanApplyRefinement => View.RefinedState == OverlapRefinementState.Suggested;

    public bool IsRefinementApplied => View.RefinedState == OverlapRefinementState.Applied;

    /// <summary>
    /// The first-voice and second-voice buttons depend on separate actions, so either one can
    /// appear without the other.
    /// </summary>
    public bool CanListenFirstVoice => View.Actions.Contains(OverlapAction.Listen);

    public bool CanListenSecondVoice => View.Actions.Contains(OverlapAction.ListenVoice);
}
