/*
 * Builds the contents of the second-voice menu in the overlap panel. For decides which actions an
 * overlap moment offers from its state and the panel input (recording, diarization, queue), and
 * separately gives a reason why picking a speaker may be blocked right now. BuildSpeakerChoices
 * lists stored speakers of one channel, while SpeakerChoices lists participants of a session who
 * speak on the moment's channel. Both lists end with an "undetermined" row whose SpeakerId is
 * null.
 */
namespace torraVik.WinApp.Logic;

using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Storage;

/// <summary>Одна строка списка спикеров внутри menu присвоения второго голоса.</summary>
public sealed record VoiceSpeakerChoice(
    long? SpeakerId,
    string Name,
    int ColorSlot,
    bool IsCurrent,
    bool IsNewSpeaker = false);

/// <summary>Собранное menu панели overlap: какие действия есть и почему выбор спикера сейчас может быть недоступен.</summary>
public sealed record SecondVoiceMenuView(
    IReadOnlyList<SecondVoiceAction> Actions,
    string? SpeakerReason);

/// <summary>
/// Логика меню второго голоса панели наложений: какие действия доступны и кому можно присвоить голос.
/// </summary>
public static class SecondVoiceActions
{
    public static IReadOnlyList<VoiceSpeakerChoice> BuildSpeakerChoices(
        IReadOnlyList<StoredSpeaker> speakers,
        AudioChannelKind channel = AudioChannelKind.Loopback,
        CultureInfo? culture = null,
        long? currentSpeakerId = null,
        bool includeNewSpeaker = true)
    {
        ArgumentNullException.ThrowIfNull(speakers);
        culture ??= CultureInfo.CurrentUICulture;

        var choices = new List<VoiceSpeakerChoice>();
        // Keeps only the requested channel, then sorts by role, then by cluster, then by Id so
        // equal clusters keep a stable order. A null cluster sorts as -1, so an unclustered
        // speaker comes before cluster 0.
        foreach (var speaker in speakers
                     .Where(speaker => speaker.Channel == channel)
                     .OrderBy(speaker => speaker.Role)
                     .ThenBy(speaker => speaker.Cluster ?? -1)
                     .ThenBy(speaker => speaker.Id))
        {
            var name = SpeakerNames.For(speaker.Role, speaker.Cluster, speaker.DisplayName, culture);
            var colorSlot = SpeakerNames.ColorSlot(speaker);
            // A speaker is marked current only when its Id equals currentSpeakerId, so a null
            // currentSpeakerId marks no stored speaker.
            choices.Add(new VoiceSpeakerChoice(speaker.Id, name, colorSlot, speaker.Id == currentSpeakerId, IsNewSpeaker: false));
        }

        if (includeNewSpeaker)
        {
            // The new-speaker row differs by channel: microphone uses its own text and color slot
            // 17, and any other channel uses -1. SpeakerChoices repeats the microphone row with
            // the same slot.
            if (channel == AudioChannelKind.Microphone)
                choices.Add(new VoiceSpeakerChoice(null, UiText.Get("Overlap_NewMicSpeakerChoice", culture), ColorSlot: 17, IsCurrent: false, IsNewSpeaker: true));
            else
                choices.Add(new VoiceSpeakerChoice(null, UiText.Get("Speakers_NewSpeaker", culture), ColorSlot: -1, IsCurrent: false, IsNewSpeaker: true));
        }

        // The undetermined row becomes current exactly when no current speaker was given. It
        // shares the null SpeakerId with the new-speaker row, and only IsNewSpeaker tells them
        // apart.
        choices.Add(new VoiceSpeakerChoice(null, UiText.Get("SecondVoice_Undetermined", culture), ColorSlot: -1,
            IsCurrent: currentSpeakerId is null));

        return choices;
    }

    /// <summary>Собирает меню второго голоса по состоянию момента и очереди обработки.</summary>
    public static SecondVoiceMenuView For(StoredOverlapMoment moment, OverlapPanelInput input, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(moment);
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(culture);

        // Edit and ChooseSpeaker are always added, and the list order is fixed: Edit, Revert,
        // ChooseSpeaker, ListenVoice, Reject.
        var actions = new List<SecondVoiceAction> { SecondVoiceAction.Edit };

        // Вернуть исходный вариант можно, только пока у второго голоса есть распознанный текст.
        if (!moment.Orphan)
        {
            if (moment.SecondVoice?.RecognizedText is not null)
            {
                actions.Add(SecondVoiceAction.Revert);
            }
        }

        actions.Add(SecondVoiceAction.ChooseSpeaker);

        // Listening needs an existing second-voice file and is hidden while recording is in
        // progress.
        if (moment.SecondVoice?.File is { Exists: true } &&
            !OverlapActions.RecordingNow(input))
        {
            actions.Add(SecondVoiceAction.ListenVoice);
        }

        // Reject is offered only for a moment that is not orphaned and is in the Done state.
        if (!moment.Orphan && moment.State == OverlapMomentState.Done)
            actions.Add(SecondVoiceAction.Reject);

        // The reason does not remove ChooseSpeaker. When diarization is running, its text wins
        // over the queue text. A null reason means nothing blocks the choice.
        string? reason = null;
        if (OverlapActions.DiarizationActive(input))
            reason = UiText.Get("Speakers_ReasonDiarizing", culture);
        else if (OverlapPanelView.QueueActive(input.Queue))
            reason = UiText.Get("Overlaps_Reason_Processing", culture);

        return new SecondVoiceMenuView(actions, reason);
    }

    /// <summary>Получатели ручного присвоения второго голоса внутри conversation.</summary>
    public static IReadOnlyList<VoiceSpeakerChoice> SpeakerChoices(
        StoredSession session,
        StoredOverlapMoment moment,
        CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(moment);
        ArgumentNullException.ThrowIfNull(culture);

        // The current speaker is found through the second voice's speaker sequence. If there is no
        // sequence, or the lookup finds nothing, current stays null and the undetermined row is
        // marked.
        var current = moment.SecondVoice?.SpeakerSequence is { } sequence
            ? session.SpeakerOfSequence(sequence)?.Id
            : null;
        // Collects the speakers who have lines other than the moment's own line. A speaker heard
        // only in this moment is not offered.
        var withLines = session.Utterances
            .Where(utterance => utterance.Sequence != moment.Sequence)
            .Select(utterance => utterance.SpeakerId)
            .ToHashSet();

        var choices = SpeakerActions.Participants(session, culture)
            .Where(speaker => speaker.Channel == moment.Channel && withLines.Contains(speaker.SpeakerId))
            .Select(speaker => new VoiceSpeakerChoice(
                speaker.SpeakerId,
                speaker.Name,
                speaker.ColorSlot,
                speaker.SpeakerId == current))
            .ToList();

        if (moment.Channel == AudioChannelKind.Microphone)
            choices.Add(new VoiceSpeakerChoice(null, UiText.Get("Overlap_NewMicSpeakerChoice", culture), 17, false, true));

        choices.Add(new VoiceSpeakerChoice(null, UiText.Get("SecondVoice_Undetermined", culture), ColorSlot: -1, IsCurrent: current is null));
        return choices;
    }
}
