using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Строковый протокол записи.
///
/// <para>Подсветка хранится в самих строках: текущая строка воспроизведения (<see cref="SetPosition"/>,
/// <see cref="SetCurrentLine"/>), выбранное наложение (<see cref="SelectOverlap"/>) и наложение в
/// обработке (<see cref="SetProcessingOverlap"/>). Каждый из этих методов возвращает индексы строк,
/// которые поменялись. Остальные строки он не трогает.</para>
///
/// <para>Класс чистый (без MAUI и COM). Все обращения к нему идут из UI-потока.</para>
/// </summary>
public sealed class ProtocolTranscript
{
    /// <summary>Пустой ответ перестановки — одно на все: вызывающие только читают.</summary>
    private static readonly IReadOnlyList<int> NoChanges = Array.Empty<int>();

    /// <summary>
    /// Lines are replaced in place with `with`, and the array never changes length after
    /// construction. That keeps every stored index valid.
    /// </summary>
    private readonly ProtocolLine[] _lines;
    /// <summary>
    /// Only utterance lines are indexed. A second-voice line repeats its utterance's sequence but
    /// is not recorded, so IndexOf always lands on the utterance line.
    /// </summary>
    private readonly Dictionary<long, int> _indexBySequence = new();
    // Строка основной речи и строка второго голоса по моменту наложения.
    private readonly Dictionary<long, int> _mainIndexByMoment = new();
    private readonly Dictionary<long, int> _voiceIndexByMoment = new();
    // Моменты наложения со строкой второго голоса.
    private readonly Dictionary<long, StoredOverlapMoment> _voiceMoments = new();
    // Исходная пометка строки наложения: к ней строка возвращается после обработки.
    private readonly Dictionary<int, OverlapLineMark> _baseMarks = new();
    /// <summary>
    /// Kept in ascending index order; the first entry is CurrentIndex.
    /// </summary>
    private readonly List<int> _current = new();
    // Строка выбранного наложения; -1 — выбора нет.
    private int _selectedIndex = -1;
    // Строка наложения в обработке; -1 — обработки нет.
    private int _processingIndex = -1;

    /// <summary>
    /// Only New and Done get their own mark; every other state, Failed and Skipped included, shares
    /// Other.
    /// </summary>
    private static OverlapLineMark MarkOf(OverlapMomentState state) => state switch
    {
        OverlapMomentState.New => OverlapLineMark.Pending,
        OverlapMomentState.Done => OverlapLineMark.Done,
        _ => OverlapLineMark.Other,
    };

    /// <summary>
    /// Имя говорящего, от которого ML перенесла реплику. Если его нет в таблице, берётся имя
    /// участника по кластеру.
    /// </summary>
    private static string PreviousSpeaker(StoredAutoMove moved, Dictionary<long, StoredSpeaker> speakers,
        CultureInfo culture) => speakers.TryGetValue(moved.FromSpeakerId, out var from)
        ? SpeakerNames.For(from.Role, from.Cluster, from.DisplayName, culture)
        : SpeakerNames.For(SpeakerRole.Remote, moved.FromCluster, null, culture);

    /// <summary>
    /// Подсказка переноса для строки наложения. Подсказанная реплика может принадлежать другому
    /// известному говорящему; тогда метод возвращает текст с его именем и id. В остальных случаях
    /// он возвращает null.
    /// </summary>
    private static string? MoveHintOf(StoredOverlapMoment moment, Dictionary<long, StoredSpeaker> speakers,
        Dictionary<long, long> speakerOfSequence, long currentSpeakerId, CultureInfo culture,
        out long? hintSpeakerId)
    {
        hintSpeakerId = null;
        // The hint is dropped when the hinted sequence is unknown, belongs to this line's own
        // speaker, or has no stored speaker.
        if (moment.MoveHintSequence is { } hint
            && speakerOfSequence.TryGetValue(hint, out var competing)
            && competing != currentSpeakerId
            && speakers.TryGetValue(competing, out var candidate))
        {
            hintSpeakerId = competing;
            return UiText.Format("Line_MoveHint", culture,
                SpeakerNames.For(candidate.Role, candidate.Cluster, candidate.DisplayName, culture));
        }

        return null;
    }

