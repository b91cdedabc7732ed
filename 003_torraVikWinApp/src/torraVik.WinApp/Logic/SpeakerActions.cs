using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Logic behind the right pane and its speaker popovers: the participants
/// list, redo relabelling, the listen-to-voice clip, the new-voice cards,
/// merge and move targets and the "that's me" actions.
/// </summary>
public static class SpeakerActions
{
    /// <summary>
    /// Upper bound of the listen-to-voice clip.
    /// </summary>
    public static readonly TimeSpan ListenLimit = TimeSpan.FromSeconds(10);

    public static readonly TimeSpan ListenMinSpeech = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Whether speakers can be edited: not while recording and not while
    /// diarization is running.
    /// </summary>
    public static SpeakerAvailability Availability(
        StoredSession session,
        DiarizationRunState? appRun,
        System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(culture);
        if (session.Summary.IsRecordingNow)
        {
            return new SpeakerAvailability(false, UiText.Get("Speakers_ReasonRecording", culture));
        }

        // App-owned live phases are terminal reasons; stored IsRunningNow remains a fallback.
        var diarizing = appRun is { Kind: DiarizationRunKind.Preparing or DiarizationRunKind.Running }
            || session.Diarization is { State: DiarizationState.Running, IsRunningNow: true };
        return diarizing
            ? new SpeakerAvailability(false, UiText.Get("Speakers_ReasonDiarizing", culture))
            : new SpeakerAvailability(true, null);
    }

    /// <summary>
    /// One row per speaker that has at least one utterance, ordered by role,
    /// then cluster, then id. Derived only from stored data: the speaker rows
    /// themselves and the utterances.
    /// </summary>
    public static IReadOnlyList<SpeakerView> Participants(StoredSession session, System.Globalization.CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(culture);
        // One pass over the utterances, then one over the speakers — this runs
        // for every utterance-set change, so it must not scan per speaker.
        var totals = new Dictionary<long, (int Count, long Ticks)>();
        foreach (var utterance in session.Utterances)
        {
            var current = totals.GetValueOrDefault(utterance.SpeakerId);
            totals[utterance.SpeakerId] = (current.Count + 1, current.Ticks + Math.Max((utterance.End - utterance.Start).Ticks, 0L));
        }

        var ordered = session.Speakers
            .Where(speaker => totals.ContainsKey(speaker.Id))
            .OrderBy(speaker => speaker.Role)
            .ThenBy(speaker => speaker.Cluster ?? -1)
            .ThenBy(speaker => speaker.Id)
            .ToList();
        var shares = Shares(ordered.Select(speaker => totals[speaker.Id]).ToArray());
        var list = new List<SpeakerView>(ordered.Count);
        for (var index = 0; index < ordered.Count; index++)
        {
            var speaker = ordered[index];
            var label = SpeakerNames.For(speaker.Role, speaker.Cluster, speaker.DisplayName, culture);
            list.Add(new SpeakerView(
                speaker.Id,
                speaker.Channel,
                speaker.Role,
                speaker.Cluster,
                label,
                SpeakerNames.Initials(label, culture),
                SpeakerNames.ColorSlot(speaker.Role, speaker.Cluster),
                totals[speaker.Id].Count,
                shares[index],
                !string.IsNullOrWhiteSpace(speaker.DisplayName)));
        }

        return list;
    }

    /// <summary>
    /// The rows the right pane's list actually renders: <see cref="Participants"/>
    /// minus the speakers that already have a new-voice card and the speakers
    /// a running redo is relabelling.
    /// </summary>
    public static IReadOnlyList<SpeakerView> ListedParticipants(StoredSession session, System.Globalization.CultureInfo culture, DiarizationRunState? appRun = null)
    {
        var withCard = NewVoices(session, culture)
            .Select(card => card.SpeakerId)
            .ToHashSet();
        var relabeled = Relabeled(session, appRun);
        var list = new List<SpeakerView>();
        list.AddRange(Participants(session, culture)
            .Where(view => !withCard.Contains(view.SpeakerId) && !relabeled.Contains(view.SpeakerId)));
        return list;
    }

