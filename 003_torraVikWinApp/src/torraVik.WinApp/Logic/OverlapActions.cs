/*
 * Decides which action buttons a stored overlap moment shows, from the call audio, session,
 * recording phase, speaker run and queue carried in OverlapPanelInput. The public For works out
 * whether loopback audio is usable through UnavailableReason and AudioUsable, then hands that to
 * the internal For. The internal For adds actions in a fixed order: Listen, then process actions,
 * Skip or Restore, voice playback, Reject or RestoreVoice, and finally Retry. RecordingNow and
 * DiarizationActive hold processing back while a recording or speaker run is going on. Other
 * helpers choose the moments for a process-all run and decide when reprocessing must ask first.
 */
using torraVik.Core.Audio;
using torraVik.Core.Overlaps;
using torraVik.Core.Playback;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;
using System.Globalization;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Which buttons a moment shows. One place, so the list and the detail cannot
/// drift, and the rules are testable without a window.
/// </summary>
public static class OverlapActions
{
    public static IReadOnlyList<OverlapAction> For(StoredOverlapMoment moment, OverlapPanelInput input)
    {
        // Invariant culture is enough here, because only whether a reason exists matters, not its
        // wording.
        return For(moment, input, AudioUsable(input, UnavailableReason(input, CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Audio counts as usable only when it exists, is marked Available and no unavailable reason
    /// was found, so a missing or incomplete loopback track blocks processing.
    /// </summary>
    internal static bool AudioUsable(OverlapPanelInput input, string? unavailable)
    {
        var audio = input.Audio;
        return audio is not null
            && audio.Availability == CallAudioAvailability.Available
            && unavailable is null;
    }

    internal static IReadOnlyList<OverlapAction> For(
        StoredOverlapMoment moment,
        OverlapPanelInput input,
        bool audioUsable)
    {
        ArgumentNullException.ThrowIfNull(moment);
        ArgumentNullException.ThrowIfNull(input);

        var actions = new List<OverlapAction>();

        // Listen is added before the orphan and queue check, so even an orphaned or queued moment
        // can still be played. It needs no complete loopback track.
        var audio = input.Audio;
        if (audio is not null
            && audio.Availability == CallAudioAvailability.Available
            && !RecordingNow(input))
        {
            actions.Add(OverlapAction.Listen);
        }

        // An orphaned or queued row cannot be acted on until it is back.
        if (moment.Orphan || InQueue(moment, input.Queue))
        {
            return actions;
        }

        // Processing needs usable audio, no recording in any active phase and no active speaker
        // run.
        var canProcess = audioUsable
            && !RecordingNow(input)
            && !DiarizationActive(input);
        var state = moment.State;

        // A Failed moment also gets Retry at the end, so with processing allowed its list reads
        // Listen, Process, Retry.
        if (canProcess && (state == OverlapMomentState.New || state == OverlapMomentState.Failed))
        {
            actions.Add(OverlapAction.Process);
        }

        if (canProcess && state is OverlapMomentState.NoSecondVoice or OverlapMomentState.Unintelligible or OverlapMomentState.Done)
        {
            actions.Add(OverlapAction.Reprocess);
        }

        // Skip and Restore do not depend on canProcess, so they stay available during a recording
        // or speaker run.
        if (state == OverlapMomentState.New)
        {
            actions.Add(OverlapAction.Skip);
        }
        else if (state == OverlapMomentState.Skipped)
        {
            actions.Add(OverlapAction.Restore);
        }

        var file = moment.SecondVoice?.File;
        // Worked case: a Done moment whose second-voice file exists, with nothing recording, shows
        // Listen, Reprocess (if processing is allowed), ListenVoice and Reject.
        if (file is { Exists: true }
            && state is OverlapMomentState.Unintelligible or OverlapMomentState.Done or OverlapMomentState.Rejected)
        {
            if (!RecordingNow(input))
            {
                actions.Add(OverlapAction.ListenVoice);
            }
        }

        if (state == OverlapMomentState.Done)
        {
            actions.Add(OverlapAction.Reject);
        }
        else if (state == OverlapMomentState.Rejected)
        {
            actions.Add(OverlapAction.RestoreVoice);
        }

        if (canProcess && state == OverlapMomentState.Failed)
        {
            actions.Add(OverlapAction.Retry);
        }

        return actions;
    }

    /// <summary>
    /// A rejected moment, or a second voice the user edited or assigned by hand,
    /// asks before it is processed again.
    /// </summary>
    public static bool NeedsReprocessConfirmation(StoredOverlapMoment moment)
    {
        ArgumentNullException.ThrowIfNull(moment);
        return moment.State == OverlapMomentState.Rejected || moment.SecondVoice?.EditedAt is not null
            || moment.SecondVoice?.ManualSpeaker == true;
    }

    /// <summary>
    /// Every pending or deferred moment, earliest first. An orphan or an abandoned
    /// moment is left out.
    /// </summary>
    public static IReadOnlyList<long> ProcessAllSelection(StoredOverlaps overlaps)
    {
        ArgumentNullException.ThrowIfNull(overlaps);

        var ids = new List<long>();
        // A Failed moment whose failure is Abandoned stays out, while every other failure is
        // retried. Moments that start at the same time keep their stored order, because OrderBy is
        // stable.
        ids.AddRange(overlaps.Moments
            .Where(moment => !moment.Orphan
                && moment.State is OverlapMomentState.New or OverlapMomentState.Failed
                && moment.Failure != OverlapFailure.Abandoned)
            .OrderBy(moment => moment.OverlapStart)
            .Select(moment => moment.Id));
        return ids;
    }

    /// <summary>
    /// A speaker run counts as active when one was started or is running outside
    /// this window, or when the stored run is in progress right now. A queued or
    /// discovered request is not "running".
    /// </summary>
    internal static bool DiarizationActive(OverlapPanelInput input)
    {
        var run = input.Diarization;
        // A null run leaves Kind null, which matches neither kind.
        if (run?.Kind is DiarizationRunKind.Started or DiarizationRunKind.External)
        {
            return true;
        }
        var diarization = input.Session.Diarization;
        // A stored Running state counts only when IsRunningNow is also true.
        return diarization is { State: DiarizationState.Running, IsRunningNow: true };
    }

    internal static bool RecordingNow(OverlapPanelInput input)
    {
        if (input.Session.Summary.IsRecordingNow)
        {
            return true;
        }
        var phase = input.Recording;
        // Closing phases also count as recording, so actions stay blocked until the recorder has
        // fully stopped.
        return phase is RecordingPhase.Starting
            or RecordingPhase.Running
            or RecordingPhase.Closing
            or RecordingPhase.ClosingForRestart;
    }

    internal static string? UnavailableReason(OverlapPanelInput input, CultureInfo culture)
        => UnavailableReason(input, AudioChannelKind.Loopback, culture);

    internal static string? UnavailableReason(
        OverlapPanelInput input,
        AudioChannelKind channel,
        CultureInfo culture)
    {
        var audio = input.Audio;
        // No audio, or audio still being processed, gives no message, although AudioUsable still
        // reports false for both.
        if (audio is null || audio.Availability == CallAudioAvailability.Processing)
        {
            return null;
        }
        var status = AudioStatusText.Build(audio, input.Session, culture);
        if (audio.Availability != CallAudioAvailability.Available)
        {
            return status.Unavailable;
        }
        // The channel counts as missing when it is listed as missing or has no complete track. The
        // first status note is shown, or a generic text if there is none.
        if (audio.MissingChannels.Contains(channel)
            || !audio.Tracks.Any(track => track.Channel == channel && track.Complete))
        {
            return status.Notes.FirstOrDefault()
                ?? UiText.Get("CallView_AudioMissing", culture);
        }
        return null;
    }

    private static bool InQueue(StoredOverlapMoment moment, OverlapQueueState? queue)
    {
        // A null queue, or any kind other than these three, claims no moment.
        if (queue is not { Kind: OverlapQueueKind.Processing or OverlapQueueKind.Paused or OverlapQueueKind.Finishing })
        {
            return false;
        }
        return queue.CurrentMomentId == moment.Id || queue.Pending.Contains(moment.Id);
    }
}