    /// <summary>
    /// Строки протокола сохранённого разговора: реплики по порядку, имя говорящего — у первой реплики
    /// подряд, пометки наложения, подсказки переноса и автопереноса; после реплики с обработанным
    /// наложением — строка второго голоса.
    /// </summary>
    /// <param name="session">Разговор из хранилища.</param>
    /// <param name="culture">Язык подписей.</param>
    /// <param name="processingMomentId">Наложение, которое сейчас обрабатывается; null — никакое.</param>
    public ProtocolTranscript(StoredSession session, CultureInfo culture, long? processingMomentId = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(culture);

        // Speaker ids and utterance sequences must be unique here, because ToDictionary throws on
        // a duplicate key.
        var speakers = session.Speakers.ToDictionary(speaker => speaker.Id);
        var speakerOfSequence = session.Utterances.ToDictionary(utterance => utterance.Sequence, utterance => utterance.SpeakerId);
        // Orphans are left out. When several moments share an utterance, only the earliest by
        // OverlapStart gets a mark, a second-voice line or an index entry.
        var moments = (session.Overlaps?.Moments ?? [])
            .Where(moment => !moment.Orphan)
            .GroupBy(moment => moment.Sequence)
            .ToDictionary(group => group.Key, group => group.OrderBy(moment => moment.OverlapStart).First());

        var lines = new List<ProtocolLine>(session.Utterances.Count);
        long? previousSpeakerId = null;
        foreach (var utterance in session.Utterances)
        {
            speakers.TryGetValue(utterance.SpeakerId, out var speaker);
            // With no stored speaker, the role falls back to the channel default.
            var role = speaker?.Role ?? SpeakerRoles.ForChannel(utterance.Channel, false);
            moments.TryGetValue(utterance.Sequence, out var moment);
            var mark = moment is null ? OverlapLineMark.None : MarkOf(moment.State);
            long? hintSpeakerId = null;
            var moveHint = moment is null ? null
                : MoveHintOf(moment, speakers, speakerOfSequence, utterance.SpeakerId, culture, out hintSpeakerId);
            var refined = moment?.MainRefinedState == Core.Overlaps.OverlapRefinementState.Applied;

            // The index is taken before Add, so it is the position of the line about to be added.
            var index = lines.Count;
            _indexBySequence[utterance.Sequence] = index;
            if (moment is not null)
            {
                _mainIndexByMoment[moment.Id] = index;
                _baseMarks[index] = mark;
            }

            lines.Add(new ProtocolLine(
                utterance.Sequence,
                utterance.SpeakerId,
                utterance.Channel,
                role,
                SpeakerNames.For(role, speaker?.Cluster, speaker?.DisplayName, culture),
                SpeakerNames.ColorSlot(role, speaker?.Cluster),
                ShowSpeaker: previousSpeakerId != utterance.SpeakerId,
                utterance.Start,
                utterance.End,
                TimeText.Timecode(utterance.Start),
                utterance.Text,
                Edited: utterance.EditedAt is not null,
                CanRevert: utterance.EditedAt is not null,
                CanMove: SpeakerActions.MoveTargets(session.Speakers, utterance.SpeakerId).Count > 0,
                IsCurrent: false,
                LineKind.Utterance,
                moment?.Id,
                mark,
                AutoMovedFrom: moment?.AutoMove is { } moved ? PreviousSpeaker(moved, speakers, culture) : null,
                MoveHint: moveHint,
                MoveHintSpeakerId: hintSpeakerId,
                CheckHint: moment?.SameVoiceHint == true ? UiText.Get("Line_CheckSpeaker", culture) : null,
                CanRevertRefinement: refined && moment!.MainOriginalText is not null,
                IsRefined: refined));
            // Updated only for utterance lines. A second-voice line between two lines of one
            // speaker does not make the next line show the name again.
            previousSpeakerId = utterance.SpeakerId;

            // A second-voice line exists only for a Done moment with non-empty text. Otherwise
            // IndexOfSecondVoice gives -1 and SecondVoice is null for that moment.
            if (moment is { State: OverlapMomentState.Done, SecondVoice: { Text: { Length: > 0 } voiceText } voice })
            {
                // The second voice's speaker is found through the utterance it was assigned to.
                // Without one, the line reads as undetermined with speaker id 0.
                var voiceSpeaker = voice.SpeakerSequence is { } sequence
                                   && speakerOfSequence.TryGetValue(sequence, out var voiceSpeakerId)
                                   && speakers.TryGetValue(voiceSpeakerId, out var found)
                    ? found
                    : null;
                var voiceRole = voiceSpeaker?.Role ?? SpeakerRoles.ForChannel(moment.Channel, false);
                _voiceIndexByMoment[moment.Id] = lines.Count;
                _voiceMoments[moment.Id] = moment;
                lines.Add(new ProtocolLine(
                    utterance.Sequence,
                    voiceSpeaker?.Id ?? 0,
                    moment.Channel,
                    voiceRole,
                    voiceSpeaker is null
                        ? UiText.Get("SecondVoice_Undetermined", culture)
                        : SpeakerNames.For(voiceSpeaker.Role, voiceSpeaker.Cluster, voiceSpeaker.DisplayName, culture),
                    SpeakerNames.ColorSlot(voiceRole, voiceSpeaker?.Cluster),
                    ShowSpeaker: true,
                    voice.Start,
                    voice.End,
                    TimeText.Timecode(voice.Start),
                    voiceText,
                    Edited: voice.EditedAt is not null,
                    CanRevert: voice.EditedAt is not null,
                    CanMove: false,
                    IsCurrent: false,
                    LineKind.SecondVoice,
                    moment.Id,
                    OverlapLineMark.Other));
            }
        }

        _lines = [.. lines];
        EmptyText = UiText.Get("CallView_NoUtterances", culture);
        // Applied last, on the finished array. _processingIndex starts at -1, so any known moment
        // gets marked.
        SetProcessingOverlap(processingMomentId);
    }

