namespace torraVik.WinApp.Logic;

using System.Globalization;
using System.Linq;

using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;

/// <summary>
/// What the overlaps panel is built from.
/// </summary>
/// <remarks>
/// <see cref="OverlapActions" /> decides what is possible, <see cref="OverlapPanelView" /> turns
/// that into text. A row with no usable audio says why.
/// </remarks>
public sealed record OverlapPanelInput(
	StoredSession Session,
	torraVik.Core.Playback.CallAudioInfo? Audio,
	OverlapQueueState? Queue,
	DiarizationRunState? Diarization,
	bool ModelReady,
	long ModelBytes,
	string ModelSourceHost,
	RecordingPhase Recording);

/// <summary>
/// Builds the panel from the part and the state.
/// </summary>
/// <remarks>
/// Pure and synchronous on purpose, like <see cref="DiarizationPanelView" />: the page calls it on
/// every state change and it must not touch SQLite.
/// </remarks>
public static class OverlapPanelView
{
	/// <summary>How far before an overlap <b>Listen</b> starts the call, so one speaker is heard on their own first.</summary>
	public static readonly TimeSpan ListenLeadIn = TimeSpan.FromSeconds(1);

	/// <summary>How far after the interrupted speaker's end <b>Listen</b> carries on.</summary>
	public static readonly TimeSpan ListenTail = TimeSpan.FromMilliseconds(500);

	/// <summary>The panel for one call.</summary>
	/// <param name="input">The part, the player and all work.</param>
	/// <param name="culture">The display language.</param>
	public static OverlapPanel Build(OverlapPanelInput input, CultureInfo culture)
	{
		ArgumentNullException.ThrowIfNull(input);
		ArgumentNullException.ThrowIfNull(culture);
		StoredSession _Session	= input.Session;
		string? _Unavailable	= OverlapActions.UnavailableReason(input, culture);
		bool _AudioUsable		= OverlapActions.AudioUsable(input, _Unavailable);
		List<OverlapRowView> _Rows = [
			.. (_Session.Overlaps?.Moments ?? [])
				.Where(_Moment => _Moment.Orphan == false)
				.OrderBy(_Moment => _Moment.OverlapStart)
				.Select(_Moment => Row(_Moment, input, _Unavailable, _AudioUsable, culture))];
		bool _DiarizationActive	= OverlapActions.DiarizationActive(input);
		string? _Status			= null;
		if(_DiarizationActive == true)
			_Status = ActiveStatus(input, culture);
		else if(QueueStatus(input.Queue, culture) is string _QueueStatus)
			_Status = _QueueStatus;
		else if(input.Audio is { Availability: Core.Playback.CallAudioAvailability.NoAudio })
			_Status = UiText.Get("Overlaps_NotStored", culture);
		bool _ModelNeeded		= _AudioUsable == true && _Rows.Count > 0 && input.ModelReady == false;

		return new OverlapPanel(
			TabTitle: _DiarizationActive ? UiText.Get("CallView_TabOverlapsUpdating", culture) : UiText.Format("CallView_TabOverlaps", culture, _Rows.Count),
			Status: _Status,
			PrivacyNote: UiText.Get("Overlaps_Privacy", culture),
			Summary: SummaryText(input, _DiarizationActive, culture),
			EmptyReason: _Rows.Count == 0 ? EmptyReason(input, culture) : null,
			Find: FindButton(input, culture),
			ProcessAll: ProcessAllButton(input, _Rows.Count, _AudioUsable, _DiarizationActive, culture),
			Stop: StopButton(input.Queue),
			GetModel: _ModelNeeded ? new OverlapButton(true, true) : OverlapButton.Hidden,
			ModelNote: _ModelNeeded ? UiText.Format("Overlaps_ModelNeeded", culture, ModelStepText.SizeText(input.ModelBytes, culture), input.ModelSourceHost) : null,
			Rows: _Rows);
	}

	/// <summary>True while this session has something queued or running for its overlaps, paused or not.</summary>
	/// <remarks>
	/// Decides whether Stop is offered and whether a moment counts as queued. A paused job counts the same.
	/// </remarks>
	internal static bool QueueActive(OverlapQueueState? queue) => queue is { Kind: OverlapQueueKind.Listing or OverlapQueueKind.Processing or OverlapQueueKind.Paused };

