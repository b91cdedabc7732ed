/*
 * Turns a stored session into the call view's state: transcript groups from a feed model, one
 * participant entry per speaker who spoke, title and meta text, diarization status and an
 * empty-state message. It also decides from diarization run updates whether the view must reload
 * or refresh its participants.
 */
using torraVik.Core.Transcription;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic;

public static class CallView
{
	 public static CallViewState Build(StoredSession session, DiarizationRunState appRun,
		 System.Globalization.CultureInfo culture)
	 {
		 ArgumentNullException.ThrowIfNull(session);
		 ArgumentNullException.ThrowIfNull(culture);

		 // Fallback names come from the role alone, with no cluster or display name.
		 FeedModel model = new(
			 SpeakerNames.For(SpeakerRole.Microphone, null, null, culture),
			 SpeakerNames.For(SpeakerRole.Remote, null, null, culture));
		 IReadOnlyList<FeedGroup> transcript = model.Reset(session.Utterances, session.Speakers).Groups;
		 // Utterance count per speaker id; a speaker missing here never spoke.
		 Dictionary<long, int> counts = session.Utterances.GroupBy(u => u.SpeakerId)
			 .ToDictionary(g => g.Key, g => g.Count());
		 // Only speakers with utterances are listed, by role then cluster; a null cluster sorts as
		 // -1, ahead of cluster 0.
		 List<ParticipantView> participants = session.Speakers
			 .Where(speaker => counts.ContainsKey(speaker.Id))
			 .OrderBy(speaker => speaker.Role)
			 .ThenBy(speaker => speaker.Cluster ?? -1)
			 .Select(speaker =>
			 {
				 string name = SpeakerNames.For(speaker.Role, speaker.Cluster, speaker.DisplayName, culture);
				 return new ParticipantView(
					 speaker.Id,
					 name,
					 SpeakerNames.Initials(name, culture),
					 SpeakerNames.ColorSlot(speaker.Role, speaker.Cluster),
					 counts[speaker.Id]);
			 })
			 .ToList();

		 // EmptyText is set only when grouping produced no transcript groups.
		 return new CallViewState(
			 session.Summary.Id,
			 CallCardText.TitleOf(session.Summary, culture),
			 CallCardText.MetaOf(session.Summary, culture),
			 participants,
			 transcript,
			 DiarizationStatusText.ForSession(session, appRun, culture),
			 transcript.Count == 0 ? UiText.Get("CallView_NoUtterances", culture) : null);
	 }

	// Diarization changes speaker labels that only the core assembles; reload then.
	 public static bool NeedsReload(DiarizationRunState state) => state.Kind is
		 DiarizationRunKind.Status or
		 DiarizationRunKind.Progress or
		 DiarizationRunKind.Finished;

	 public static bool NeedsParticipantsRefresh(DiarizationRunState state)
	 {
		 ArgumentNullException.ThrowIfNull(state);
		 // True only for a finished redo run that reset speaker names and whose result completed.
		 return state is
		 {
			 Kind: DiarizationRunKind.Finished,
			 Request: DiarizationRequestKind.Redo,
			 SpeakerNames: Core.Diarization.SpeakerNamePolicy.Reset,
			 Result.State: DiarizationState.Completed
		 };
	 }

	 public static string LossyText(System.Globalization.CultureInfo? culture = null)
		 => UiText.Get("CallView_Lossy", culture);
}