    public IReadOnlyList<ProtocolLine> Lines => _lines;

    public string EmptyText { get; }

    public int? CurrentIndex => _current.Count > 0 ? _current[0] : null;

    /// <summary>
    /// Ставит курсор воспроизведения. Текущими становятся строки, в чьих интервалах лежит позиция;
    /// их может быть несколько. Метод возвращает индексы строк, чей флаг поменялся. Пустой ответ
    /// значит, что текущие строки остались теми же.
    /// </summary>
    public IReadOnlyList<int> SetPosition(TimeSpan? position)
    {
        var current = new List<int>(2);
        if (position is { } clock)
        {
            // The playback clock is converted to session time before comparing with line
            // intervals.
            var time = StoredAudioTimeline.SessionTimeOf(clock);
            for (var i = 0; i < _lines.Length; i++)
            {
                // Intervals are half-open, so a line ending exactly at the position is not
                // current. Overlapping lines, such as a second voice inside its utterance, are
                // current together.
                if (_lines[i].Start <= time && time < _lines[i].End)
                {
                    current.Add(i);
                }
            }
        }

        // SequenceEqual is order-sensitive; both lists are ascending, so the same set compares
        // equal.
        if (_current.SequenceEqual(current))
        {
            return NoChanges;
        }

        // Lines leaving plus lines entering. Example: current [2, 3] to [3, 4] changes [2, 4].
        var changed = _current.Except(current).Concat(current.Except(_current)).ToList();
        changed.Sort();
        foreach (var index in changed)
        {
            _lines[index] = _lines[index] with { IsCurrent = current.Contains(index) };
        }

        _current.Clear();
        _current.AddRange(current);
        return changed;
    }

