/*
 * Builds rows for the transcript table. ProtocolRow wraps a ProtocolLine, mirrors its fields as
 * read-only properties and carries localized texts computed once by From for one culture, so a
 * culture change needs rebuilt rows. An optional RowEdit holds the input in progress, and a row
 * counts as editing whenever one is attached.
 */
using System.Globalization;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Pages;

// Строка таблицы реплик: логическая строка и состояние ввода отдельно.

/// <summary>
/// Состояние ввода строки.
/// </summary>
/// <param name="text">Введённое значение.</param>
/// <param name="original">Исходный текст строки.</param>
/// <param name="error">Ошибка проверки или null.</param>
public sealed class RowEdit(string text, string original, string? error = null)
{
    // Изменяемое: ввод пишется привязкой.
    public string Text { get; set; } = text;

    public string Original { get; } = original;

    public string? Error { get; } = error;

    public bool HasError => Error is not null;

    /// <summary>
    /// Ordinal comparison, so a change of letter case alone counts: "Ok" against "OK" is changed.
    /// </summary>
    public bool IsChanged => !string.Equals(Text, Original, StringComparison.Ordinal);

    /// <summary>
    /// A new instance keeps the current Text, so typed input survives a failed check while this
    /// instance stays without error.
    /// </summary>
    public RowEdit WithError(string error) => new(Text, Original, error);
}

/// <summary>
/// Строка таблицы: логическая строка плюс состояние ввода.
///
/// Запись сравнивается по значению, а <see cref="RowEdit"/> остаётся классом
/// ссылочного равенства из-за изменяемого свойства Text.
/// </summary>
public sealed record ProtocolRow(ProtocolLine Line, string Description, RowEdit? Edit = null,
    string MarkDescription = "", string SelectedHint = "",
    string AutoMovedText = "", string SecondVoiceMenuDescription = "")
{
    public long Sequence => Line.Sequence;

    public bool IsSecondVoice => Line.Kind == LineKind.SecondVoice;

    public string OverlapGlyph => OverlapMarkText.Glyph(Line.Mark);

    public bool HasOverlapMark => Line.Mark != OverlapLineMark.None;

    public bool IsSelectedOverlap => Line.IsSelectedOverlap;

    public string Speaker => Line.Speaker;

    public int ColorSlot => Line.ColorSlot;

    public bool ShowSpeaker => Line.ShowSpeaker;

    public string Timecode => Line.Timecode;

    public string Text => Line.Text;

    public bool IsCurrent => Line.IsCurrent;

    public bool IsEdited => Line.Edited;

    public bool CanRevert => Line.CanRevert;

    public bool CanRevertRefinement => Line.CanRevertRefinement;

    public bool IsRefined => Line.IsRefined;

    public bool IsEditing => Edit is not null;

    /// <summary>
    /// Empty string means no auto-move note, because From stores empty text rather than null when
    /// AutoMovedFrom is null.
    /// </summary>
    public bool HasAutoMoved => AutoMovedText.Length > 0;

    public string MoveHint => Line.MoveHint ?? string.Empty;

    /// <summary>
    /// Tests null, not length, so an empty hint still counts as present while MoveHint shows empty
    /// text.
    /// </summary>
    public bool HasMoveHint => Line.MoveHint is not null;

    public string CheckHint => Line.CheckHint ?? string.Empty;

    public bool HasCheckHint => Line.CheckHint is not null;

    public static ProtocolRow From(ProtocolLine line, CultureInfo culture, RowEdit? edit = null)
    {
        var autoMovedFrom = line.AutoMovedFrom;
        // Texts that do not apply, such as the selection hint or second-voice actions, become
        // empty strings, never null.
        return new ProtocolRow(
            line,
            ProtocolTranscript.Describe(line, culture),
            edit,
            OverlapMarkText.Description(line.Mark, culture),
            line.IsSelectedOverlap
                ? UiText.Get("A11y_OverlapSelected", culture)
                : string.Empty,
            autoMovedFrom is null
                ? string.Empty
                : UiText.Format("Line_AutoMoved", culture, autoMovedFrom),
            line.Kind == LineKind.SecondVoice
                ? UiText.Get("A11y_SecondVoiceActions", culture)
                : string.Empty);
    }
}
