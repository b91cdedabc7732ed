using System.Globalization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>What a call's detail says about per-speaker diarization, as pure text the test project can map.</summary>
/// <remarks>
/// A run the application knows about wins over the stored row.
/// </remarks>
public static class DiarizationStatusText
{
    /// <summary>The status line for a call, or <see langword="null"/> when there is nothing to say.</summary>
    public static string? For(StoredDiarization? stored, DiarizationRunState? appRun, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        if (appRun is not null)
        {
            string? live = FromRun(appRun, culture);
            if (live is not null) return live;
        }

        return stored is null ? null : FromStored(stored, culture);
    }

    /// <summary>
    /// The status line, folding in the outgoing microphone's result on a two-sided call whose meaning the local
    /// run did not already say; a worker run names both channels in one result, so its line is the whole story.
    /// </summary>
    public static string? ForSession(StoredSession session, DiarizationRunState? appRun, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(culture);
        bool workerRun = appRun?.Channel is DiarizationChannelTarget.Both;
        if (workerRun && appRun is not null)
        {
            // A worker run names both channels at once and its one-line fold, once done, carries the microphone's
            // meaning too.
            string? live = FromRun(appRun, culture);
            if (live is not null) return live;
        }

        string? local = For(session.Diarization, workerRun ? null : appRun, culture);
        if (session.MicDiarization && session.MicDiarizationState is { } mic)
        {
            string? said = FromStoredMic(mic, culture);
            if (said is not null) return local is null ? said : local + Environment.NewLine + said;
        }

        return local;
    }

    /// <summary>
    /// What the microphone's own outcome adds; only what is true after success or its own honest failure, because
    /// a refusal or a skip is already said on the remote's line and a second sentence about it is noise.
    /// </summary>
    private static string? FromStoredMic(StoredDiarization stored, CultureInfo culture)
    {
        return stored.EffectiveState switch
        {
            DiarizationState.Completed => stored.Speakers > 1
                ? UiText.Format("Common_SpeakerAtMicNumbered", culture, stored.Speakers)
                : null,
            DiarizationState.Failed => UiText.Format(
                "CallView_Diarization_Failed", culture, Reason(stored.EffectiveReason, culture)),
            _ => null,
        };
    }

    private static string? FromRun(DiarizationRunState run, CultureInfo culture)
    {
        // A repair's line is the scan's tally once it finishes, not speaker wording; a live one still names the job.
        if (run.Request is DiarizationRequestKind.Repair or DiarizationRequestKind.RepairAll
            && run.Kind is not (DiarizationRunKind.Queued or DiarizationRunKind.Running))
            return null;

        // A scan is not about any call, so its progress must not answer a call's question either.
        if (run.Request == DiarizationRequestKind.Scan) return null;
        return run.Kind switch
        {
            DiarizationRunKind.Queued => UiText.Get("CallView_Diarization_Awaiting", culture),
            DiarizationRunKind.Running when run.Percent is { } percent
                => UiText.Format("CallView_Diarization_RunningPercent", culture, Math.Clamp(percent, 0, 100)),
            DiarizationRunKind.Running => UiText.Get("CallView_Diarization_Running", culture),
            DiarizationRunKind.Interrupted => UiText.Get("CallView_Diarization_Interrupted", culture),
            DiarizationRunKind.Failed => UiText.Format(
                run.NotStarted ? "CallView_Diarization_NotStarted" : "CallView_Diarization_Failed", culture,
                string.IsNullOrWhiteSpace(run.Problem) ? Reason(DiarizationReason.None, culture) : run.Problem),
            _ => run.Result is null ? null : FromFinished(run.Result, culture),
        };
    }

    private static string FromFinished(WorkerFinished result, CultureInfo culture)
    {
        return result.State == DiarizationState.Completed
            ? Completed(result.Speakers, culture)
            : Skipped(result.Reason, culture!);
    }

    private static string FromStored(StoredDiarization stored, CultureInfo culture)
    {
        return stored.EffectiveState switch
        {
            DiarizationState.Pending =>
                stored.EffectiveReason == DiarizationReason.Interrupted
                    ? UiText.Get("CallView_Diarization_Interrupted", culture)
                    : UiText.Get("CallView_Diarization_Awaiting", culture),
            DiarizationState.Running => stored.IsRunningNow
                ? UiText.Get("CallView_Diarization_Running", culture)
                : UiText.Get("CallView_Diarization_Interrupted", culture),
            DiarizationState.Completed => Completed(stored.Speakers ?? 0, culture),
            DiarizationState.Failed => UiText.Format(
                "CallView_Diarization_Failed", culture, Reason(stored.EffectiveReason, culture)),
            _ => Skipped(stored.EffectiveReason, culture),
        };
    }

    private static string Skipped(DiarizationReason reason, CultureInfo culture)
    {
        return reason == DiarizationReason.NoRemoteSpeech
            ? UiText.Get("CallView_Diarization_SkippedNoRemoteSpeech", culture)
            : UiText.Format("CallView_Diarization_Skipped", culture, Reason(reason, culture));
    }

    private static string Completed(int speakers, CultureInfo culture)
    {
        return UiText.Format("CallView_Diarization_Completed", culture, speakers);
    }

    internal static string Reason(DiarizationReason reason, CultureInfo culture)
    {
        string key = reason switch
        {
            DiarizationReason.Disabled => "CallView_Diarization_Reason_Disabled",
            DiarizationReason.ModelsUnavailable => "CallView_Diarization_Reason_ModelsUnavailable",
            DiarizationReason.NoRemoteSpeech => "CallView_Diarization_Reason_NoRemoteSpeech",
            DiarizationReason.TooLong => "CallView_Diarization_Reason_TooLong",
            DiarizationReason.NoSpeakers => "CallView_Diarization_Reason_NoSpeakers",
            DiarizationReason.Discarded => "CallView_Diarization_Reason_Discarded",
            DiarizationReason.Cleared => "CallView_Diarization_Reason_Cleared",
            DiarizationReason.AudioMissing => "CallView_Diarization_Reason_AudioMissing",
            DiarizationReason.AudioUnreadable => "CallView_Diarization_Reason_AudioUnreadable",
            DiarizationReason.EngineError => "CallView_Diarization_Reason_EngineError",
            _ => "CallView_Diarization_Reason_Unknown",
        };
        return UiText.Get(key, culture);
    }
}