    /// <summary>
    /// Делает текущей ровно одну строку по индексу. Если индекс равен null или лежит вне диапазона,
    /// текущих строк нет. Метод возвращает индексы строк, чей флаг поменялся.
    /// </summary>
    public IReadOnlyList<int> SetCurrentLine(int? lineIndex)
    {
        // A null or out-of-range index clears the current lines rather than throwing.
        var current = lineIndex is { } index && index >= 0 && index < _lines.Length
            ? new List<int>(1) { index }
            : new List<int>();
        if (_current.SequenceEqual(current))
        {
            return NoChanges;
        }

        var changed = _current.Except(current).Concat(current.Except(_current)).ToList();
        changed.Sort();
        foreach (var line in changed)
        {
            _lines[line] = _lines[line] with { IsCurrent = current.Contains(line) };
        }

        _current.Clear();
        _current.AddRange(current);
        return changed;
    }

    /// <summary>Индекс строки по секвенсу или -1.</summary>
    public int IndexOf(long sequence)
        => _indexBySequence.TryGetValue(sequence, out var index) ? index : -1;

    /// <summary>Строка второго голоса по моменту наложения; -1 — строки нет.</summary>
    public int IndexOfSecondVoice(long momentId)
        => _voiceIndexByMoment.TryGetValue(momentId, out var index) ? index : -1;

    /// <summary>Строка основной речи по моменту наложения; -1 — строки нет.</summary>
    public int IndexOfMoment(long momentId)
        => _mainIndexByMoment.TryGetValue(momentId, out var index) ? index : -1;

    /// <summary>
    /// Строка голоса по моменту наложения. Для первого голоса это строка основной речи. Для второго
    /// это его собственная строка, а если её нет — строка основной речи.
    /// </summary>
    public int IndexOfVoice(long momentId, bool firstVoice)
        => firstVoice ? IndexOfMoment(momentId) : IndexOfSecondVoice(momentId) is var voice and >= 0 ? voice : IndexOfMoment(momentId);

    /// <summary>
    /// Второй голос выбранного наложения (<see cref="SelectOverlap"/>): момент и индекс строки второго голоса;
    /// null — наложение не выбрано или у него нет строки второго голоса.
    /// </summary>
    public (StoredOverlapMoment Moment, int Index)? SecondVoice
    {
        get
        {
            if (_selectedIndex < 0 || _lines[_selectedIndex].OverlapMomentId is not { } momentId
                || !_voiceMoments.TryGetValue(momentId, out var moment))
            {
                return null;
            }

            // _voiceMoments and _voiceIndexByMoment are always filled together, so this lookup
            // finds the entry.
            return (moment, _voiceIndexByMoment[momentId]);
        }
    }

    /// <summary>
    /// Переносит в строку реплики исправленный или возвращённый текст из хранилища; остальные пометки строки
    /// остаются. Возвращает индекс строки или -1, если реплики с таким секвенсом в протоколе нет.
    /// </summary>
    public int Replace(StoredUtterance utterance)
    {
        ArgumentNullException.ThrowIfNull(utterance);
        var index = IndexOf(utterance.Sequence);
        if (index >= 0)
        {
            // Only text and edit flags change; current, selection, processing and overlap marks
            // stay.
            _lines[index] = _lines[index] with
            {
                Text = utterance.Text,
                Edited = utterance.EditedAt is not null,
                CanRevert = utterance.EditedAt is not null,
            };
        }

        return index;
    }

    public int? ProcessingIndex => _processingIndex >= 0 ? _processingIndex : null;