	/// <summary>
	/// The one line that explains where the work stands, or <see langword="null"/> when it is idle.
	/// </summary>
	/// <remarks>
	/// The order matters: a failure is reported first, a pause explains the pause before any
	/// progress could be shown, and only a running job gets the progress counter.
	/// </remarks>
	/// <param name="queue">The queue, or <see langword="null"/>.</param>
	/// <param name="culture">The display language.</param>
	internal static string? QueueStatus(OverlapQueueState? queue, CultureInfo culture)
	{
		if(queue == null)
			return null;
		if(queue.Kind == OverlapQueueKind.Failed)
			return string.IsNullOrWhiteSpace(queue.Problem) ? null : queue.Problem;
		if(QueueActive(queue) == false)
			return null;
		OverlapPause _Pause = queue.Pause;
		if(queue.Kind == OverlapQueueKind.Listing)
		{
			switch(_Pause)
			{
				case OverlapPause.Recording:
					return UiText.Get("Overlaps_QueuedAfterRecording", culture);
				case OverlapPause.Diarization:
					return UiText.Get("Overlaps_Paused_Diarization", culture);
				default:
					return UiText.Get("Overlaps_Queued", culture);
			}
		}
		switch(_Pause)
		{
			case OverlapPause.Recording:
				return UiText.Get("Overlaps_Paused_Recording", culture);
			case OverlapPause.Diarization:
				return UiText.Get("Overlaps_Paused_Diarization", culture);
			default:
				TimeSpan? _Remaining = queue.Remaining;
				return _Remaining is { } _Estimate
					? UiText.Format("Overlaps_ProgressRemaining", culture, queue.Processed, queue.Total, OverlapEta.Text(_Estimate, culture))
					: UiText.Format("Overlaps_Progress", culture, queue.Processed, queue.Total);
		}
	}

	/// <summary>
	/// The moment counts under the whole-call list, or <see langword="null"/> while there is nothing to report.
	/// </summary>
	/// <remarks>
	/// Only speaks up once the queue has ended as failed or interrupted and diarization is not
	/// running, so work that ended that way still leaves a word behind.
	/// </remarks>
	static string? SummaryText(OverlapPanelInput input, bool diarizationActive, CultureInfo culture)
	{
		if(diarizationActive == true || input.Queue is not { Kind: OverlapQueueKind.Failed or OverlapQueueKind.Interrupted })
			return null;
		IEnumerable<StoredOverlapMoment> _Moments = (input.Session.Overlaps?.Moments ?? []).Where(_Moment => _Moment.Orphan == false);
		int _Resolved = 0, _Orphan = 0, _Unintelligible = 0, _Failed = 0, _Moved = 0;
		foreach(StoredOverlapMoment _Moment in _Moments)
		{
			if(_Moment.State == OverlapMomentState.Done)
			{
				++_Resolved;
				_Orphan += _Moment.SecondVoice?.SpeakerSequence == null ? 1 : 0;
			}
			_Unintelligible	+= _Moment.State == OverlapMomentState.Unintelligible ? 1 : 0;
			_Failed			+= _Moment.State == OverlapMomentState.Failed ? 1 : 0;
			_Moved			+= _Moment.AutoMove != null ? 1 : 0;
		}
		return _Resolved + _Unintelligible + _Failed + _Moved == 0 ? null : UiText.Format("Overlaps_Summary", culture, _Resolved, _Orphan, _Unintelligible, _Failed, _Moved);
	}