    public static IReadOnlySet<long> Relabeled(StoredSession session, DiarizationRunState? appRun)
    {
        ArgumentNullException.ThrowIfNull(session);
        var relabels = appRun is { Request: DiarizationRequestKind.Redo, Kind: DiarizationRunKind.Preparing or DiarizationRunKind.Running };
        if (!relabels)
        {
            return new HashSet<long>();
        }
        var isRemoteRun = appRun!.Channel is DiarizationChannelTarget.Loopback or DiarizationChannelTarget.Both;
        var isMicRun = appRun.Channel is DiarizationChannelTarget.Microphone or DiarizationChannelTarget.Both;
        var ids = new HashSet<long>();
        if (isRemoteRun)
        {
            if (appRun.SpeakerNames == SpeakerNamePolicy.Reset)
            {
                // flat per-batch labels ("Sprecher 1"/"Sprecher 2" …), not per-voice cluster numbers
                ids.UnionWith(session.Speakers.Where(s => s.Channel == AudioChannelKind.Loopback).Select(s => s.Id));
            }
            else
            {
                var adopted = new HashSet<long>(session.Utterances
                    .Where(utterance => utterance.Channel == AudioChannelKind.Loopback
                        && utterance.SpeakerSource != UtteranceSpeakerSource.Manual)
                    .Select(utterance => utterance.SpeakerId));
                ids.UnionWith(session.Speakers
                    .Where(s => s.Channel == AudioChannelKind.Loopback && adopted.Contains(s.Id))
                    .Select(s => s.Id));
            }
        }
        if (isMicRun)
        {
            if (appRun.SpeakerNames == SpeakerNamePolicy.Reset)
            {
                // flat per-batch labels ("Sprecher 1"/"Sprecher 2" …), not per-voice cluster numbers
                ids.UnionWith(session.Speakers.Where(s => s.Channel == AudioChannelKind.Microphone).Select(s => s.Id));
            }
            else
            {
                var adopted = new HashSet<long>(session.Utterances
                    .Where(utterance => utterance.Channel == AudioChannelKind.Microphone
                        && utterance.SpeakerSource != UtteranceSpeakerSource.Manual)
                    .Select(utterance => utterance.SpeakerId));
                ids.UnionWith(session.Speakers
                    .Where(s => s.Channel == AudioChannelKind.Microphone && adopted.Contains(s.Id) && string.IsNullOrWhiteSpace(s.DisplayName) && s.Role != SpeakerRole.Me)
                    .Select(s => s.Id));
            }
        }

        return ids;
    }

    /// <summary>
    /// Cards for remote speakers the last successful diarization pass resolved
    /// into a cluster and that have no name yet, in cluster order. Speakers a
    /// running redo relabels and speakers without a listen clip get no card.
    /// </summary>
    public static IReadOnlyList<NewVoiceCard> NewVoices(StoredSession session, System.Globalization.CultureInfo culture, DiarizationRunState? appRun = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(culture);
        if (session.Diarization is not { EffectiveState: DiarizationState.Completed })
        {
            return Array.Empty<NewVoiceCard>();
        }

        var relabeled = Relabeled(session, appRun);
        var cards = new List<NewVoiceCard>();
        foreach (var speaker in session.Speakers
                     .Where(speaker =>
                         speaker.Role == SpeakerRole.Remote
                         && speaker.Cluster.HasValue
                         && string.IsNullOrWhiteSpace(speaker.DisplayName)
                         // A cluster a Redo relabels in place is an ordinary,
                         // namable speaker again and gets no card.
                         && !relabeled.Contains(speaker.Id))
                     .OrderBy(speaker => speaker.Cluster))
        {
            var utterances = session.Utterances.Count(utterance => utterance.SpeakerId == speaker.Id);
            var range = ListenRange(session, speaker.Id);
            if (range is { } listen)
            {
                cards.Add(new NewVoiceCard(
                    speaker.Id,
                    SpeakerNames.For(speaker.Role, speaker.Cluster, null, culture),
                    SpeakerNames.ColorSlot(speaker.Role, speaker.Cluster),
                    utterances,
                    listen.Start,
                    listen.End));
            }
        }

        return cards;
    }

