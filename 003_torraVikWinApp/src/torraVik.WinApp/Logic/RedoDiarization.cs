using System.Globalization;
using torraVik.Core.Audio;
using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Playback;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

/// <summary>The unified redo dialog's data as one snapshot: the scope visibility flag, both scope
/// options, the overlap-processing pane, the channel target and the channels' audio facts. The view
/// model recomputes the scopes for another channel target through <see cref="ScopeProvider"/>.</summary>
/// <param name="ScopeVisible">True when the reset scope would recompute more utterances than the
/// unnamed scope.</param>
/// <param name="Unnamed">Recompute every utterance that has no manual name.</param>
/// <param name="All">Recompute every utterance, clearing known names.</param>
/// <param name="ProcessOverlaps">Whether the overlap-processing pane is enabled.</param>
/// <param name="ProcessOverlapsNote">Note shown when overlap processing cannot run.</param>
/// <param name="ChannelTarget">Which channel(s) the redo recomputes.</param>
/// <param name="HasMicAudio">The microphone channel has an available analysis input.</param>
/// <param name="HasLoopbackAudio">The remote channel has an available analysis input.</param>
/// <param name="MicAudioInfo">The microphone audio note: saved or missing.</param>
/// <param name="ScopeProvider">Recomputes both scopes and the visibility flag for a given channel target.</param>
public sealed record RedoDialogView(
	bool ScopeVisible,
	RedoScopeView Unnamed,
	RedoScopeView All,
	bool ProcessOverlaps = true,
	string? ProcessOverlapsNote = null,
	DiarizationChannelTarget ChannelTarget = DiarizationChannelTarget.Loopback,
	bool HasMicAudio = true,
	bool HasLoopbackAudio = true,
	string? MicAudioInfo = null,
	Func<DiarizationChannelTarget, (RedoScopeView Unnamed, RedoScopeView All, bool ScopeVisible)>? ScopeProvider = null);

/// <summary>Selectable values and wording for the unified-diarization-redo dialog.</summary>
public static class RedoDiarization
{
	/// <summary>True when the call audio is available, the channel is not missing, and a complete track
	/// of that channel exists.</summary>
	public static bool HasChannelAudio(CallAudioInfo? audio, AudioChannelKind channel)
	{
		// All four conditions must hold. Null audio info, a channel listed as missing, or only
		// incomplete tracks each count as no audio, even if a complete track exists.
		return audio is not null
			&& audio.Availability is CallAudioAvailability.Available
			&& !audio.MissingChannels.Contains(channel)
			&& audio.Tracks.Any(track => track.Channel == channel && track.Complete);
	}

	/// <summary>Redo channel validation: every targeted channel needs either stored audio or a chosen
	/// file, and a chosen file is checked for a recognised audio extension.</summary>
	public static RedoValidationResult Validate(StoredSession session, CallAudioInfo? audio, RedoDiarizationOptions options)
	{
		ArgumentNullException.ThrowIfNull(session);
		ArgumentNullException.ThrowIfNull(options);
		// Both needs both channels, so a Both redo can fail on either side.
		bool needsMic = options.ChannelTarget is DiarizationChannelTarget.Microphone or DiarizationChannelTarget.Both;
		bool needsRemote = options.ChannelTarget is DiarizationChannelTarget.Loopback or DiarizationChannelTarget.Both;
		bool micPresent = HasChannelAudio(audio, AudioChannelKind.Microphone);
		bool remotePresent = HasChannelAudio(audio, AudioChannelKind.Loopback);
		// A chosen file replaces missing stored audio; a whitespace-only path counts as no file.
		bool missingMic = needsMic && !micPresent && string.IsNullOrWhiteSpace(options.MicAudioFilePath);
		bool missingRemote = needsRemote && !remotePresent && string.IsNullOrWhiteSpace(options.AudioFilePath);
		// Missing audio is reported before any extension check. Both flags may be set at once so
		// the dialog can ask for both files.
		if (missingMic || missingRemote)
		{
			return new RedoValidationResult(false, missingMic, missingRemote, "audio_file_required");
		}
		if (needsMic && !micPresent
			&& !string.IsNullOrWhiteSpace(options.MicAudioFilePath)
			&& !File.Exists(options.MicAudioFilePath)
			&& !IsValidAudioExtension(options.MicAudioFilePath))
		{
			return new RedoValidationResult(false, true, false, "audio_corrupt");
		}
		if (needsRemote && !remotePresent
			&& !string.IsNullOrWhiteSpace(options.AudioFilePath)
			&& !File.Exists(options.AudioFilePath)
			&& !IsValidAudioExtension(options.AudioFilePath))
		{
			return new RedoValidationResult(false, false, true, "audio_corrupt");
		}
		// A valid result carries no error key.
		return new RedoValidationResult(true, false, false, null);
	}

