/*
 * Immutable records describing a session card: the list summary, speakers with utterance counts,
 * an optional first utterance and the stored diarization. The mic-diarization flag defaults to
 * false and its state to null.
 */
using torraVik.Core.Transcription;

namespace torraVik.Core.Storage;

public sealed record SessionCard(
	SessionListItem Summary,
	IReadOnlyList<SessionCardSpeaker> Speakers,
	SessionCardUtterance? FirstUtterance,
	StoredDiarization Diarization,
	bool MicDiarization = false,
	DiarizationState? MicDiarizationState = null);

public sealed record SessionCardSpeaker(
	long Id,
	SpeakerRole Role,
	int? Cluster,
	string DisplayName,
	int Utterances);

public sealed record SessionCardUtterance(
	long Sequence,
	long SpeakerId,
	TimeSpan Start,
	string Text);