    /// <summary>
    /// The '▶ Stimme anhören' clip: the first contiguous run of the speaker's
    /// utterances with at least <see cref="ListenMinSpeech"/> of speech,
    /// otherwise the run with the most speech. Null when the speaker has no
    /// utterance at all, in which case there is nothing to play. Never more
    /// than <see cref="ListenLimit"/>.
    /// </summary>
    public static (TimeSpan Start, TimeSpan End)? ListenRange(StoredSession session, long speakerId)
    {
        ArgumentNullException.ThrowIfNull(session);
        (TimeSpan Start, TimeSpan End, TimeSpan Speech)? run = null;
        (TimeSpan Start, TimeSpan End, TimeSpan Speech)? current = null;
        foreach (var utterance in session.Utterances.Cast<StoredUtterance?>().Append(null))
        {
            if (utterance is not null && utterance.SpeakerId == speakerId)
            {
                var speech = utterance.End > utterance.Start ? utterance.End - utterance.Start : TimeSpan.Zero;
                current = current is null
                    ? (utterance.Start, utterance.End, speech)
                    : (current.Value.Start, utterance.End > current.Value.End ? utterance.End : current.Value.End, current.Value.Speech + speech);
            }
            else if (current is not null)
            {
                var finished = current.Value;
                current = null;
                if (finished.Speech >= ListenMinSpeech)
                {
                    run = finished;
                    break;
                }
                if (run is null || finished.Speech > run.Value.Speech)
                {
                    run = finished;
                }
            }
        }

        if (run is not { } best)
        {
            return null;
        }

        return (best.Start, best.End < best.Start + ListenLimit ? best.End : best.Start + ListenLimit);
    }

    /// <summary>
    /// Same channel only, never the source speaker itself.
    /// </summary>
    public static IReadOnlyList<SpeakerView> MergeTargets(StoredSession session, long sourceSpeakerId, System.Globalization.CultureInfo culture)
    {
        var speakers = Participants(session, culture);
        var source = speakers.FirstOrDefault(view => view.SpeakerId == sourceSpeakerId);
        if (source is null)
        {
            return Array.Empty<SpeakerView>();
        }

        var list = new List<SpeakerView>();
        list.AddRange(speakers
            .Where(view => view.Channel == source.Channel && view.SpeakerId != sourceSpeakerId));
        return list;
    }

    /// <inheritdoc cref="MergeTargets(torraVik.Core.Storage.StoredSession, long, System.Globalization.CultureInfo)"/>
    /// <remarks>
    /// The stored-speaker overload: the same rule applied to
    /// <see cref="torraVik.Core.Storage.StoredSession.Speakers"/> directly
    /// rather than to rendered <see cref="SpeakerView"/> rows.
    /// </remarks>
    public static IReadOnlyList<StoredSpeaker> MergeTargets(IReadOnlyList<StoredSpeaker> speakers, long sourceSpeakerId)
    {
        ArgumentNullException.ThrowIfNull(speakers);
        var source = speakers.FirstOrDefault(speaker => speaker.Id == sourceSpeakerId);
        if (source is null)
        {
            return Array.Empty<StoredSpeaker>();
        }

        var list = new List<StoredSpeaker>();
        list.AddRange(speakers.Where(speaker => speaker.Channel == source.Channel && speaker.Id != sourceSpeakerId));
        return list;
    }

    /// <summary>
    /// Speakers on the current speaker's channel (the remote channel when the
    /// current speaker is not listed), never the current speaker itself.
    /// </summary>
    public static IReadOnlyList<SpeakerView> MoveTargets(StoredSession session, long currentSpeakerId, System.Globalization.CultureInfo culture)
    {
        var speakers = Participants(session, culture);
        var current = speakers.FirstOrDefault(view => view.SpeakerId == currentSpeakerId);
        var targetChannel = current?.Channel ?? AudioChannelKind.Loopback;
        var list = new List<SpeakerView>();
        list.AddRange(speakers.Where(view => view.Channel == targetChannel && view.SpeakerId != currentSpeakerId));
        return list;
    }