	/// <summary>True for the audio formats the decoders recognise by extension.</summary>
	public static bool IsValidAudioExtension(string path)
	{
		// Null, empty and whitespace paths are rejected before the extension is read.
		if (string.IsNullOrWhiteSpace(path))
		{
			return false;
		}

		// Lower-casing makes the match case-insensitive: "CALL.WAV" passes. A path without an
		// extension yields "" and fails.
		string extension = Path.GetExtension(path).ToLowerInvariant();
		return extension is ".wav" or ".ogg" or ".mp3" or ".m4a" or ".opus" or ".flac" or ".iazd";
	}

	/// <summary>Whether the command is available: a remote redo may start, or — when the session has a
	/// microphone analysis — a microphone redo may start.</summary>
	public static bool CanRedo(
		StoredSession session,
		CallAudioInfo? audio,
		DiarizationRunState? appRun)
	{
		// Remote is tried first. The microphone is tried only when the session has a microphone
		// analysis, either as the flag or as a stored state.
		return CanRedo(session, audio, appRun, DiarizationChannelTarget.Loopback)
			|| ((session.MicDiarization || session.MicDiarizationState is not null)
				&& CanRedo(session, audio, appRun, DiarizationChannelTarget.Microphone));
	}

	/// <summary>True when one analysis of the given channel (or Both) may start now: no recording is
	/// running, no analysis run is starting or running, the channel's analysis is not running, its audio
	/// is available, and — for the remote channel — the stored result is worth recomputing.</summary>
	public static bool CanRedo(
		StoredSession session,
		CallAudioInfo? audio,
		DiarizationRunState? appRun,
		DiarizationChannelTarget channelTarget)
	{
		ArgumentNullException.ThrowIfNull(session);
		// The checks run in order (recording, app-wide run, then per channel), and the first
		// failure decides.
		if (session.Summary.IsRecordingNow)
		{
			return false;
		}
		// A null run state blocks nothing.
		if (appRun is not null && appRun.Kind is DiarizationRunKind.Starting or DiarizationRunKind.Running)
		{
			return false;
		}

		bool targetsRemote = channelTarget is DiarizationChannelTarget.Loopback or DiarizationChannelTarget.Both;
		bool targetsMic = channelTarget is DiarizationChannelTarget.Microphone or DiarizationChannelTarget.Both;
		if (targetsRemote)
		{
			StoredDiarization? diarization = session.Diarization;
			// The remote channel needs a stored diarization. A Running state blocks only while
			// IsRunningNow also holds; otherwise the effective state decides.
			if (diarization is null
				|| (diarization.State == DiarizationState.Running && diarization.IsRunningNow))
			{
				return false;
			}
			// Only a completed result, or one skipped for a single speaker or no speakers, is
			// recomputed. Every other state returns false.
			bool needsRun = diarization.EffectiveState switch
			{
				DiarizationState.Completed => true,
				DiarizationState.Skipped => diarization.EffectiveReason
					is DiarizationReason.SingleSpeaker or DiarizationReason.NoSpeakers,
				_ => false,
			};
			if (!needsRun || !HasChannelAudio(audio, AudioChannelKind.Loopback))
			{
				return false;
			}
		}
		if (targetsMic)
		{
			StoredDiarization? micDiarization = session.MicDiarizationState;
			// Unlike the remote channel, a missing microphone analysis does not block; only one
			// that is running now does.
			if (micDiarization is not null
				&& micDiarization.State == DiarizationState.Running
				&& micDiarization.IsRunningNow)
			{
				return false;
			}
			if (!HasChannelAudio(audio, AudioChannelKind.Microphone))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>How many remote utterances have no manual speaker name.</summary>
	public static int FreeUtterances(StoredSession session)
	{
		ArgumentNullException.ThrowIfNull(session);
		// Only the remote (loopback) channel counts, and manually named utterances are left out.
		return session.Utterances.Count(utterance => utterance.Channel == AudioChannelKind.Loopback
			&& utterance.SpeakerSource != UtteranceSpeakerSource.Manual);
	}

	/// <summary>The remote utterances a run under this name policy may change — under the reset policy,
	/// every remote utterance qualifies.</summary>
	public static int FreeUtterances(StoredSession session, SpeakerNamePolicy names)
	{
		ArgumentNullException.ThrowIfNull(session);
		// Every policy other than Reset counts the same as keeping names.
		if (names != SpeakerNamePolicy.Reset)
		{
			return FreeUtterances(session);
		}
		return session.Utterances.Count(utterance => utterance.Channel == AudioChannelKind.Loopback);
	}

	/// <summary>The utterances a redo run of one channel (or both) under one name policy may change:
	/// under the reset policy every utterance of the target, otherwise those without a manual name.</summary>
	public static int FreeUtterances(StoredSession session, SpeakerNamePolicy names, DiarizationChannelTarget target)
	{
		ArgumentNullException.ThrowIfNull(session);
		// Loopback and any other target fall back to the remote-only count. For example, 10 remote
		// and 4 microphone utterances, 3 of them named manually, give 14 for Both/Reset and 11 for
		// Both/Keep.
		return target switch
		{
			DiarizationChannelTarget.Microphone => names == SpeakerNamePolicy.Reset
				? session.Utterances.Count(utterance => utterance.Channel == AudioChannelKind.Microphone)
				: session.Utterances.Count(utterance => utterance.Channel == AudioChannelKind.Microphone
					&& utterance.SpeakerSource != UtteranceSpeakerSource.Manual),
			DiarizationChannelTarget.Both => names == SpeakerNamePolicy.Reset
				? session.Utterances.Count
				: session.Utterances.Count(utterance => utterance.SpeakerSource != UtteranceSpeakerSource.Manual),
			_ => FreeUtterances(session, names),
		};
	}

	/// <summary>Assembles the dialog snapshot without call-audio information.</summary>
	public static RedoDialogView Dialog(StoredSession session, CultureInfo culture, bool modelReady = true, long modelBytes = 0)
	{
		return Dialog(session, culture, modelReady, modelBytes, null);
	}

	/// <summary>Assembles the dialog snapshot: the default channel target, both scopes with their
	/// speaker-count options, the overlap-processing note and the microphone audio note.</summary>
	/// <param name="modelReady">The model set is complete; otherwise the overlap-processing note shows.</param>
	/// <param name="modelBytes">The total model size the overlap-processing note names.</param>
	/// <param name="audio">The session's call-audio info; null reads as missing.</param>
	public static RedoDialogView Dialog(StoredSession session, CultureInfo culture, bool modelReady, long modelBytes, CallAudioInfo? audio)
	{
		ArgumentNullException.ThrowIfNull(session);
		ArgumentNullException.ThrowIfNull(culture);
		// With microphone audio and nothing to redo on the remote channel, the default is a microphone
		// redo; with a microphone analysis and both channels' audio, both channels; otherwise remote.
		bool hasMic = HasChannelAudio(audio, AudioChannelKind.Microphone);
		bool hasRemote = HasChannelAudio(audio, AudioChannelKind.Loopback);
		// Under Reset every remote utterance counts, so remoteFree is zero only when the session
		// has no remote lines at all.
		int remoteFree = FreeUtterances(session, SpeakerNamePolicy.Reset, DiarizationChannelTarget.Loopback);
		DiarizationChannelTarget defaultTarget = (!hasRemote || remoteFree == 0) && hasMic
			? DiarizationChannelTarget.Microphone
			: session.MicDiarization && hasMic && hasRemote
				? DiarizationChannelTarget.Both
				: DiarizationChannelTarget.Loopback;
		string overlaps = UiText.Get("Redo_OverlapsWarning", culture);
		// The reset scope's warning is the shared overlap warning followed by the reset-only
		// sentence.
		string overlapsReset = overlaps + " " + UiText.Get("Redo_OverlapsWarningReset", culture);
		(RedoScopeView Unnamed, RedoScopeView All, bool ScopeVisible) Scope(DiarizationChannelTarget target)
		{
			// The free counts vary per channel target; the wording stays the same for every one.
			int scopeCount = FreeUtterances(session, SpeakerNamePolicy.Keep, target);
			int resetCount = FreeUtterances(session, SpeakerNamePolicy.Reset, target);
			RedoScopeView unnamedScope = new(SpeakerNamePolicy.Keep, UiText.Get("Redo_Text", culture), null,
				SpeakerChoices(scopeCount, culture), Free(scopeCount), scopeCount > 0, overlaps);
			RedoScopeView allScope = new(SpeakerNamePolicy.Reset, UiText.Get("Redo_TextResetNames", culture),
				UiText.Get("Redo_ResetNamesWarning", culture), SpeakerChoices(resetCount, culture), Free(resetCount), resetCount > 0, overlapsReset);
			// The scope choice shows only when resetting reaches more utterances than keeping
			// names, that is, when the target has manually named utterances.
			return (unnamedScope, allScope, resetCount > scopeCount);

			// A hint appears only when nothing is free. Both scopes use the reset count to decide:
			// "nothing free" while reset still has utterances, otherwise "no lines".
			string? Free(int free) => free > 0 ? null : UiText.Get(resetCount > 0 ? "Redo_NothingFree" : "Redo_NoRemoteLines", culture);
		}

		// The same local function becomes ScopeProvider, so a changed channel target is recomputed
		// with this session and culture.
		var (unnamed, all, anyVisible) = Scope(defaultTarget);
		string? processOverlapsNote = modelReady
			? null
			: UiText.Format("Redo_OverlapsProcessNoModel", culture, ModelStepText.SizeText(modelBytes, culture));
		string micAudioInfo = hasMic ? UiText.Get("RedoDiarization_MicAudioSavedInfo", culture) : UiText.Get("RedoDiarization_MicAudioMissingInfo", culture);
		// modelReady also serves as the overlap pane's enabled flag.
		return new RedoDialogView(anyVisible, unnamed, all, modelReady, processOverlapsNote, defaultTarget,
			hasMic, hasRemote, micAudioInfo, Scope);
	}

	/// <summary>
	/// The complete "How many speakers?" option list for a given number of free utterances: Automatic plus
	/// 1 … min(32, <paramref name="freeUtterances"/>).
	/// </summary>
	public static IReadOnlyList<ChoiceOption<int?>> SpeakerChoices(int freeUtterances, CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(culture);
		var choices = new List<ChoiceOption<int?>> { new(null, UiText.Get("Redo_SpeakersAuto", culture)) };
		// Negative counts clamp to zero, which leaves only Automatic, and the list stops at 32.
		// For example, 5 free gives Automatic plus 1…5, and 100 gives Automatic plus 1…32.
		int max = Math.Min(32, Math.Max(freeUtterances, 0));
		for (int count = 1; count <= max; count++)
		{
			choices.Add(new ChoiceOption<int?>(count, count.ToString(culture)));
		}
		return choices;
	}

	/// <summary>The result line of a finished redo run: unchanged / redone (and named / names reset) /
	/// interrupted / failed. Null for a non-redo request or a run without a terminal result.</summary>
	public static string? OutcomeText(DiarizationRunState run, CultureInfo culture, StoredSession? session = null)
	{
		ArgumentNullException.ThrowIfNull(run);
		ArgumentNullException.ThrowIfNull(culture);
		if (run.Request != DiarizationRequestKind.Redo)
		{
			return null;
		}
		bool namesReset = run.SpeakerNames == SpeakerNamePolicy.Reset;
		string outcome;
		switch (run.Kind)
		{
			// A Finished run without a result falls to default and returns null.
			case DiarizationRunKind.Finished when run.Result is { } finished:
				// Any finished state other than Completed reads as unchanged, with its reason.
				if (finished.State == DiarizationState.Completed)
				{
					var lines = new List<string>
					{
						namesReset
							? UiText.Format("Redo_DoneNamesReset", culture, finished.Speakers)
							: UiText.Format("Redo_Done", culture, finished.Speakers, finished.Kept),
					};
					string? names = NamesLine(finished.Names, session, culture);
					if (names is { })
					{
						lines.Add(names);
					}
					// The overlap line is added only when at least one of its three counts is
					// non-zero.
					if (finished.Overlaps is { } overlaps
						&& (overlaps.Found != 0 || overlaps.Added != 0 || overlaps.Gone != 0))
					{
						lines.Add(UiText.Format("Redo_Overlaps", culture, overlaps.Found, overlaps.Added, overlaps.Gone) + ".");
					}
					return string.Join("\n", lines);
				}
				outcome = UiText.Format("Redo_Unchanged", culture, DiarizationStatusText.Reason(finished.Reason, culture));
				break;
			case DiarizationRunKind.Interrupted:
				outcome = UiText.Get("Redo_Interrupted", culture);
				break;
			case DiarizationRunKind.Failed:
				// Blank problem text is replaced by the engine-error reason.
				string problem = string.IsNullOrWhiteSpace(run.Problem)
					? DiarizationStatusText.Reason(DiarizationReason.EngineError, culture)
					: run.Problem;
				outcome = UiText.Format(run.NotStarted ? "Redo_NotStarted" : "Redo_Failed", culture, problem);
				break;
			default:
				return null;
		}
		// Under ResetKnownNames a non-diarized outcome adds that the known names were kept.
		return namesReset
			? (outcome.EndsWith('.') ? outcome : outcome + ".") + " " + UiText.Get("Redo_NamesKept", culture)
			: outcome;
	}

	/// <summary>Per-speaker name outcomes: named speakers the run kept or left without utterances. Silent
	/// for an empty list, a missing session, and speakers that are no longer present or have no name.</summary>
	private static string? NamesLine(IReadOnlyList<SpeakerNameOutcome> names, StoredSession? session, CultureInfo culture)
	{
		if (names is null || names.Count == 0 || session is null)
		{
			return null;
		}
		// ToDictionary throws if two speakers share an id.
		Dictionary<long, string> nameById = session.Speakers.ToDictionary(speaker => speaker.Id, speaker => speaker.DisplayName);
		var parts = new List<string>();
		foreach (SpeakerNameOutcome outcome in names)
		{
			// Outcomes for speakers missing from the session or with a blank name are skipped, so
			// the result can be null even for a non-empty list.
			if (!nameById.TryGetValue(outcome.SpeakerId, out string? name) || string.IsNullOrWhiteSpace(name))
			{
				continue;
			}
			// Zero utterances after the run reads as a name left empty; otherwise the kept count
			// is shown.
			parts.Add(outcome.UtterancesAfter == 0
				? UiText.Format("Redo_NameEmpty", culture, name)
				: UiText.Format("Redo_NameKept", culture, name, outcome.UtterancesAfter));
		}
		return parts.Count > 0 ? UiText.Format("Redo_Names", culture, string.Join(", ", parts)) + "." : null;
	}
}