	/// <summary>
	/// The "process everything" button.
	/// </summary>
	/// <remarks>
	/// Hidden when there is no usable audio or nothing in the list. Disabled with a reason while
	/// recording or diarization runs, and disabled when every moment to process is already queued.
	/// </remarks>
	/// <param name="input">The part and the state.</param>
	/// <param name="rowCount">How many moments the list holds.</param>
	/// <param name="audioUsable">True when at least one patterns audio can be used or made on demand.</param>
	/// <param name="diarizationActive">True while recording or session diarization occupies the compute.</param>
	/// <param name="culture">The display language.</param>
	static OverlapButton ProcessAllButton(OverlapPanelInput input, int rowCount, bool audioUsable, bool diarizationActive, CultureInfo culture)
	{
		if(audioUsable == false || rowCount == 0)
			return OverlapButton.Hidden;
		if(OverlapActions.RecordingNow(input) == true)
			return new OverlapButton(true, false, UiText.Get("Speakers_ReasonRecording", culture));
		if(diarizationActive == true)
			return new OverlapButton(true, false, ActiveStatus(input, culture));
		bool _AnyLeft = input.Session.Overlaps is { } _Map && OverlapActions.ProcessAllSelection(_Map).Any(_Id => InQueue(_Id, input.Queue) == false);
		return new OverlapButton(true, _AnyLeft);
	}

	/// <summary>
	/// Stop, for the queue as it stands.
	/// </summary>
	/// <remarks>
	/// Hidden when nothing is queued or running, since it would do nothing.
	/// </remarks>
	/// <param name="queue">The queue, or <see langword="null"/>.</param>
	static OverlapButton StopButton(OverlapQueueState? queue)
	{
		if(QueueActive(queue) == false)
			return OverlapButton.Hidden;
		return new OverlapButton(true, true);
	}

	/// <summary>True when this moment is the one being worked on or still waiting.</summary>
	/// <remarks>
	/// A queue that <b>failed</b> or was <b>interrupted</b> does not count: its work is over, and
	/// counting a leftover moment here would keep "process everything" disabled.
	/// </remarks>
	/// <param name="momentId">The moment's ID.</param>
	/// <param name="queue">The queue, or <see langword="null"/>.</param>
	static bool InQueue(long momentId, OverlapQueueState? queue) =>
		QueueActive(queue) && (queue!.CurrentMomentId == momentId || queue.Pending.Contains(momentId));

	/// <summary>
	/// Find, or a plain status while diarization owns the work, with the reason it is disabled otherwise.
	/// </summary>
	/// <param name="input">The part and the state.</param>
	/// <param name="culture">The display language.</param>
	static OverlapButton FindButton(OverlapPanelInput input, CultureInfo culture)
	{
		if(input.Session is { Diarization.EffectiveState: Core.Storage.DiarizationState.Completed, Overlaps.Listed: true })
			return OverlapButton.Hidden;
		if(OverlapActions.DiarizationActive(input) == true)
			return new OverlapButton(true, false, ActiveStatus(input, culture));
		if(input.Audio == null)
			return new OverlapButton(true, false);
		if(input.Audio.Availability == Core.Playback.CallAudioAvailability.NoAudio)
			return new OverlapButton(true, false, UiText.Get("Overlaps_NotStored", culture));
		string? _Reason = OverlapActions.UnavailableReason(input, culture);
		return new OverlapButton(true, _Reason == null && OverlapActions.RecordingNow(input) == false, _Reason);
	}

	/// <summary>The in-place status while the main speaker map is replacing this call.</summary>
	static string ActiveStatus(OverlapPanelInput input, CultureInfo culture)
	{
		return UiText.Get(OverlapScanText.IsActive(input.Diarization) ? "Overlaps_Finding" : "Overlaps_UpdatingAfterDiarization", culture);
	}

	/// <summary>Why the list is empty.</summary>
	/// <param name="input">The part and the state.</param>
	/// <param name="culture">The display language.</param>
	static string EmptyReason(OverlapPanelInput input, CultureInfo culture)
	{
		StoredSession _Session = input.Session;
		if(OverlapScanText.IsActive(input.Diarization))
			return UiText.Get("Overlaps_Finding", culture);
		if(_Session.Diarization is not { EffectiveState: Core.Storage.DiarizationState.Completed } || OverlapActions.DiarizationActive(input) == true)
		{
			string? _Status = DiarizationStatusText.For(_Session.Diarization, input.Diarization, culture)
				?? DiarizationStatusText.Reason(Core.Storage.DiarizationReason.EngineError, culture);
			return UiText.Format("Overlaps_Empty_NotDiarized", culture, _Status);
		}

		return UiText.Get(_Session.Overlaps is { Listed: true } ? "Overlaps_Empty_NoOverlaps" : "Overlaps_Empty_OldCall", culture);
	}