    /// <summary>
    /// Speakers on the current speaker's channel, never the current speaker
    /// itself; empty when the current speaker is unknown.
    /// </summary>
    public static IReadOnlyList<StoredSpeaker> MoveTargets(IReadOnlyList<StoredSpeaker> speakers, long currentSpeakerId)
    {
        ArgumentNullException.ThrowIfNull(speakers);
        var current = speakers.FirstOrDefault(speaker => speaker.Id == currentSpeakerId);
        if (current is null)
        {
            return Array.Empty<StoredSpeaker>();
        }

        var list = new List<StoredSpeaker>();
        list.AddRange(speakers.Where(speaker => speaker.Channel == current.Channel && speaker.Id != currentSpeakerId));
        return list;
    }

    /// <summary>
    /// "Das bin ich": applies to the microphone channel only, and never to a
    /// speaker that already is Me.
    /// </summary>
    public static bool CanAssignMe(StoredSpeaker? speaker) =>
        speaker is not null && speaker.Channel == AudioChannelKind.Microphone && speaker.Role != SpeakerRole.Me;

    /// <summary>
    /// Whether collapsing the microphone channel to Me is offered: always when
    /// the session diarized the microphone, otherwise only when a microphone
    /// speaker other than Me exists or there is more than one microphone speaker.
    /// </summary>
    public static bool CanCollapseMicrophoneToMe(IReadOnlyList<StoredSpeaker> speakers, bool sessionMicDiarization)
    {
        if (sessionMicDiarization)
        {
            return true;
        }

        var micSpeakers = speakers.Where(speaker => speaker.Channel == AudioChannelKind.Microphone).ToList();
        return micSpeakers.Any(speaker => speaker.Role != SpeakerRole.Me) || micSpeakers.Count > 1;
    }

    public static bool CanCollapseMicrophoneToMe(StoredSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return CanCollapseMicrophoneToMe(session.Speakers, session.MicDiarization);
    }

    /// <summary>
    /// The confirmation text for collapsing the microphone channel to Me,
    /// carrying the number of microphone-channel speakers.
    /// </summary>
    public static string ConfirmCollapseMicBody(StoredSession session, System.Globalization.CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(session);
        var micSpeakerCount = session.Speakers.Count(speaker => speaker.Channel == AudioChannelKind.Microphone);
        return UiText.Format("Protocol_OnlyMeAtMicConfirmBody", culture, micSpeakerCount);
    }

    /// <summary>
    /// Thin wrapper, kept here so the ViewModel never reaches into the store's
    /// method names directly — mirrors <see cref="CollapseMicToMeAsync"/>
    /// below.
    /// </summary>
    public static Task<AssignMeResult> AssignMeAsync(SessionStore store, long sessionId, long speakerId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        return store.AssignMeSpeakerAsync(sessionId, speakerId, ct);
    }

    public static Task<CollapseMicResult> CollapseMicToMeAsync(SessionStore store, long sessionId, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        return store.CollapseMicrophoneToMeAsync(sessionId, ct);
    }

    /// <summary>
    /// Whole numbers that add up to exactly 100, computed from the speakers'
    /// own stored utterance durations (utterance counts when no duration is
    /// stored). Largest remainder, ties broken by position, so the same
    /// session always reads the same numbers.
    /// </summary>
    private static int[] Shares((int Count, long Ticks)[] totals)
    {
        if (totals.Length == 0)
        {
            return Array.Empty<int>();
        }

        var weights = totals.Sum(item => item.Ticks) > 0 ? totals.Select(item => item.Ticks).ToArray() : totals.Select(item => (long)item.Count).ToArray();
        var sum = weights.Sum();
        var result = new int[weights.Length];
        var remainders = new (long Remainder, int Index)[weights.Length];
        var allocated = 0;
        for (var index = 0; index < weights.Length; index++)
        {
            var exact = weights[index] * 100m / sum;
            result[index] = (int)Math.Floor(exact);
            remainders[index] = ((long)((exact - result[index]) * 1_000_000), index);
            allocated += result[index];
        }

        foreach (var process in remainders.OrderByDescending(item => item.Remainder).ThenBy(item => item.Index).Take(100 - allocated))
        {
            result[process.Index]++;
        }

        return result;
    }
}
