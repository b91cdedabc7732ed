/*
 * Carries a session's diarization state and reason, and whether working audio exists.
 */
namespace torraVik.Core.Storage;

public sealed record PendingDiarization(
	long SessionId,
	string SessionUid,
	DateTimeOffset StartedAt,
	DiarizationState State,
	DiarizationReason Reason,
	bool HasWorkingAudio);