	/// <summary>One moment's row:the state, the length, who interrupted, and what the buttons offer.</summary>
	/// <param name="moment">The moment.</param>
	/// <param name="input">The part and the state.</param>
	/// <param name="unavailable">Why nothing can be done with this call's audio at all, or <see langword="null"/>.</param>
	/// <param name="audioUsable">True when a moment on this channel can use or create its patterns audio.</param>
	/// <param name="culture">The display language.</param>
	static OverlapRowView Row(
		StoredOverlapMoment moment,
		OverlapPanelInput input,
		string? unavailable,
		bool audioUsable,
		CultureInfo culture)
	{
		StoredSession _Session = input.Session;
		StoredSpeaker? _Heard = _Session.SpeakerOfSequence(moment.Sequence);
		Core.Transcription.SpeakerRole _Role = Core.Transcription.SpeakerRoles.ForChannel(moment.Channel, false);
		string _SpeakerName = _Heard == null ? SpeakerNames.For(_Role, null, null, culture) : SpeakerNames.For(_Heard.Role, _Heard.Cluster, _Heard.DisplayName, culture);
		int _SpeakerSlot = _Heard == null ? SpeakerNames.ColorSlot(_Role, null) : SpeakerNames.ColorSlot(_Heard.Role, _Heard.Cluster);
		StoredUtterance? _Interrupted = _Session.Utterances.FirstOrDefault(_Utterance => _Utterance.Sequence == moment.Sequence);
		TimeSpan _SpeakerEnd = _Interrupted?.End ?? moment.OverlapStart + moment.OverlapDuration;
		string? _Why = OverlapActions.UnavailableReason(input, moment.Channel, culture);
		// A moment that gave up for missing audio says so even when the call's audio looks usable.
		if(moment.Failure == global::torraVik.Core.Overlaps.OverlapFailure.AudioNotRetained && _Why == null)
			_Why = UiText.Get("Overlaps_NotStored", culture);
		bool _AudioUsable = OverlapActions.AudioUsable(input, _Why);
		OverlapMomentDisplay _Display = DisplayOf(moment, input.Queue, _Why);
		string _State = _Display == OverlapMomentDisplay.Unavailable
			? UiText.Format("Overlaps_State_Unavailable", culture, LowerFirst(_Why ?? UiText.Get("Overlaps_NotStored", culture), culture))
			: UiText.Get(StateKey(_Display), culture);
		string _At = TimeText.Timecode(moment.OverlapStart);
		string _Length = UiText.Format("Overlaps_Row_Duration", culture, moment.OverlapDuration.TotalSeconds.ToString("0.0", culture));
		string _Who = UiText.Format("Overlaps_Row_Interrupters", culture, InterrupterNames(moment, _Session, culture));
		List<string> _Badges = [_At, _Length, _SpeakerName, _Who, _State];
		if(moment.MoreVoices)
			_Badges.Add(UiText.Get("Overlaps_Row_MoreVoices", culture));
		if(moment.AutoMove != null)
			_Badges.Add(UiText.Get("Overlaps_Row_AutoMoved", culture));

		string? _Refinement = moment.MainRefinedState == Core.Overlaps.OverlapRefinementState.Suggested && string.IsNullOrWhiteSpace(moment.MainRefinedText) == false
			? UiText.Format("OverlapRefinement_ManualNotice", culture, moment.MainRefinedText)
			: null;
		return new OverlapRowView(
			MomentId: moment.Id,
			Sequence: moment.Sequence,
			Timecode: _At,
			SeekTo: Max(moment.OverlapStart - ListenLeadIn, TimeSpan.Zero),
			ListenEnd: _SpeakerEnd + ListenTail,
			Duration: _Length,
			MainSpeaker: _SpeakerName,
			MainColorSlot: _SpeakerSlot,
			Interrupters: _Who,
			StateText: _State,
			Display: _Display,
			MoreVoices: moment.MoreVoices,
			AutoMoved: moment.AutoMove != null,
			Actions: OverlapActions.For(moment, input, _AudioUsable),
			Description: string.Join(", ", _Badges),
			RefinedText: moment.MainRefinedText,
			RefinedState: moment.MainRefinedState,
			RefinedPrompt: _Refinement);
	}