    /// <summary>
    /// Помечает строку наложения, которое сейчас обрабатывается. Прежняя строка возвращается к
    /// исходной пометке. Метод возвращает индексы изменившихся строк; пустой ответ значит, что
    /// ничего не поменялось.
    /// </summary>
    public IReadOnlyList<int> SetProcessingOverlap(long? momentId)
    {
        // A null or unknown moment clears the processing mark.
        var index = momentId is { } id && _mainIndexByMoment.TryGetValue(id, out var found) ? found : -1;
        if (index == _processingIndex)
        {
            return NoChanges;
        }

        var changed = new List<int>();
        if (_processingIndex >= 0)
        {
            _lines[_processingIndex] = _lines[_processingIndex]
                with { Mark = _baseMarks.GetValueOrDefault(_processingIndex, OverlapLineMark.None) };
            changed.Add(_processingIndex);
        }

        if (index >= 0)
        {
            // The Processing mark replaces the base mark. Selection is a separate flag, so a line
            // can be both.
            _lines[index] = _lines[index] with { Mark = OverlapLineMark.Processing };
            changed.Add(index);
        }

        _processingIndex = index;
        changed.Sort();
        return changed;
    }

    /// <summary>
    /// Помечает строку выбранного наложения и снимает пометку с прежней. Если момент равен null или
    /// незнаком, выбор сбрасывается. Метод возвращает изменившиеся индексы строк.
    /// </summary>
    public IReadOnlyList<int> SelectOverlap(long? momentId)
    {
        // A null or unknown moment clears the selection.
        var index = momentId is { } id && _mainIndexByMoment.TryGetValue(id, out var found) ? found : -1;
        if (index == _selectedIndex)
        {
            return NoChanges;
        }

        var changed = new List<int>();
        if (_selectedIndex >= 0)
        {
            _lines[_selectedIndex] = _lines[_selectedIndex] with { IsSelectedOverlap = false };
            changed.Add(_selectedIndex);
        }

        if (index >= 0)
        {
            _lines[index] = _lines[index] with { IsSelectedOverlap = true };
            changed.Add(index);
        }

        _selectedIndex = index;
        changed.Sort();
        return changed;
    }

    /// <summary>
    /// Блок строки <c>sequence</c>: соседние строки того же говорящего. Строки второго голоса в блок
    /// не входят, но и не разрывают его.
    /// </summary>
    public IReadOnlyList<long> BlockOf(long sequence)
    {
        var index = IndexOf(sequence);
        if (index < 0)
        {
            return Array.Empty<long>();
        }

        var speakerId = _lines[index].SpeakerId;
        var block = new List<long> { sequence };
        for (var i = index - 1; i >= 0; i--)
        {
            // Second-voice lines are skipped, so they neither join the block nor break it.
            if (_lines[i].Kind != LineKind.SecondVoice)
            {
                if (_lines[i].SpeakerId != speakerId)
                {
                    break;
                }

                // Inserting at the front keeps the block in line order.
                block.Insert(0, _lines[i].Sequence);
            }
        }

        for (var i = index + 1; i < _lines.Length; i++)
        {
            if (_lines[i].Kind != LineKind.SecondVoice)
            {
                if (_lines[i].SpeakerId != speakerId)
                {
                    break;
                }

                block.Add(_lines[i].Sequence);
            }
        }

        return block;
    }

    /// <summary>
    /// Строка целиком для чтения вслух: говорящий, отметка времени, пометка текущей строки и текст.
    /// </summary>
    public static string Describe(ProtocolLine line, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(line);
        ArgumentNullException.ThrowIfNull(culture);
        return line.IsCurrent
            ? UiText.Format("A11y_ProtocolLineCurrent", culture, line.Speaker, line.Timecode, UiText.Get("A11y_CurrentLine", culture), line.Text)
            : UiText.Format("A11y_ProtocolLine", culture, line.Speaker, line.Timecode, line.Text);
    }
}