	/// <summary>The display state a moment is in, from its durable state and the queue.</summary>
	/// <param name="moment">The moment.</param>
	/// <param name="queue">The queue, or <see langword="null"/>.</param>
	/// <param name="unavailable">Why its audio cannot be made usable, or <see langword="null"/>.</param>
	static OverlapMomentDisplay DisplayOf(StoredOverlapMoment moment, OverlapQueueState? queue, string? unavailable)
	{
		if(queue is { Kind: OverlapQueueKind.Listing or OverlapQueueKind.Processing or OverlapQueueKind.Paused })
		{
			if(queue.CurrentMomentId == moment.Id)
				return OverlapMomentDisplay.Processing;
			if(queue.Pending.Contains(moment.Id))
				return OverlapMomentDisplay.Queued;
		}
		if(moment.Failure == global::torraVik.Core.Overlaps.OverlapFailure.AudioNotRetained)
			return OverlapMomentDisplay.Unavailable;

		return moment.State switch
		{
			OverlapMomentState.New => unavailable != null ? OverlapMomentDisplay.Unavailable : OverlapMomentDisplay.New,
			OverlapMomentState.Failed => unavailable != null ? OverlapMomentDisplay.Unavailable : OverlapMomentDisplay.Failed,
			OverlapMomentState.Done => OverlapMomentDisplay.Done,
			OverlapMomentState.Unintelligible => OverlapMomentDisplay.Unintelligible,
			OverlapMomentState.NoSecondVoice => OverlapMomentDisplay.NoSecondVoice,
			OverlapMomentState.Skipped => OverlapMomentDisplay.Skipped,
			_ => OverlapMomentDisplay.Rejected
		};
	}

	/// <summary>The resource key for one display state.</summary>
	/// <param name="display">The state.</param>
	static string StateKey(OverlapMomentDisplay display) => display switch
	{
		OverlapMomentDisplay.Queued => "Overlaps_State_Queued",
		OverlapMomentDisplay.Processing => "Overlaps_State_Processing",
		OverlapMomentDisplay.Done => "Overlaps_State_Done",
		OverlapMomentDisplay.Unintelligible => "Overlaps_State_Unintelligible",
		OverlapMomentDisplay.Rejected => "Overlaps_State_Rejected",
		OverlapMomentDisplay.NoSecondVoice => "Overlaps_State_NoSecondVoice",
		OverlapMomentDisplay.Skipped => "Overlaps_State_Skipped",
		OverlapMomentDisplay.Failed => "Overlaps_State_Failed",
		_ => "Overlaps_State_New"
	};

	/// <summary>The row's names for who interrupted, or one generic name where none is recorded.</summary>
	/// <param name="moment">The moment.</param>
	/// <param name="session">The call.</param>
	/// <param name="culture">The display language.</param>
	static string InterrupterNames(StoredOverlapMoment moment, StoredSession session, CultureInfo culture)
	{
		string _Fallback = UiText.Get("Overlaps_Row_OtherVoice", culture);
		List<string> _Names = [];
		foreach(long? _Sequence in moment.InterrupterSequences)
		{
			StoredSpeaker? _Speaker = _Sequence.HasValue ? session.SpeakerOfSequence(_Sequence.Value) : null;
			string _Name = _Speaker == null ? _Fallback : SpeakerNames.For(_Speaker.Role, _Speaker.Cluster, _Speaker.DisplayName, culture);
			if(_Names.Contains(_Name) == false)
				_Names.Add(_Name);
		}
		return _Names.Count == 0 ? _Fallback : string.Join(", ", _Names);
	}

	/// <summary>The longer of two durations.</summary>
	static TimeSpan Max(TimeSpan left, TimeSpan right) => left > right ? left : right;

	/// <summary>The text with its first character in lowercase, for splicing into another sentence.</summary>
	/// <param name="text">The text.</param>
	/// <param name="culture">The culture.</param>
	static string LowerFirst(string text, CultureInfo culture) =>
		text.Length == 0 ? text : char.ToLower(text[0], culture) + text[1..];
}
